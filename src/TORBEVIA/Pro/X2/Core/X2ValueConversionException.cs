using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace TORBEVIA.Pro.X2.Core
{
    /// <summary>
    /// Exception of the X2 framework that is thrown when an X2 value cannot be converted to a desired CLR type.
    /// </summary>
    public class X2ValueConversionException : X2Exception
    {
        private static string GetMessage(X2DataType actualNormalizedType, Type expectedClrType, string? detailedReason)
        {
            string message = $"Value of type '{actualNormalizedType.ToString()}' cannot be converted to CLR type '{expectedClrType.Name}'.";

            if (!String.IsNullOrWhiteSpace(detailedReason))
            {
                message += " " + detailedReason.Trim();
            }

            return message;
        }

        public X2ValueConversionException(string message) : this(message, null)
        {
        }

        /// <summary>
        /// The prefix is added before base adds its own, giving "X2 PROGRAM EXCEPTION: Conversion
        /// error. ...".
        /// </summary>
        public X2ValueConversionException(string message, Exception? innerException) : base(("Conversion error. " + message).Trim(), innerException)
        {
        }

        public X2ValueConversionException(X2DataType actualNormalizedType, Type expectedClrType, Exception? innerException = null) : this(GetMessage(actualNormalizedType, expectedClrType, null), innerException)
        {
        }

        public X2ValueConversionException(X2DataType actualNormalizedType, Type expectedClrType, string detailedReason, Exception? innerException = null) : this(GetMessage(actualNormalizedType, expectedClrType, detailedReason), innerException)
        {
        }

        /// <summary>
        /// If conversion was made from an X2 value, then this property gets the X2 value type ('Argument', 'Input', 'Step', 'Output')
        /// that caused this exception.
        /// </summary>
        public string? ValueSourceType { get; set; }

        /// <summary>
        /// If conversion was made from an X2 value, then this property gets the name of value (X2 'Argument' name, 'Input' name, 'Step' name or 'Output' name)
        /// that caused this exception.
        /// </summary>
        public string? ValueSource { get; set; }

        /// <summary>
        /// Gets the zero-based list item index.
        /// </summary>
        public int ValueIndexInList { get; set; }

        /// <summary>
        /// Source details are appended each time the message is read, so setting the properties
        /// after construction still shows up in the message.
        /// </summary>
        public override string Message
        {
            get
            {
                string msg = base.Message.NullIfEmptyOrWhiteSpaceElseTrim() ?? "Conversion error.";

                if (!string.IsNullOrWhiteSpace(ValueSourceType))
                {
                    msg += $" Value source type: '{ValueSourceType.Trim()}'.";
                }

                if (!string.IsNullOrWhiteSpace(ValueSource))
                {
                    msg += $" Value source: '{ValueSource.Trim()}'.";
                }

                // Index 0 is left out, so the first list item can't be told apart from a non-list
                // value.
                if (ValueIndexInList > 0)
                {
                    msg += $" Value index: {ValueIndexInList.ToString(CultureInfo.InvariantCulture)}.";
                }

                return msg;
            }
        }
    }
}
