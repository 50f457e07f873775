/*
 * Reads a typed value from nested JSON objects by a dot-separated path, matching each key
 * case-insensitively. A missing key or a null intermediate value yields default(T), or throws an
 * X2Exception when required is true. The token at the final path component is converted to T by
 * X2TypeConverter.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace System {
    public static class JsonNetExtensions {
        public static T GetValue<T>(this JObject obj, string path, bool required = false) {
            // For example, path "a.b" on {"A":{"b":5}} descends into A, then finds b and converts
            // 5 to T.
            var comps = path.Split('.');
            var current = obj;
            for(var i = 0; i < comps.Length; ++i) {
                var prop = comps[i];
                var jProp = current.Property(prop, StringComparison.OrdinalIgnoreCase);
                if(jProp == null) {
                    if(required)
                        throw new TORBEVIA.Pro.X2.Core.X2Exception("Required path not found in JSON object: " + path);
                    return default;
                }

                var jPropValue = jProp.Value;
                if(i < comps.Length - 1) {
                    // A non-null intermediate value that is not an object, such as an array or
                    // number, throws no matter what required is.
                    if(jPropValue.Type == JTokenType.Null) {
                        if(required)
                            throw new TORBEVIA.Pro.X2.Core.X2Exception("Required path not found in JSON object: " + path);
                        return default;
                    }

                    if(jPropValue is JObject jObj) {
                        current = jObj;
                        continue;
                    }

                    throw new TORBEVIA.Pro.X2.Core.X2Exception($"Part of path '{path}' cannot be resolved because key '{jProp.Name}' does not refer to an object.");
                }

                // Only the last path component reaches this conversion; earlier components either
                // descend or exit above.
                return TORBEVIA.Pro.X2.Core.X2TypeConverter.ConvertTo<T>(jPropValue, new TORBEVIA.Pro.X2.Core.X2TypeConverter.ValueSource(null, path, 0));
            }

            throw new TORBEVIA.Pro.X2.Core.X2Exception($"Path '{path}' cannot be resolved because root is not an object.");
        }
    }
}
