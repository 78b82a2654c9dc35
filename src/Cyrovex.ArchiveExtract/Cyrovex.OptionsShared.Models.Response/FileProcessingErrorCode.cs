namespace Cyrovex.OptionsShared.Models.Response;

/// <summary>
/// File processing error codes. Used for example to distinguish multi-file processing problems
/// </summary>
public enum FileProcessingErrorCode
{
    /// <summary>
    /// All OK
    /// </summary>
    OK = 0,

    /// <summary>
    /// No search results
    /// </summary>
    NoSearchResults = 10001,
}
