/*
 * Fills a derived settings object's public read-write properties, either by copying them from
 * DefaultInstance or by loading a JSON file, and then calls AfterLoaded. When DefaultInstance is
 * set, no file is read at all. Otherwise the file defaults to app-config.json beside the entry
 * assembly. Its keys match properties case-insensitively, unknown keys are skipped and JSON
 * comments are ignored.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TORBEVIA.Pro.X2.Core {
    /// <summary>
    /// Base class for settings objects.
    /// </summary>
    public abstract class X2SettingsBase {
        /// <summary>
        /// <strong>Internal use:</strong> Do not use.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public static X2SettingsBase DefaultInstance {
            // When non-null, each later constructor copies from this instance instead of reading
            // any file.
            get;
            set;
        }

        /// <summary>
        /// Initialize using app-config.json in the entry assembly's directory.
        /// </summary>
        protected X2SettingsBase() : this(null!, false) {
        }

        /// <summary>
        /// Initialize using a configuration file.
        /// </summary>
        protected X2SettingsBase(string fileName) : this(fileName, false) {
        }

        /// <summary>
        /// Initialize using a configuration file.
        /// </summary>
        protected X2SettingsBase(string fileName, bool ignoreIfMissing) {
            if(DefaultInstance != null) {
                var thisType = GetType();
                foreach(var piDefault in DefaultInstance.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)) {
                    // Copies only properties that are readable and writable on the default and
                    // writable here, with the same name and exactly the same type; other
                    // properties keep their initial values.
                    if(piDefault.CanRead && piDefault.CanWrite && thisType.GetProperty(piDefault.Name, BindingFlags.Instance | BindingFlags.Public) is PropertyInfo piThis && piThis.CanWrite && piThis.PropertyType == piDefault.PropertyType)
                        piThis.SetValue(this, piDefault.GetValue(DefaultInstance));
                }

                // AfterLoaded runs from the base constructor, so derived constructor bodies have
                // not yet run when it is called.
                AfterLoaded();
                return;
            }

            var fn = fileName.NullIfEmptyOrWhiteSpaceElseTrim() ?? Path.Combine(Path.GetDirectoryName(Path.GetFullPath(Assembly.GetEntryAssembly()!.Location)), "app-config.json");
            // When the file is missing and ignoreIfMissing is true, the constructor returns
            // without calling AfterLoaded.
            if(!File.Exists(fn)) {
                if(ignoreIfMissing)
                    return;

                throw new X2Exception("Configuration file is missing.");
            }

            // Marks errors already reported for a specific setting, so the outer catch rethrows
            // them instead of wrapping them as a corrupted file.
            var isHandlingException = false;
            try {
                var props = new Dictionary<string, PropertyInfo>(StringComparer.OrdinalIgnoreCase);
                var myType = GetType();
                foreach(var prop in myType.GetProperties(BindingFlags.Instance | BindingFlags.Public)) {
                    // Indexers are excluded because they cannot be set from a single JSON value.
                    if(prop.CanRead && prop.CanWrite && prop.GetIndexParameters().Length == 0) {
                        props.Add(prop.Name, prop);
                    }
                }

                // Read settings text
                if(File.Exists(fn)) {
                    using var stream = new FileStream(fn, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    using var reader = new StreamReader(stream);
                    using var jreader = new JsonTextReader(reader);

                    // Iterate tokens and map to properties
                    JObject jobj = JObject.Load(jreader, new JsonLoadSettings {
                        CommentHandling = CommentHandling.Ignore
                    });

                    foreach(var jprop in jobj.Properties()) {
                        if(!props.TryGetValue(jprop.Name, out var prop))
                            continue;

                        // Convert token value to expected native type on setting
                        try {
                            var value = X2TypeConverter.ConvertTo(jprop.Value, prop.PropertyType, default(X2TypeConverter.ValueSource));
                            prop.SetValue(this, value);
                        } catch(X2ValueConversionException ex) {
                            isHandlingException = true;
                            // Conversion errors keep their exception type and are tagged with the
                            // setting name before being rethrown.
                            ex.ValueSourceType = "Setting";
                            ex.ValueSource = prop.Name;
                            throw;
                        } catch(Exception ex) {
                            isHandlingException = true;
                            throw new X2Exception($"Unable to load configured value for setting '{prop.Name}', which expects CLR type {prop.PropertyType.Name}.", ex);
                        }
                    }
                }
            } catch(Exception ex) {
                if(isHandlingException)
                    throw;

                // Covers failures outside value conversion, such as files that cannot be read or
                // parsed.
                throw new X2Exception("Configuration file is corrupted or contains invalid values.", ex);
            }

            AfterLoaded();
        }

        protected virtual void AfterLoaded() {
        }
    }
}
