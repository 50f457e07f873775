/*
 * Checks the conversion helpers directly, with no program run: strings and JSON tokens turned into
 * typed values, values normalized into a text, data-type and format triple, and dotted-path reads
 * from JSON objects. Each assertion is a single call on a static helper or extension method.
 */
using Newtonsoft.Json.Linq;
using Xunit;

namespace TORBEVIA.Pro.X2.Core.Tests
{
    public class ConversionTests
    {
        [Fact]
        public void TypeConverter_ConvertsAndNormalizesValues()
        {
            Assert.Equal(42, "42".ConvertTo<int>());
            Assert.Equal(3.5m, X2TypeConverter.ConvertTo<decimal>(new JValue(3.5)));
            Assert.Null(X2TypeConverter.ConvertTo<int?>(JValue.CreateNull()));
            // A non-numeric string and the JSON string "yes" both fail with the conversion
            // exception, so "yes" is not accepted as a boolean.
            Assert.Throws<X2ValueConversionException>(() => "abc".ConvertTo<int>());
            Assert.Throws<X2ValueConversionException>(() => X2TypeConverter.ConvertTo<bool>(new JValue("yes")));
            // A long beyond the int range keeps all its digits when converted to a string.
            Assert.Equal("5000000000", X2TypeConverter.ConvertTo<string>(new JValue(5000000000L)));

            Assert.True("7".TryConvertTo<long>(out var seven));
            Assert.Equal(7L, seven);
            Assert.False("x".TryConvertTo<Guid>(out _));

            // A UTC DateTime becomes round-trip text with seven fractional digits and a trailing
            // Z, type Timestamp and no format.
            Assert.Equal(("2000-01-02T03:04:05.0000000Z", X2DataType.Timestamp, (string)null),
                X2TypeConverter.NormalizeValueToX2Specification(new DateTime(2000, 1, 2, 3, 4, 5, DateTimeKind.Utc)));
            Assert.Equal(("True", X2DataType.Boolean, (string)null), X2TypeConverter.NormalizeValueToX2Specification(new JValue(true)));
            var (text, type, format) = X2TypeConverter.NormalizeValueToX2Specification(new List<int> { 1 });
            Assert.Equal((X2DataType.Array, "application/json"), (type, format));
            Assert.Equal(1, (int)JArray.Parse(text)[0]);
            Assert.Equal((null, X2DataType.Null, null), X2TypeConverter.NormalizeValueToX2Specification(DBNull.Value));
            // The third argument names where the value came from, and the message quotes it as
            // input 'in1'.
            var unsupported = Assert.Throws<X2SpecViolationException>(() => X2TypeConverter.NormalizeValueToX2Specification(new object(), null, "in1"));
            Assert.Contains("input 'in1'", unsupported.Message);
        }

        [Fact]
        public void JsonPath_ReadsNestedValues()
        {
            var json = JObject.Parse("{ \"Server\": { \"port\": \"8080\", \"name\": null }, \"flag\": true }");

            // Path segments match regardless of case: "server.PORT" finds "Server" then "port",
            // and the string "8080" converts to int.
            Assert.Equal(8080, json.GetValue<int>("server.PORT"));
            Assert.True(json.GetValue<bool>("flag", true));
            // A missing property and a JSON null both give null when the value is not required.
            Assert.Null(json.GetValue<string>("server.missing"));
            Assert.Null(json.GetValue<string>("server.name"));
            Assert.Throws<X2Exception>(() => json.GetValue<int>("server.missing", true));
            // Stepping into a boolean as if it were an object throws instead of giving null.
            Assert.Throws<X2Exception>(() => json.GetValue<int>("flag.value"));
        }
    }
}
