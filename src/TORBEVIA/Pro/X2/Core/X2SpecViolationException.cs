using System;

namespace TORBEVIA.Pro.X2.Core
{
    /// <summary>
    /// Exception of the X2 framework that is thrown when an X2 problem description violates the X2 specification.
    /// </summary>
    public class X2SpecViolationException : X2Exception
    {
        public X2SpecViolationException(string message) : this(message, null)
        {
        }

        /// <summary>
        /// The message ends up as "X2 PROGRAM EXCEPTION: Spec violation. " followed by the given
        /// text.
        /// </summary>
        public X2SpecViolationException(string message, Exception? innerException) : base("Spec violation. " + message, innerException)
        {
        }
    }
}
