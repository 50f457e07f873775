/*
 * Writes log entries as plain text appended to three files in the program environment's output
 * directory: errors, warnings and informational messages each go to their own file. The public
 * overloads all funnel into one full method per level. That method skips input with nothing to
 * log, builds the whole entry in memory, then appends it in a single call while holding a lock on
 * the shared program object. Every entry has a UTC time-of-day stamp, a headline line, optional
 * indented JSON blocks for an exception and a details dictionary, and a dashed separator.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace TORBEVIA.Pro.X2.Core
{
    public class X2Logger
    {
        /// <summary>
        /// Supplies the output directory for every file name and doubles as the lock object, so
        /// writes from loggers sharing this program instance do not interleave.
        /// </summary>
        private readonly X2Program _program;

        internal X2Logger(X2Program program)
        {
            _program = program ?? throw new ArgumentNullException(nameof(program));
        }

        /// <summary>
        /// Calls EnsureInitialized before reading Environment, so the output directory is looked up
        /// only when an entry is actually written; the same holds for the warning and info file
        /// names.
        /// </summary>
        private string GetErrorLogFileName()
        {
            _program.EnsureInitialized();

            return Path.Combine(_program.Environment.OutputDir, @"@errors.log");
        }

        private string GetWarningLogFileName()
        {
            _program.EnsureInitialized();

            return Path.Combine(_program.Environment.OutputDir, @"@warnings.log");
        }

        private string GetInfoLogFileName()
        {
            _program.EnsureInitialized();

            return Path.Combine(_program.Environment.OutputDir, @"@messages.log");
        }

        /// <summary>
        /// Joins the outer message with each inner message down the chain, separated by arrows: an
        /// exception "Load failed" wrapping one with "File missing" yields "Load failed &lt;- File
        /// missing". When inner exceptions exist, the outer message is taken as is and not passed
        /// through NullIfEmptyOrWhiteSpaceElseTrim.
        /// </summary>
        private static string GetFlattenedExceptionMessage(Exception e)
        {
            if (e == null)
                return null;

            if (e.InnerException == null)
                return e.Message.NullIfEmptyOrWhiteSpaceElseTrim();

            var sb = new StringBuilder(e.Message);
            for (var ie = e.InnerException; ie != null; ie = ie.InnerException)
            {
                sb.Append(" <- ");
                sb.Append(ie.Message.NullIfEmptyOrWhiteSpaceElseTrim());
            }

            return sb.ToString();
        }

        public void LogError(string message)
        {
            LogError(message, null, null);
        }

        public void LogError(string message, IDictionary<string, object> details)
        {
            LogError(message, null, details);
        }

        public void LogError(Exception e)
        {
            LogError(null, e, null);
        }

        public void LogError(Exception e, IDictionary<string, object> details)
        {
            LogError(null, e, details);
        }

        public void LogError(string message, Exception e)
        {
            LogError(message, e, null /* details */);
        }

        public void LogError(string message, Exception e, IDictionary<string, object> details)
        {
            // Returns before the file name is resolved when there is no non-blank message, no
            // exception and no details, so nothing is written and the program is not touched.
            if (string.IsNullOrWhiteSpace(message) && e == null && (details == null || details.Count == 0))
                return;

            var fileName = GetErrorLogFileName();

            var sb = new StringBuilder();
            // The stamp carries only the UTC time of day to milliseconds, for example
            // [14:03:07.250Z], with no date.
            sb.AppendLine($@"[{DateTime.UtcNow:HH\:mm\:ss\.fff}Z]");
            // The headline prefers the caller's message, then the flattened exception chain, then
            // the literal Error. as a last resort.
            sb.AppendLine(message.NullIfEmptyOrWhiteSpaceElseTrim() ?? GetFlattenedExceptionMessage(e) ?? @"Error.");

            if (e != null)
            {
                sb.AppendLine();
                sb.AppendLine(@"EXCEPTION:");
                sb.AppendLine(X2Exception.ToJson(e).ToString(Formatting.Indented));
            }

            if (details != null && details.Count > 0)
            {
                var detailsObject = JObject.FromObject(details);

                sb.AppendLine();
                sb.AppendLine(@"DETAILS:");
                sb.AppendLine(detailsObject.ToString(Formatting.Indented));
            }

            sb.AppendLine();
            sb.AppendLine(@"-----");
            sb.AppendLine();

            var text = sb.ToString();

            // The entry is built outside the lock so only the append itself is serialized; all
            // three log files share this one lock.
            lock (_program)
            {
                File.AppendAllText(fileName, text);
            }
        }

        public void LogWarning(string message)
        {
            LogWarning(message, null, null);
        }

        public void LogWarning(string message, IDictionary<string, object> details)
        {
            LogWarning(message, null, details);
        }

        public void LogWarning(Exception e)
        {
            LogWarning(null, e, null);
        }

        public void LogWarning(Exception e, IDictionary<string, object> details)
        {
            LogWarning(null, e, details);
        }

        public void LogWarning(string message, Exception e)
        {
            LogWarning(message, e, null /* details */);
        }

        /// <summary>
        /// Same layout as LogError, but written to the warnings file with / as the last-resort
        /// headline.
        /// </summary>
        public void LogWarning(string message, Exception e, IDictionary<string, object> details)
        {
            if (string.IsNullOrWhiteSpace(message) && e == null && (details == null || details.Count == 0))
                return;

            var fileName = GetWarningLogFileName();

            var sb = new StringBuilder();
            sb.AppendLine($@"[{DateTime.UtcNow:HH\:mm\:ss\.fff}Z]");
            sb.AppendLine(message.NullIfEmptyOrWhiteSpaceElseTrim() ?? GetFlattenedExceptionMessage(e) ?? @"/");

            if (e != null)
            {
                sb.AppendLine();
                sb.AppendLine(@"EXCEPTION:");
                sb.AppendLine(X2Exception.ToJson(e).ToString(Formatting.Indented));
            }

            if (details != null && details.Count > 0)
            {
                var detailsObject = JObject.FromObject(details);

                sb.AppendLine();
                sb.AppendLine(@"DETAILS:");
                sb.AppendLine(detailsObject.ToString(Formatting.Indented));
            }

            sb.AppendLine();
            sb.AppendLine(@"-----");
            sb.AppendLine();

            var text = sb.ToString();

            lock (_program)
            {
                File.AppendAllText(fileName, text);
            }
        }

        public void LogInfo(string message)
        {
            LogInfo(message, null /* details */);
        }

        /// <summary>
        /// Informational entries take no exception, so the headline falls back straight from the
        /// message to /, and only the DETAILS block can follow it.
        /// </summary>
        public void LogInfo(string message, IDictionary<string, object> details)
        {
            if (string.IsNullOrWhiteSpace(message) && (details == null || details.Count == 0))
                return;

            var fileName = GetInfoLogFileName();

            var sb = new StringBuilder();
            sb.AppendLine($@"[{DateTime.UtcNow:HH\:mm\:ss\.fff}Z]");
            sb.AppendLine(message.NullIfEmptyOrWhiteSpaceElseTrim() ?? @"/");

            if (details != null && details.Count > 0)
            {
                var detailsObject = JObject.FromObject(details);

                sb.AppendLine();
                sb.AppendLine(@"DETAILS:");
                sb.AppendLine(detailsObject.ToString(Formatting.Indented));
            }

            sb.AppendLine();
            sb.AppendLine(@"-----");
            sb.AppendLine();

            var text = sb.ToString();

            lock (_program)
            {
                File.AppendAllText(fileName, text);
            }
        }
    }
}
