/*
 * Loads a small settings subclass from a JSON file and checks how X2SettingsBase fills its
 * properties and when it calls AfterLoaded. The same temporary file is rewritten between cases and
 * deleted before the missing-file cases run.
 */
using Xunit;

namespace TORBEVIA.Pro.X2.Core.Tests
{
    public class SettingsTests
    {
        private class TestSettings : X2SettingsBase
        {
            /// <summary>
            /// Set only by AfterLoaded, so it shows whether a load happened.
            /// </summary>
            public bool Loaded;

            public TestSettings(string fileName, bool ignoreIfMissing = false) : base(fileName, ignoreIfMissing)
            {
            }

            public int Port { get; set; }
            /// <summary>
            /// The initializer value stays when no file is loaded.
            /// </summary>
            public string Name { get; set; } = "default";

            protected override void AfterLoaded()
            {
                Loaded = true;
            }
        }

        [Fact]
        public void Settings_LoadFromJsonFile()
        {
            var file = Path.GetTempFileName();
            try
            {
                // The file has a comment, property names in different cases and an unknown
                // property; the comment and the unknown property are ignored and both names match
                // their properties.
                File.WriteAllText(file, "{\n  // the service port\n  \"port\": 8080,\n  \"NAME\": \"svc\",\n  \"unknown\": true\n}");
                var settings = new TestSettings(file);
                Assert.Equal((8080, "svc", true), (settings.Port, settings.Name, settings.Loaded));

                File.WriteAllText(file, "{ \"Port\": \"eighty\" }");
                var error = Assert.Throws<X2ValueConversionException>(() => new TestSettings(file));
                // The error names the source type "Setting" and the property "Port".
                Assert.Equal(("Setting", "Port"), (error.ValueSourceType, error.ValueSource));
            }
            finally
            {
                File.Delete(file);
            }

            // Once the file is gone, loading throws unless ignoreIfMissing is set, in which case
            // the defaults stay and AfterLoaded is not called.
            Assert.Throws<X2Exception>(() => new TestSettings(file));
            var skipped = new TestSettings(file, ignoreIfMissing: true);
            Assert.Equal(("default", false), (skipped.Name, skipped.Loaded));
        }
    }
}
