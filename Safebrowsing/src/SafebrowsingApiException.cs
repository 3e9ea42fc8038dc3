/*
 * Carries an optional inner exception and a SafebrowsingErrorCode. Every constructor chains to the
 * three-argument one, and those without a code pass Unknown.
 */
using System;

namespace Safebrowsing
{
	public class SafebrowsingApiException : ApplicationException
	{
		internal SafebrowsingApiException(string message, Exception innerException, SafebrowsingErrorCode errorCode) : base(message, innerException)
		{
			ErrorCode = errorCode;
		}

		internal SafebrowsingApiException(string message, SafebrowsingErrorCode errorCode) : this(message, null, errorCode)
		{
		}

		internal SafebrowsingApiException(string message, Exception innerException) : this(message, innerException, SafebrowsingErrorCode.Unknown)
		{
		}

		internal SafebrowsingApiException(string message) : this(message, null, SafebrowsingErrorCode.Unknown)
		{
		}

		/// <summary>
		/// Set only through the constructors, so it stays fixed for the life of the exception.
		/// </summary>
		public SafebrowsingErrorCode ErrorCode { get; private set; }
	}
}
