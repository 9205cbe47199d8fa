/*
 * Holds the fixed English message texts as compile-time constants, so they are usable only inside
 * this assembly; IRISDateTime and IRISTime pass the two overflow texts to the OverflowException
 * they throw when a value falls outside their range.
 */
namespace InterSystems.Data.IRISTypes {
    /// <summary>
    /// Utility class for string resource management.
    /// Must add arg for each added resource.
    /// </summary>
    /// <exclude/>
    public class IRISResource
    {
        internal const string IRISTypes_ArithOverflowMessage = "Arithmetic Overflow.";
        internal const string IRISTypes_CompareDiffCollationMessage = "Two strings to be compared have different collation.";
        internal const string IRISTypes_ConcatDiffCollationMessage = "Two strings to be concatenated have different collation.";
        internal const string IRISTypes_ConversionOverflowMessage = "Conversion overflows.";
        /// <summary>
        /// Every IRISDateTime constructor throws with this text, so it also reaches callers of the
        /// implicit DateTime conversion, the + and - operators and Parse.
        /// </summary>
        internal const string IRISTypes_DateTimeOverflowMessage = "IRISDateTime overflow. Must be between 12/31/1840 12:00:00 AM and 12/31/9999 11:59:59 PM.";
        /// <summary>
        /// Every IRISTime constructor throws with this text, and the IRISTime - operator reuses it
        /// when subtracting a TimeSpan raises ArgumentOutOfRangeException.
        /// </summary>
        internal const string IRISTypes_TimeOverflowMessage = "IRISTime overflow. Time must be between 12:00:00 AM and 11:59:59 PM.";
        internal const string IRISTypes_DivideByZeroMessage = "Divide by zero error encountered.";
        internal const string IRISTypes_FormatMessage = "The input wasn't in a correct format.";
        internal const string IRISTypes_InvalidArraySizeMessage = "Invalid array size.";
        internal const string IRISTypes_InvalidDateTimeMessage = "Invalid SqlDateTime.";
        internal const string IRISTypes_InvalidFlagMessage = "Invalid flag value.";
        internal const string IRISTypes_InvalidPrecScaleMessage = "Invalid numeric precision/scale.";
        internal const string IRISTypes_MessageString = "Message";
        internal const string IRISTypes_NullString = "Null";
        internal const string IRISTypes_NullValueMessage = "Data is Null. This method or property cannot be called on Null values.";
        internal const string IRISTypes_NumeToDecOverflowMessage = "Conversion from SqlDecimal to Decimal overflows.";
        internal const string IRISTypes_TruncationMessage = "Numeric arithmetic causes truncation.";
    }
}
