namespace Safebrowsing
{
    /// <summary>
    /// Cited from https://developers.google.com/safe-browsing/v2/reference/defined-types#enum_safebrowsing.ChunkData.ChunkType
    /// </summary>    
    public enum ChunkType
    {
        /// <summary>
        /// Add is 0 and Sub is 1 by position, so the order must stay.
        /// </summary>
        Add = 0,
        Sub
    }
}
