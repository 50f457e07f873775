/*
 * Defines the framework's own exception type, whose messages always carry a fixed
 * program-exception prefix and which can hold a dictionary of error details. A static helper
 * flattens any exception, including an X2Exception's details and the whole inner-exception chain,
 * into one JSON object.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace TORBEVIA.Pro.X2.Core
{
    /// <summary>
    /// Programmatic exception of the X2 framework. It is thrown during runtime if a programmer sets something up incorrectly, or if an attempt is made to use the X2 framework incorrectly.
    /// </summary>
    public class X2Exception : Exception
    {
        /// <summary>
        /// Empty or whitespace-only messages become "Unknown."; any other message is trimmed before
        /// the prefix is added.
        /// </summary>
        private static string PrefixMessage(string message)
        {
            return "X2 PROGRAM EXCEPTION: " + (message.NullIfEmptyOrWhiteSpaceElseTrim() ?? "Unknown.");
        }

        public static JObject ToJson(Exception e)
        {
            JObject root = new JObject();
            root.Add("Message", e.Message);

            JObject details = root;

            // Details are added only when the dictionary has entries; if they fail to serialize,
            // the error text is stored under "Details" instead, so ToJson does not throw.
            if (e is X2Exception x2e && x2e.Details?.Count > 0)
            {
                try
                {
                    JToken detailsJToken = JToken.FromObject(x2e.Details);
                    details.Add("Details", detailsJToken);
                }
                catch (Exception ee)
                {
                    details.Add("Details", "Error during serialization of error details. " + ee.Message);
                }
            }

            details.Add("StackTrace", e.StackTrace);

            int i = 0;

            // Inner exceptions are numbered from 1 and stored as flat keys in the same object, so
            // a chain of two yields Message-1, StackTrace-1, Message-2 and StackTrace-2.
            for (var e1 = e.InnerException; e1 != null; e1 = e1.InnerException)
            {
                string n = (++i).ToString(CultureInfo.InvariantCulture);
                details.Add("Message-" + n, e1.Message);
                details.Add("StackTrace-" + n, e1.StackTrace);
            }

            return details;
        }

        public X2Exception(string message) : base(PrefixMessage(message))
        {
        }

        public X2Exception(string message, Exception? innerException) : base(PrefixMessage(message), innerException)
        {
        }

        public X2Exception(string message, IDictionary<string, object?>? details) : this(message, details, null)
        {
        }

        public X2Exception(string message, IDictionary<string, object?>? details, Exception? innerException) : base(PrefixMessage(message), innerException)
        {
            Details = details;
        }

        /// <summary>
        /// Gets metadata of this error.
        /// </summary>
        public IDictionary<string, object?>? Details { get; }
    }
}
