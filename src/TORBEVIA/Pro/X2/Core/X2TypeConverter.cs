/*
 * Converts values between CLR types, JSON.NET tokens and a small set of X2 data types, and turns
 * values into their X2 text form. ConvertTo and TryConvertTo are thin wrappers over TryConvert;
 * they differ only in whether errors are thrown or captured. TryConvert sends a JToken to the
 * local InternalConvertJsonToken, which switches on token kind and target type. Any other value
 * first goes through NormalizeValueToX2Specification to get its text and X2DataType, and that pair
 * is then parsed into the target type. The settable DefaultJsonSerializer is static state used by
 * every call that turns a scalar JSON token into a CLR value.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;

using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TORBEVIA.Pro.X2.Core;

public static class X2TypeConverter
{
	/// <summary>
	/// Describes where a value came from. When a conversion fails, TryConvert copies Type, Name and
	/// Index onto the X2ValueConversionException. The default has null strings and index 0.
	/// </summary>
	public readonly record struct ValueSource(string Type, string Name, int Index);

	/// <summary>
	/// Throwing form with a typed result. The cast from object unboxes or downcasts the value that
	/// TryConvert produced for typeof(T).
	/// </summary>
	public static T ConvertTo<T>(this object value, ValueSource source = default)
	{
		return (T)ConvertTo(value, typeof(T), source);
	}

	/// <summary>
	/// Throwing form. Because throwOnError is true, TryConvert rethrows or wraps failures itself.
	/// The capture and the final X2Exception only come into play if TryConvert returns false
	/// without throwing.
	/// </summary>
	public static object ConvertTo(this object value, Type type, ValueSource source = default)
	{
		// A null converter argument means TryConvert has no override for the normalized type of
		// string values.
		if(TryConvert(value, type, true, source, null, out object result, out var edi))
			return result;
		// Rethrows a captured failure with its original stack trace before falling back to a
		// generic message.
		edi?.Throw();
		throw new X2Exception($"Unsupported conversion of value from CLR type {value?.GetType().Name ?? "NULL"} to expected CLR type {type.Name}.");
	}

	/// <summary>
	/// Non-throwing form with no source information. Any failure leaves result at default(T) and
	/// returns false.
	/// </summary>
	public static bool TryConvertTo<T>(this object value, out T result)
	{
		if(TryConvertTo(value, typeof(T), default, out object converted))
		{
			result = (T)converted;
			return true;
		}
		result = default;
		return false;
	}

	/// <summary>
	/// Same as the overload above, but passes the source through to TryConvert.
	/// </summary>
	public static bool TryConvertTo<T>(this object value, ValueSource source, out T result)
	{
		if(TryConvertTo(value, typeof(T), source, out object converted))
		{
			result = (T)converted;
			return true;
		}
		result = default;
		return false;
	}

	/// <summary>
	/// Calls TryConvert with throwOnError false and discards the captured ExceptionDispatchInfo, so
	/// callers only get true or false.
	/// </summary>
	public static bool TryConvertTo(this object value, Type type, ValueSource source, out object result)
	{
		return TryConvert(value, type, false, source, null, out result, out _);
	}

	/// <summary>
	/// Returns the X2 text form of a value with its X2DataType, and a format, which is
	/// "application/json" only for objects and arrays and null otherwise. When outputFileName is
	/// given, the text goes to that file, the file is created or truncated, and Text comes back
	/// null. Supported inputs are null-like values, Exception, IDictionary, IList, JSON tokens,
	/// string, bool, int, long, BigInteger, decimal, DateTime, DateTimeOffset, TimeSpan and Guid.
	/// Checks use exact boxed types, so a short or a double is rejected.
	/// </summary>
	public static (string Text, X2DataType Type, string Format) NormalizeValueToX2Specification(object value, string outputFileName = null, string inputName = null)
	{
		// C# null, a JSON null, undefined or none token, and DBNull all count as Null.
		if(value is null || (value is JToken emptyToken && (emptyToken.Type == JTokenType.None || emptyToken.Type == JTokenType.Null || emptyToken.Type == JTokenType.Undefined)) || value == DBNull.Value)
		{
			// The empty using block only creates or truncates the file, so a null value still
			// leaves a file behind, with length zero.
			if(outputFileName is not null)
			{
				using var fs = new FileStream(outputFileName, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
			}
			return (null, X2DataType.Null, null);
		}

		// Convert special values.
		if(value is Exception ex)
		{
			// The exception becomes a JObject, which the container branch below then writes as
			// JSON.
			value = SerializeExceptionToJson(ex);
		}
		// JSON tokens are excluded here because a JObject or JArray is itself a collection; they
		// are handled below.
		else if(value is IDictionary && value is not JToken)
		{
			// Any non-JSON dictionary is turned into a JObject by JSON.NET, and is then written by
			// the container branch.
			value = JObject.FromObject(value);
		}
		else if(value is IList && value is not JToken)
		{
			// Arrays implement IList, so an int[] also ends up here as a JArray.
			value = JArray.FromObject(value);
		}

		// Objects and arrays are written as indented JSON, either to the file or to an in-memory
		// string.
		if(value is JToken containerToken && (containerToken.Type == JTokenType.Object || containerToken.Type == JTokenType.Array))
		{
			TextWriter writer;
			StringBuilder stringBuilder = null;
			// The StreamWriter takes over the FileStream, so disposing the writer also closes the
			// file.
			if(outputFileName is not null)
			{
				var fs = new FileStream(outputFileName, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
				writer = new StreamWriter(fs);
			}
			else
			{
				stringBuilder = new StringBuilder();
				writer = new StringWriter(stringBuilder);
			}
			using(writer)
			{
				// Dates are written in ISO form in UTC, and NaN or infinity as bare symbols.
				// Disposing the JSON writer flushes it before the outer writer is disposed.
				using var jsonWriter = new JsonTextWriter(writer)
				{
					DateFormatHandling      = DateFormatHandling.IsoDateFormat,
					DateTimeZoneHandling    = DateTimeZoneHandling.Utc,
					FloatFormatHandling     = FloatFormatHandling.Symbol,
					Formatting              = Newtonsoft.Json.Formatting.Indented
				};
				containerToken.WriteTo(jsonWriter);
			}
			// stringBuilder is null when a file was written, so Text is null in that case.
			return (
				stringBuilder?.ToString(),
				containerToken.Type == JTokenType.Object ? X2DataType.Object : X2DataType.Array,
				"application/json");
		}
		// Any other JSON token is turned into a CLR type by this fallback, i.e. one of the below.
		else if(value is JToken scalarToken)
		{
			// Turns a scalar token into a CLR value through the shared DefaultJsonSerializer, and
			// the type checks below then pick the branch. A CLR type that none of them covers ends
			// in the spec-violation exception.
			value = scalarToken.ToObject<object>(DefaultJsonSerializer);
		}

		// Each scalar branch below follows the same pattern: format with invariant culture, then
		// either return the text or write it to the file and return null text.
		if(value is string text)
		{
			string result = text;
			if(outputFileName is not null)
			{
				File.WriteAllText(outputFileName, result);
				result = null;
			}

			return (result, X2DataType.String, null);
		}
		else if(value is bool boolValue)
		{
			// Booleans use capitalised words. TryConvert's bool branch compares against "True"
			// ignoring case, so this form round-trips.
			string result = boolValue ? "True" : "False";
			if(outputFileName is not null)
			{
				File.WriteAllText(outputFileName, result);
				result = null;
			}

			return (result, X2DataType.Boolean, null);
		}
		else if(value is int intValue)
		{
			// Invariant culture keeps the digits free of group separators. For example, -1234
			// becomes "-1234" in any culture.
			string result = intValue.ToString(CultureInfo.InvariantCulture);
			if(outputFileName is not null)
			{
				File.WriteAllText(outputFileName, result);
				result = null;
			}

			return (result, X2DataType.Integer, null);
		}
		else if(value is decimal decimalValue)
		{
			string result = decimalValue.ToString(CultureInfo.InvariantCulture);
			if(outputFileName is not null)
			{
				File.WriteAllText(outputFileName, result);
				result = null;
			}

			return (result, X2DataType.Decimal, null);
		}
		else if(value is DateTime dateTime)
		{
			// Always seven fractional digits. Only a UTC kind gets the "Z" suffix; Local and
			// Unspecified kinds are written with no offset at all.
			string result = dateTime.Kind == DateTimeKind.Utc ?
				dateTime.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fffffff'Z'", CultureInfo.InvariantCulture) :
				dateTime.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fffffff", CultureInfo.InvariantCulture);
			if(outputFileName is not null)
			{
				File.WriteAllText(outputFileName, result);
				result = null;
			}

			return (result, X2DataType.Timestamp, null);
		}
		else if(value is DateTimeOffset dateTimeOffset)
		{
			// zzz appends the offset as hours and minutes, for example "+02:00", so the instant
			// stays exact.
			string result = dateTimeOffset.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fffffffzzz", CultureInfo.InvariantCulture);
			if(outputFileName is not null)
			{
				File.WriteAllText(outputFileName, result);
				result = null;
			}

			return (result, X2DataType.Timestamp, null);
		}
		else if(value is TimeSpan timeSpan)
		{
			// The "G" format always includes days and seven fractional digits. For example, 90
			// minutes becomes "0:01:30:00.0000000", which TimeSpan.Parse with invariant culture
			// reads back.
			string result = timeSpan.ToString("G", CultureInfo.InvariantCulture);
			if(outputFileName is not null)
			{
				File.WriteAllText(outputFileName, result);
				result = null;
			}

			return (result, X2DataType.Duration, null);
		}
		else if(value is Guid guid)
		{
			// "D" gives the 32 hex digits in hyphenated groups, with no braces.
			string result = guid.ToString("D", CultureInfo.InvariantCulture);
			if(outputFileName is not null)
			{
				File.WriteAllText(outputFileName, result);
				result = null;
			}

			return (result, X2DataType.Guid, null);
		}
		else if(value is long longValue)
		{
			// long shares the Integer type with int. int is tested first, so only a boxed long
			// reaches this branch.
			string result = longValue.ToString(CultureInfo.InvariantCulture);
			if(outputFileName is not null)
			{
				File.WriteAllText(outputFileName, result);
				result = null;
			}

			return (result, X2DataType.Integer, null);
		}
		else if(value is BigInteger bigInteger)
		{
			// BigInteger text has no size limit. This is what lets Integer values larger than long
			// pass through unchanged.
			string result = bigInteger.ToString(CultureInfo.InvariantCulture);
			if(outputFileName is not null)
			{
				File.WriteAllText(outputFileName, result);
				result = null;
			}

			return (result, X2DataType.Integer, null);
		}

		// A blank or whitespace input name falls back to the word "value" in the message.
		string inputNameTrimmed = inputName.NullIfEmptyOrWhiteSpaceElseTrim();
		string displayName = inputNameTrimmed is not null ?
			$"input '{inputNameTrimmed}'" :
			"value";
		throw new X2SpecViolationException($"Normalization of {displayName} from CLR type {value.GetType().Name} is not supported.");
	}

	/// <summary>
	/// Flattens an exception and its chain of inner exceptions into one flat JObject of type names,
	/// messages and stack traces.
	/// </summary>
	private static JObject SerializeExceptionToJson(Exception instance)
	{
		var writer = new JTokenWriter();

		if(instance is null)
			return null;

		// Only the first inner exception of an AggregateException is reported as the top level;
		// its nested chain is then listed below.
		if(instance is AggregateException ae)
			instance = ae.InnerException ?? ae;

		Type eType = instance.GetType();

		writer.WriteStartObject();

		writer.WritePropertyName("TypeName");
		writer.WriteValue(eType.Name);

		writer.WritePropertyName("AssemblyQualifiedTypeName");
		writer.WriteValue(eType.AssemblyQualifiedName);

		writer.WritePropertyName("Message");
		writer.WriteValue(instance.Message);

		writer.WritePropertyName("StackTrace");
		// An exception that was never thrown has no stack trace, so the current call stack is
		// recorded in its place.
		writer.WriteValue(instance.StackTrace ?? Environment.StackTrace);

		var inner = instance.InnerException;
		int innerIndex = 0;
		// Each level of nesting gets indexed keys. For example, A wrapping B wrapping C gives
		// Inner[0] keys for B, Inner[1] keys for C, and Inner.Count 2.
		while(inner is not null)
		{
			Type innerType = inner.GetType();

			writer.WritePropertyName($"Inner[{innerIndex}].TypeName");
			writer.WriteValue(innerType.Name);

			writer.WritePropertyName($"Inner[{innerIndex}].AssemblyQualifiedTypeName");
			writer.WriteValue(innerType.AssemblyQualifiedName);

			writer.WritePropertyName($"Inner[{innerIndex}].Message");
			writer.WriteValue(inner.Message);

			writer.WritePropertyName($"Inner[{innerIndex}].StackTrace");
			writer.WriteValue(inner.StackTrace);

			inner = inner.InnerException;
			++innerIndex;
		}

		// Inner.Count is written only when at least one inner exception was found.
		if(innerIndex > 0)
		{
			writer.WritePropertyName($"Inner.Count");
			writer.WriteValue(innerIndex);
		}

		writer.WriteEndObject();

		writer.Flush();

		return (JObject)writer.Token;
	}

	/// <summary>
	/// Core conversion. It returns true with result set, or, when throwOnError is false, returns
	/// false with edi holding the failure. With throwOnError true, it throws instead of returning
	/// false. Nullable&lt;T&gt; targets are unwrapped to T, so a successful conversion returns the
	/// boxed T, or null where the empty-input rules allow it.
	/// </summary>
	public static bool TryConvert(object value, Type targetType, bool throwOnError, ValueSource source, X2DataType? normalizedValueTypeOverride, out object result, out ExceptionDispatchInfo edi)
	{
		result = null;
		edi = null;

		// Used for exception information.
		X2DataType? normalizedValueType = null;
		// These are kept as locals so the catch blocks can attach them to the exception, and so
		// the JSON path can fill in a default source type.
		var (sourceType, sourceName, sourceIdx) = source;

		try
		{
			if(targetType == null)
				throw new X2Exception("Target type is required for value conversion.");

			// JSON tokens skip normalization entirely; InternalConvertJsonToken handles them,
			// including nullable targets.
			if(value is JToken token)
			{
				if(string.IsNullOrEmpty(sourceType))
				{
					// With no source type given, the token kind is used. For example, a string
					// token reports "JSONString".
					sourceType = "JSON" + token.Type.ToString();
				}

				result = InternalConvertJsonToken(token, targetType);

				return true;
			}

			// Convert nullable target types.
			bool isNullableType = targetType.IsGenericType && targetType.GetGenericTypeDefinition() == typeof(Nullable<>);
			// Nullability is kept in isNullableType, so that empty text can produce null instead
			// of a default value.
			if(isNullableType)
				targetType = targetType.GetGenericArguments()[0];

			(string valueText, X2DataType valueType, _) = NormalizeValueToX2Specification(value);
			// Recorded before any parsing, so the general catch can report which X2 type failed to
			// convert.
			normalizedValueType = valueType;

			// Use the V1 behavior of treating string values as their actual types, e.g. JsonConvert.DeserializeObject("True") will be true.
			if(value is string && normalizedValueTypeOverride.HasValue)
			{
				// The override only replaces the type label; valueText is still the raw string.
				// For example, "42" with an Integer override reaches the int branch as Integer and
				// is parsed by int.Parse. "True" with a Boolean override yields true, which a
				// plain String value could not.
				valueType = normalizedValueTypeOverride.Value;
			}

			// For an object target, the normalized type picks a concrete CLR type, and the
			// matching branch below then parses valueText. An int value therefore comes back as
			// int, and a long value is also tried as int.
			if(targetType == typeof(object))
			{
				switch(valueType)
				{
				case X2DataType.Null:
					result = null;
					return true;
				case X2DataType.String: targetType = typeof(string); break;
				// File leaves the target as object, which matches no branch below, so it ends in
				// the final conversion exception.
				case X2DataType.File:   break;
				// An Integer too large for int, such as a long of 5000000000, makes int.Parse
				// overflow. The general catch turns that into a conversion error.
				case X2DataType.Integer: targetType = typeof(int); break;
				case X2DataType.Boolean: targetType = typeof(bool); break;
				case X2DataType.Decimal: targetType = typeof(decimal); break;
				case X2DataType.Timestamp: targetType = typeof(DateTime); break;
				case X2DataType.Duration: targetType = typeof(TimeSpan); break;
				case X2DataType.Guid: targetType = typeof(Guid); break;
				case X2DataType.Array: targetType = typeof(JArray); break;
				case X2DataType.Object: targetType = typeof(JObject); break;
				}
			}

			// Any value type converts to its normalized text. For example, 42 gives "42", true
			// gives "True", and a dictionary gives indented JSON.
			if(targetType == typeof(string))
			{
				result = valueText;
				return true;
			}
			else if(targetType == typeof(bool))
			{
				if(valueType == X2DataType.Boolean)
				{
					// Only a Boolean value converts; a plain string has no branch here unless an
					// override supplies the Boolean type.
					result = !string.IsNullOrEmpty(valueText) ? string.Equals(valueText, "True", StringComparison.OrdinalIgnoreCase) : (isNullableType ? null : false);
					return true;
				}
				throw new X2ValueConversionException(valueType, targetType);
			}
			else if(targetType == typeof(int))
			{
				if(valueType == X2DataType.Integer)
				{
					// Each numeric, date, duration and Guid branch below parses valueText when the
					// value's own type matches, or the raw string when it is a String. Empty text
					// gives null for a nullable target and the type's default otherwise.
					result = !string.IsNullOrEmpty(valueText) ? int.Parse(valueText, NumberStyles.Integer, CultureInfo.InvariantCulture) : (isNullableType ? null : 0);
					return true;
				}
				else if(valueType == X2DataType.String)
				{
					string text = (string)value;
					// Empty-string example: "" to int? gives null, and "" to int gives 0. A
					// non-numeric string such as "abc" makes int.Parse throw a FormatException,
					// which the general catch wraps.
					result = !string.IsNullOrEmpty(text) ? int.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture) : (isNullableType ? null : 0);
					return true;
				}
				throw new X2ValueConversionException(valueType, targetType);
			}
			else if(targetType == typeof(decimal))
			{
				if(valueType == X2DataType.Decimal)
				{
					// NumberStyles.Number allows thousands separators and a sign but not an
					// exponent, so "1,234.5" parses and "1e3" throws.
					result = !string.IsNullOrEmpty(valueText) ? decimal.Parse(valueText, NumberStyles.Number, CultureInfo.InvariantCulture) : (isNullableType ? null : 0.0m);
					return true;
				}
				else if(valueType == X2DataType.String)
				{
					string text = (string)value;
					result = !string.IsNullOrEmpty(text) ? decimal.Parse(text, NumberStyles.Number, CultureInfo.InvariantCulture) : (isNullableType ? null : 0.0m);
					return true;
				}
				throw new X2ValueConversionException(valueType, targetType);
			}
			else if(targetType == typeof(DateTime))
			{
				if(valueType == X2DataType.Timestamp)
				{
					// RoundtripKind keeps the kind from the text: a trailing "Z" gives a UTC
					// DateTime, and no suffix gives Unspecified.
					result = !string.IsNullOrEmpty(valueText) ? DateTime.Parse(valueText, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind) : (isNullableType ? null : default(DateTime));
					return true;
				}
				else if(valueType == X2DataType.String)
				{
					string text = (string)value;
					result = !string.IsNullOrEmpty(text) ? DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind) : (isNullableType ? null : default(DateTime));
					return true;
				}
				throw new X2ValueConversionException(valueType, targetType);
			}
			else if(targetType == typeof(DateTimeOffset))
			{
				if(valueType == X2DataType.Timestamp)
				{
					// A Timestamp written from a DateTime without "Z" has no offset;
					// DateTimeOffset.Parse then assumes the local offset.
					result = !string.IsNullOrEmpty(valueText) ? DateTimeOffset.Parse(valueText, CultureInfo.InvariantCulture) : (isNullableType ? null : default(DateTimeOffset));
					return true;
				}
				else if(valueType == X2DataType.String)
				{
					string text = (string)value;
					result = !string.IsNullOrEmpty(text) ? DateTimeOffset.Parse(text, CultureInfo.InvariantCulture) : (isNullableType ? null : default(DateTimeOffset));
					return true;
				}
				throw new X2ValueConversionException(valueType, targetType);
			}
			else if(targetType == typeof(TimeSpan))
			{
				if(valueType == X2DataType.Duration)
				{
					// Accepts the "G" text written by normalization as well as short forms such as
					// "1:30:00", which is 90 minutes.
					result = !string.IsNullOrEmpty(valueText) ? TimeSpan.Parse(valueText, CultureInfo.InvariantCulture) : (isNullableType ? null : TimeSpan.Zero);
					return true;
				}
				else if(valueType == X2DataType.String)
				{
					string text = (string)value;
					result = !string.IsNullOrEmpty(text) ? TimeSpan.Parse(text, CultureInfo.InvariantCulture) : (isNullableType ? null : TimeSpan.Zero);
					return true;
				}
				throw new X2ValueConversionException(valueType, targetType);
			}
			else if(targetType == typeof(Guid))
			{
				if(valueType == X2DataType.Guid)
				{
					// Guid.Parse accepts several layouts, including hyphenated, braced and plain
					// 32 hex digits.
					result = !string.IsNullOrEmpty(valueText) ? Guid.Parse(valueText) : (isNullableType ? null : Guid.Empty);
					return true;
				}
				else if(valueType == X2DataType.String)
				{
					string text = (string)value;
					result = !string.IsNullOrEmpty(text) ? Guid.Parse(text) : (isNullableType ? null : Guid.Empty);
					return true;
				}
				throw new X2ValueConversionException(valueType, targetType);
			}
			else if(targetType == typeof(long))
			{
				if(valueType == X2DataType.Integer)
				{
					// long gets its own branch so values above int's range parse without overflow.
					result = !string.IsNullOrEmpty(valueText) ? long.Parse(valueText, NumberStyles.Integer, CultureInfo.InvariantCulture) : (isNullableType ? null : 0L);
					return true;
				}
				else if(valueType == X2DataType.String)
				{
					string text = (string)value;
					result = !string.IsNullOrEmpty(text) ? long.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture) : (isNullableType ? null : 0L);
					return true;
				}
				throw new X2ValueConversionException(valueType, targetType);
			}
			else if(targetType == typeof(JObject))
			{
				if(valueType == X2DataType.Object)
				{
					try
					{
						// JSON text is re-read with dates left as strings and floats as decimal,
						// so the loaded JObject keeps decimal precision. The text came from this
						// class's own writer, so a failure is reported as unexpected.
						using var reader = new StringReader(valueText);
						using var jsonReader = new JsonTextReader(reader) { DateParseHandling = DateParseHandling.None, FloatParseHandling = FloatParseHandling.Decimal, DateTimeZoneHandling = DateTimeZoneHandling.Utc };
						result = JObject.Load(jsonReader);
					}
					catch(Exception ex)
					{
						throw new X2Exception("Unexpected condition. Error loading normalized Object value as JSON object.", ex);
					}

					return true;
				}
				else if(valueType == X2DataType.String)
				{
					try
					{
						// A String value must hold a JSON object. For example, "[1]" fails here
						// and is reported as an error loading a String value.
						using var reader = new StringReader((string)value);
						using JsonTextReader jsonReader = new JsonTextReader(reader) { DateParseHandling = DateParseHandling.None, FloatParseHandling = FloatParseHandling.Decimal, DateTimeZoneHandling = DateTimeZoneHandling.Utc };
						result = JObject.Load(jsonReader);
					}
					catch(Exception ex)
					{
						throw new X2Exception("Unexpected condition. Error loading String value as JSON object.", ex);
					}

					return true;
				}
				throw new X2ValueConversionException(valueType, targetType);
			}
			else if(targetType == typeof(JArray))
			{
				if(valueType == X2DataType.Array)
				{
					try
					{
						// Same settings as the JObject branch, but the text must hold a JSON
						// array.
						using var reader = new StringReader(valueText);
						using var jsonReader = new JsonTextReader(reader) { DateParseHandling = DateParseHandling.None, FloatParseHandling = FloatParseHandling.Decimal, DateTimeZoneHandling = DateTimeZoneHandling.Utc };
						result = JArray.Load(jsonReader);
					}
					catch(Exception ex)
					{
						throw new X2Exception("Unexpected condition. Error loading normalized Array value as JSON array.", ex);
					}
					return true;
				}
				else if(valueType == X2DataType.String)
				{
					try
					{
						using var reader = new StringReader((string)value);
						using JsonTextReader jsonReader = new JsonTextReader(reader) { DateParseHandling = DateParseHandling.None, FloatParseHandling = FloatParseHandling.Decimal, DateTimeZoneHandling = DateTimeZoneHandling.Utc };
						result = JArray.Load(jsonReader);
					}
					catch(Exception ex)
					{
						throw new X2Exception("Unexpected condition. Error loading String value as JSON array.", ex);
					}

					return true;
				}
				throw new X2ValueConversionException(valueType, targetType);
			}
			else if(targetType == typeof(BigInteger))
			{
				if(valueType == X2DataType.Integer)
				{
					// BigInteger accepts the Integer text of any size that normalization produced.
					result = !string.IsNullOrEmpty(valueText) ? BigInteger.Parse(valueText, NumberStyles.Integer, CultureInfo.InvariantCulture) : (isNullableType ? null : default(BigInteger));
					return true;
				}
				else if(valueType == X2DataType.String)
				{
					string text = (string)value;
					result = !string.IsNullOrEmpty(text) ? BigInteger.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture) : (isNullableType ? null : default(BigInteger));
					return true;
				}
				throw new X2ValueConversionException(valueType, targetType);
			}

			// Reached when no branch above matches the target type, for example float or a custom
			// class.
			throw new X2ValueConversionException(valueType, targetType);
		}
		catch(X2ValueConversionException ex)
		{
			// Source details are attached before the rethrow or the capture, so both paths carry
			// them.
			ex.ValueSourceType = sourceType;
			ex.ValueSource = sourceName;
			ex.ValueIndexInList = sourceIdx;

			if(throwOnError)
				throw;
			
			// Capturing keeps the original stack trace for a later Throw, such as the one in
			// ConvertTo.
			edi = ExceptionDispatchInfo.Capture(ex);
		}
		catch(X2Exception ex)
		{
			if(throwOnError)
				throw;

			edi = ExceptionDispatchInfo.Capture(ex);
		}
		catch(Exception ex)
		{
			// Other failures, such as FormatException or OverflowException from a Parse call, are
			// wrapped only when throwing. In the non-throwing path the raw exception is captured
			// as it is.
			if(throwOnError)
			{
				// With the normalized type known, the wrapper names the X2 type and target type;
				// otherwise it falls back to the inner exception's message.
				if(normalizedValueType.HasValue)
				{
					throw new X2ValueConversionException(normalizedValueType.Value, targetType, ex)
					{
						ValueSourceType = sourceType,
						ValueSource = sourceName,
						ValueIndexInList = sourceIdx
					};
				}

				throw new X2ValueConversionException(ex.Message, ex)
				{
					ValueSourceType = sourceType,
					ValueSource = sourceName,
					ValueIndexInList = sourceIdx
				};
			}

			edi = ExceptionDispatchInfo.Capture(ex);
		}
		return false;

		// Converts a JSON token by switching first on the target type and then on the token kind.
		// Null, undefined and none tokens give null for reference and nullable targets, and throw
		// for non-nullable value types. String tokens are parsed with TryParse, and a failure
		// names the text in the message.
		object InternalConvertJsonToken(JToken token, Type targetType)
		{
			string UnsupportedMessage(string expectedType) => $"Unsupported conversion of JSON token from {token.Type.ToString()} to expected {expectedType}.";

			// Convert nullable target types.
			bool isNullableType = targetType.IsGenericType && targetType.GetGenericTypeDefinition() == typeof(Nullable<>);
			if(isNullableType)
				targetType = targetType.GetGenericArguments()[0];

			// A null token reference is treated as a JSON null, so the switches below only ever
			// see a real token.
			if(token is null)
			{
				token = JValue.CreateNull();
			}

			// An object target returns a natural CLR value for each token kind; containers and
			// unlisted kinds, such as Raw or Bytes, return the token itself.
			if(targetType == typeof(object))
			{
				switch(token.Type)
				{
				case JTokenType.Undefined: return null;
				case JTokenType.Null: return null;
				case JTokenType.None:   return null;

				case JTokenType.Object: return token;
				case JTokenType.Array:  return token;

				// The explicit cast converts the token's integer into an int.
				case JTokenType.Integer:    return (int)token;
				// A token holding a double is rounded into decimal, e.g. 0.1 stays 0.1; one holding
				// a decimal keeps all its digits. Values beyond decimal's range throw.
				case JTokenType.Float:      return (decimal)token;
				case JTokenType.String:     return (string)token;
				case JTokenType.Boolean:    return (bool)token;

				case JTokenType.Date:       return (DateTime)token;
				case JTokenType.Guid:       return (Guid)token;
				case JTokenType.Uri:        return (Uri)token;
				case JTokenType.TimeSpan:   return (TimeSpan)token;

				// Token kinds with no case, such as Bytes, Raw, Comment or Constructor, are
				// returned unchanged.
				default:                    return token;
				}
			}

			if(targetType == typeof(string))
			{
				switch(token.Type)
				{
				case JTokenType.Undefined: return null;
				case JTokenType.Null: return null;
				case JTokenType.None:   return null;

				case JTokenType.Object: return token.ToString(Newtonsoft.Json.Formatting.Indented);
				case JTokenType.Array:  return token.ToString(Newtonsoft.Json.Formatting.Indented);

				// Going through BigInteger keeps every digit. For example, 12345678901234567890 is
				// returned as that exact text, with no rounding.
				case JTokenType.Integer: return token.ToObject<BigInteger>().ToString(CultureInfo.InvariantCulture);
				// A float token is shown through decimal; for example, a double token holding 1.5
				// gives "1.5".
				case JTokenType.Float:  return ((decimal)token).ToString(CultureInfo.InvariantCulture);
				case JTokenType.String: return (string)token;
				case JTokenType.Boolean: return (bool)token ? "True" : "False";

				// Three fractional digits, with a "Z" only for UTC kinds, unlike the seven digits
				// written by NormalizeValueToX2Specification.
				case JTokenType.Date:
					DateTime date = (DateTime)token;
					return date.ToString(
						"yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff" + (date.Kind == DateTimeKind.Utc ? "'Z'" : ""),
						CultureInfo.InvariantCulture);
				case JTokenType.Guid:    return ((Guid)token).ToString();
				case JTokenType.Uri:     return ((Uri)token)?.ToString();
				// The format always shows days, e.g. 90 minutes becomes "0.01:30:00.000". The
				// custom format has no sign, so a negative TimeSpan gets a literal "-".
				case JTokenType.TimeSpan:
					TimeSpan span = (TimeSpan)token;
					return span.ToString(span < TimeSpan.Zero ? @"\-d\.hh\:mm\:ss\.fff" : @"d\.hh\:mm\:ss\.fff", CultureInfo.InvariantCulture);

				default:    throw new X2ValueConversionException(UnsupportedMessage("String"));
				}
			}

			if(targetType == typeof(bool))
			{
				switch(token.Type)
				{
				case JTokenType.Undefined: return isNullableType ? (object)null : throw new X2ValueConversionException(UnsupportedMessage("Boolean"));
				case JTokenType.Null: return isNullableType ? (object)null : throw new X2ValueConversionException(UnsupportedMessage("Boolean"));
				case JTokenType.None:   return isNullableType ? (object)null : throw new X2ValueConversionException(UnsupportedMessage("Boolean"));

				case JTokenType.Object: throw new X2ValueConversionException(UnsupportedMessage("Boolean"));
				case JTokenType.Array:  throw new X2ValueConversionException(UnsupportedMessage("Boolean"));

				case JTokenType.Integer: throw new X2ValueConversionException(UnsupportedMessage("Boolean"));
				case JTokenType.Float:  throw new X2ValueConversionException(UnsupportedMessage("Boolean"));
				// Only "true" and "false", in any letter case, convert; "1", "yes" and other text
				// throw.
				case JTokenType.String:
					string text = (string)token;
					if(string.IsNullOrEmpty(text))
					return isNullableType ? (object)null : throw new X2ValueConversionException(UnsupportedMessage("Boolean"));

					return string.Equals(text, "True", StringComparison.OrdinalIgnoreCase) ? true :
						string.Equals(text, "False", StringComparison.OrdinalIgnoreCase) ? false : throw new X2ValueConversionException(UnsupportedMessage("Boolean"));
				case JTokenType.Boolean: return (bool)token;

				case JTokenType.Date:       throw new X2ValueConversionException(UnsupportedMessage("Boolean"));
				case JTokenType.Guid:       throw new X2ValueConversionException(UnsupportedMessage("Boolean"));
				case JTokenType.Uri:        throw new X2ValueConversionException(UnsupportedMessage("Boolean"));
				case JTokenType.TimeSpan:   throw new X2ValueConversionException(UnsupportedMessage("Boolean"));

				default: throw new X2ValueConversionException(UnsupportedMessage("Boolean"));
				}
			}

			if(targetType == typeof(int))
			{
				switch(token.Type)
				{
				case JTokenType.Undefined: return isNullableType ? (object)null : throw new X2ValueConversionException(UnsupportedMessage("Integer"));
				case JTokenType.Null: return isNullableType ? (object)null : throw new X2ValueConversionException(UnsupportedMessage("Integer"));
				case JTokenType.None:   return isNullableType ? (object)null : throw new X2ValueConversionException(UnsupportedMessage("Integer"));

				case JTokenType.Object: throw new X2ValueConversionException(UnsupportedMessage("Integer"));
				case JTokenType.Array:  throw new X2ValueConversionException(UnsupportedMessage("Integer"));

				// The token is read as long first and then cast to int.
				case JTokenType.Integer: return (int)(long)token;
				case JTokenType.Float:  throw new X2ValueConversionException(UnsupportedMessage("Integer"));
				case JTokenType.String:
					string text = (string)token;
					if(string.IsNullOrEmpty(text))
						return isNullableType ? (object)null : throw new X2ValueConversionException(UnsupportedMessage("Integer"));

					// A string token must hold integer text; a decimal such as "1.0" fails
					// TryParse and throws with the text in the message.
					if(int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int retValue)) return retValue;
					throw new X2ValueConversionException("String value is not an Integer: " + text);
				case JTokenType.Boolean: throw new X2ValueConversionException(UnsupportedMessage("Integer"));

				case JTokenType.Date:       throw new X2ValueConversionException(UnsupportedMessage("Integer"));
				case JTokenType.Guid:       throw new X2ValueConversionException(UnsupportedMessage("Integer"));
				case JTokenType.Uri:        throw new X2ValueConversionException(UnsupportedMessage("Integer"));
				case JTokenType.TimeSpan:   throw new X2ValueConversionException(UnsupportedMessage("Integer"));

				default: throw new X2ValueConversionException(UnsupportedMessage("Integer"));
				}
			}

			if(targetType == typeof(decimal))
			{
				switch(token.Type)
				{
				case JTokenType.Undefined: return isNullableType ? (object)null : throw new X2ValueConversionException(UnsupportedMessage("Decimal"));
				case JTokenType.Null: return isNullableType ? (object)null : throw new X2ValueConversionException(UnsupportedMessage("Decimal"));
				case JTokenType.None:   return isNullableType ? (object)null : throw new X2ValueConversionException(UnsupportedMessage("Decimal"));

				case JTokenType.Object: throw new X2ValueConversionException(UnsupportedMessage("Decimal"));
				case JTokenType.Array:  throw new X2ValueConversionException(UnsupportedMessage("Decimal"));

				// An integer token goes through long, so its value must fit in long before it
				// becomes a decimal.
				case JTokenType.Integer: return (decimal)(long)token;
				case JTokenType.Float:  return (decimal)token;
				case JTokenType.String:
					string text = (string)token;
					if(string.IsNullOrEmpty(text))
						return isNullableType ? (object)null : throw new X2ValueConversionException(UnsupportedMessage("Decimal"));

					if(decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal retValue)) return retValue;
					throw new X2ValueConversionException("String value is not a Decimal: " + text);
				case JTokenType.Boolean: throw new X2ValueConversionException(UnsupportedMessage("Decimal"));

				case JTokenType.Date:       throw new X2ValueConversionException(UnsupportedMessage("Decimal"));
				case JTokenType.Guid:       throw new X2ValueConversionException(UnsupportedMessage("Decimal"));
				case JTokenType.Uri:        throw new X2ValueConversionException(UnsupportedMessage("Decimal"));
				case JTokenType.TimeSpan:   throw new X2ValueConversionException(UnsupportedMessage("Decimal"));

				default: throw new X2ValueConversionException(UnsupportedMessage("Decimal"));
				}
			}

			if(targetType == typeof(DateTime))
			{
				switch(token.Type)
				{
				case JTokenType.Undefined: return isNullableType ? (object)null : throw new X2ValueConversionException(UnsupportedMessage("Timestamp"));
				case JTokenType.Null: return isNullableType ? (object)null : throw new X2ValueConversionException(UnsupportedMessage("Timestamp"));
				case JTokenType.None:   return isNullableType ? (object)null : throw new X2ValueConversionException(UnsupportedMessage("Timestamp"));

				case JTokenType.Object: throw new X2ValueConversionException(UnsupportedMessage("Timestamp"));
				case JTokenType.Array:  throw new X2ValueConversionException(UnsupportedMessage("Timestamp"));

				case JTokenType.Integer: throw new X2ValueConversionException(UnsupportedMessage("Timestamp"));
				case JTokenType.Float:  throw new X2ValueConversionException(UnsupportedMessage("Timestamp"));
				case JTokenType.String:
					string text = (string)token;
					if(string.IsNullOrEmpty(text))
						return isNullableType ? (object)null : throw new X2ValueConversionException(UnsupportedMessage("Timestamp"));

					// RoundtripKind keeps a "Z" suffix as UTC and a stated offset as a converted
					// local time.
					if(DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime retValue)) return retValue;
					throw new X2ValueConversionException("String value is not a Timestamp: " + text);
				case JTokenType.Boolean: throw new X2ValueConversionException(UnsupportedMessage("Timestamp"));

				case JTokenType.Date: return (DateTime)token;
				case JTokenType.Guid: throw new X2ValueConversionException(UnsupportedMessage("Timestamp"));
				case JTokenType.Uri:  throw new X2ValueConversionException(UnsupportedMessage("Timestamp"));
				case JTokenType.TimeSpan: throw new X2ValueConversionException(UnsupportedMessage("Timestamp"));

				default: throw new X2ValueConversionException(UnsupportedMessage("Timestamp"));
				}
			}

			if(targetType == typeof(DateTimeOffset))
			{
				switch(token.Type)
				{
				case JTokenType.Undefined: return isNullableType ? (object)null : throw new X2ValueConversionException(UnsupportedMessage("Timestamp"));
				case JTokenType.Null: return isNullableType ? (object)null : throw new X2ValueConversionException(UnsupportedMessage("Timestamp"));
				case JTokenType.None:   return isNullableType ? (object)null : throw new X2ValueConversionException(UnsupportedMessage("Timestamp"));

				case JTokenType.Object: throw new X2ValueConversionException(UnsupportedMessage("Timestamp"));
				case JTokenType.Array:  throw new X2ValueConversionException(UnsupportedMessage("Timestamp"));

				case JTokenType.Integer: throw new X2ValueConversionException(UnsupportedMessage("Timestamp"));
				case JTokenType.Float:  throw new X2ValueConversionException(UnsupportedMessage("Timestamp"));
				case JTokenType.String:
					string text = (string)token;
					if(string.IsNullOrEmpty(text))
						return isNullableType ? (object)null : throw new X2ValueConversionException(UnsupportedMessage("Timestamp"));

					// Text without an offset is read with the local offset applied.
					if(DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTimeOffset retValue)) return retValue;
					throw new X2ValueConversionException("String value is not a Timestamp: " + text);
				case JTokenType.Boolean: throw new X2ValueConversionException(UnsupportedMessage("Timestamp"));

				// The DateTimeOffset constructor takes its offset from the DateTime kind: zero for
				// UTC, and the local offset for Local or Unspecified.
				case JTokenType.Date: return new DateTimeOffset((DateTime)token);
				case JTokenType.Guid: throw new X2ValueConversionException(UnsupportedMessage("Timestamp"));
				case JTokenType.Uri:  throw new X2ValueConversionException(UnsupportedMessage("Timestamp"));
				case JTokenType.TimeSpan: throw new X2ValueConversionException(UnsupportedMessage("Timestamp"));

				default: throw new X2ValueConversionException(UnsupportedMessage("Timestamp"));
				}
			}

			if(targetType == typeof(TimeSpan))
			{
				switch(token.Type)
				{
				case JTokenType.Undefined: return isNullableType ? (object)null : throw new X2ValueConversionException(UnsupportedMessage("Duration"));
				case JTokenType.Null: return isNullableType ? (object)null : throw new X2ValueConversionException(UnsupportedMessage("Duration"));
				case JTokenType.None:   return isNullableType ? (object)null : throw new X2ValueConversionException(UnsupportedMessage("Duration"));

				case JTokenType.Object: throw new X2ValueConversionException(UnsupportedMessage("Duration"));
				case JTokenType.Array:  throw new X2ValueConversionException(UnsupportedMessage("Duration"));

				case JTokenType.Integer: throw new X2ValueConversionException(UnsupportedMessage("Duration"));
				case JTokenType.Float:  throw new X2ValueConversionException(UnsupportedMessage("Duration"));
				case JTokenType.String:
					string text = (string)token;
					if(string.IsNullOrEmpty(text))
						return isNullableType ? (object)null : throw new X2ValueConversionException(UnsupportedMessage("Duration"));

					// Uses invariant culture, so "1.02:00:00" is read as one day and two hours.
					if(TimeSpan.TryParse(text, CultureInfo.InvariantCulture, out TimeSpan retValue)) return retValue;
					throw new X2ValueConversionException("String value is not a Duration: " + text);
				case JTokenType.Boolean: throw new X2ValueConversionException(UnsupportedMessage("Duration"));

				case JTokenType.Date: throw new X2ValueConversionException(UnsupportedMessage("Duration"));
				case JTokenType.Guid: throw new X2ValueConversionException(UnsupportedMessage("Duration"));
				case JTokenType.Uri:  throw new X2ValueConversionException(UnsupportedMessage("Duration"));
				case JTokenType.TimeSpan: return (TimeSpan)token;

				default: throw new X2ValueConversionException(UnsupportedMessage("Duration"));
				}
			}

			if(targetType == typeof(Guid))
			{
				switch(token.Type)
				{
				case JTokenType.Undefined: return isNullableType ? (object)null : throw new X2ValueConversionException(UnsupportedMessage("Guid"));
				case JTokenType.Null: return isNullableType ? (object)null : throw new X2ValueConversionException(UnsupportedMessage("Guid"));
				case JTokenType.None:   return isNullableType ? (object)null : throw new X2ValueConversionException(UnsupportedMessage("Guid"));

				case JTokenType.Object: throw new X2ValueConversionException(UnsupportedMessage("Guid"));
				case JTokenType.Array:  throw new X2ValueConversionException(UnsupportedMessage("Guid"));

				case JTokenType.Integer: throw new X2ValueConversionException(UnsupportedMessage("Guid"));
				case JTokenType.Float:  throw new X2ValueConversionException(UnsupportedMessage("Guid"));
				case JTokenType.String:
					string text = (string)token;
					if(string.IsNullOrEmpty(text))
						return isNullableType ? (object)null : throw new X2ValueConversionException(UnsupportedMessage("Guid"));

					// Guid.TryParse accepts the same layouts as Guid.Parse in the non-JSON path.
					if(Guid.TryParse(text, out Guid retValue)) return retValue;
					throw new X2ValueConversionException("String value is not a Guid: " + text);
				case JTokenType.Boolean: throw new X2ValueConversionException(UnsupportedMessage("Guid"));

				case JTokenType.Date: throw new X2ValueConversionException(UnsupportedMessage("Guid"));
				case JTokenType.Guid: return (Guid)token;
				case JTokenType.Uri:  throw new X2ValueConversionException(UnsupportedMessage("Guid"));
				case JTokenType.TimeSpan: throw new X2ValueConversionException(UnsupportedMessage("Guid"));

				default: throw new X2ValueConversionException(UnsupportedMessage("Guid"));
				}
			}

			if(targetType == typeof(long))
			{
				switch(token.Type)
				{
				case JTokenType.Undefined: return isNullableType ? (object)null : throw new X2ValueConversionException(UnsupportedMessage("Integer"));
				case JTokenType.Null: return isNullableType ? (object)null : throw new X2ValueConversionException(UnsupportedMessage("Integer"));
				case JTokenType.None:   return isNullableType ? (object)null : throw new X2ValueConversionException(UnsupportedMessage("Integer"));

				case JTokenType.Object: throw new X2ValueConversionException(UnsupportedMessage("Integer"));
				case JTokenType.Array:  throw new X2ValueConversionException(UnsupportedMessage("Integer"));

				case JTokenType.Integer: return (long)token;
				case JTokenType.Float:  throw new X2ValueConversionException(UnsupportedMessage("Integer"));
				case JTokenType.String:
					string text = (string)token;
					if(string.IsNullOrEmpty(text))
						return isNullableType ? (object)null : throw new X2ValueConversionException(UnsupportedMessage("Integer"));

					if(long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out long retValue)) return retValue;
					throw new X2ValueConversionException("String value is not an Integer: " + text);
				case JTokenType.Boolean: throw new X2ValueConversionException(UnsupportedMessage("Integer"));

				case JTokenType.Date:       throw new X2ValueConversionException(UnsupportedMessage("Integer"));
				case JTokenType.Guid:       throw new X2ValueConversionException(UnsupportedMessage("Integer"));
				case JTokenType.Uri:        throw new X2ValueConversionException(UnsupportedMessage("Integer"));
				case JTokenType.TimeSpan:   throw new X2ValueConversionException(UnsupportedMessage("Integer"));

				default: throw new X2ValueConversionException(UnsupportedMessage("Integer"));
				}
			}

			// Any JToken-derived target gets the token itself, with no copy, when the token is of
			// that kind. For example, a JArray target given a JSON object is a conversion error.
			if(typeof(JToken).IsAssignableFrom(targetType))
			{
				return targetType.IsInstanceOfType(token) ? token : throw new X2ValueConversionException(UnsupportedMessage(targetType.Name));
			}

			if(targetType == typeof(BigInteger))
			{
				switch(token.Type)
				{
				case JTokenType.Undefined: return isNullableType ? (object)null : throw new X2ValueConversionException(UnsupportedMessage("Integer"));
				case JTokenType.Null: return isNullableType ? (object)null : throw new X2ValueConversionException(UnsupportedMessage("Integer"));
				case JTokenType.None:   return isNullableType ? (object)null : throw new X2ValueConversionException(UnsupportedMessage("Integer"));

				case JTokenType.Object: throw new X2ValueConversionException(UnsupportedMessage("Integer"));
				case JTokenType.Array:  throw new X2ValueConversionException(UnsupportedMessage("Integer"));

				// An integer token is read as long before widening, so this path handles only
				// values that fit in long. String tokens parse to any size.
				case JTokenType.Integer: return new BigInteger((long)token);
				case JTokenType.Float:  throw new X2ValueConversionException(UnsupportedMessage("Integer"));
				case JTokenType.String:
					string text = (string)token;
					if(string.IsNullOrEmpty(text))
						return isNullableType ? (object)null : throw new X2ValueConversionException(UnsupportedMessage("Integer"));

					if(BigInteger.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out BigInteger retValue)) return retValue;
					throw new X2ValueConversionException("String value is not an Integer: " + text);
				case JTokenType.Boolean: throw new X2ValueConversionException(UnsupportedMessage("Integer"));

				case JTokenType.Date:       throw new X2ValueConversionException(UnsupportedMessage("Integer"));
				case JTokenType.Guid:       throw new X2ValueConversionException(UnsupportedMessage("Integer"));
				case JTokenType.Uri:        throw new X2ValueConversionException(UnsupportedMessage("Integer"));
				case JTokenType.TimeSpan:   throw new X2ValueConversionException(UnsupportedMessage("Integer"));

				default: throw new X2ValueConversionException(UnsupportedMessage("Integer"));
				}
			}

			// Reached for target types with no branch above, such as float or a custom class, for
			// every token kind.
			throw new X2ValueConversionException($"Unsupported conversion of JSON token from {token.Type.ToString()} to expected CLR type {targetType.Name}.");
		}
	}

	/// <summary>
	/// Shared and settable, so replacing it changes how every scalar JSON token is turned into a
	/// CLR value in NormalizeValueToX2Specification. Dates stay strings and floats become decimal
	/// when JSON text is parsed.
	/// </summary>
	public static JsonSerializer DefaultJsonSerializer { get; set; } = new JsonSerializer
	{
		DateFormatHandling	= DateFormatHandling.IsoDateFormat,
		DateParseHandling	= DateParseHandling.None,
		DateTimeZoneHandling= DateTimeZoneHandling.Utc,
		FloatFormatHandling	= FloatFormatHandling.Symbol,
		FloatParseHandling	= FloatParseHandling.Decimal,
		Culture             = CultureInfo.InvariantCulture
	};
}
