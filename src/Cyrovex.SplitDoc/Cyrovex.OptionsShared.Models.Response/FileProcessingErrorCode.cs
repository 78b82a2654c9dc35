namespace Cyrovex.OptionsShared.Models.Response;

/// <summary>
/// Typed error codes for file processing.
/// </summary>
public enum FileProcessingErrorCode
{
    /// <summary>No error; the file was processed successfully.</summary>
    OK = 0,

    /// <summary>
    /// The search returned no results.
    /// </summary>
    NoSearchResults = 10001,
}
