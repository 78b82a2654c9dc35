namespace Cyrovex.OptionsShared.Models.Response
{
    /// <summary>
    /// Provides constants for file processing error codes.
    /// </summary>
    public enum FileProcessingErrorCode
    {
        /// <summary>
        /// Zero is the enum default, so an unset code reads as OK.
        /// </summary>
        OK = 0,

        NoSearchResults = 10001,
    }
}
