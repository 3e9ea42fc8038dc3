using System;

namespace Sollenix.Commons.Lang
{
    public static class StringUtils
    {
        /// <summary>
        /// The exception's full text with inner exceptions and stack traces; empty for null.
        /// </summary>
        public static string FormatException(Exception exception)
        {
            return exception == null ? string.Empty : exception.ToString();
        }
    }
}
