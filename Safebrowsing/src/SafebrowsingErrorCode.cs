namespace Safebrowsing
{
    /// <summary>
    /// Extension codes of Safebrowsing
    /// </summary>
    public enum SafebrowsingErrorCode
    {
        /// <summary>
        /// Unknown is 0, the default value, so an unset code reads as Unknown.
        /// </summary>
        Unknown,
        BadRequest,
        NotAuthorized,
        Forbidden,
        ServiceUnavailable,
        HttpVersionNotSupported
    }
}
