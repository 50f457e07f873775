/*
 * Maps null, empty or white-space strings to null and trims all others.
 */
using System;
using System.Collections.Concurrent;

namespace System {
    public static class SystemExtensions {
        public static string? NullIfEmptyOrWhiteSpaceElseTrim(this string? s) {
            return !string.IsNullOrWhiteSpace(s) ? s!.Trim() : null;
        }
    }
}
