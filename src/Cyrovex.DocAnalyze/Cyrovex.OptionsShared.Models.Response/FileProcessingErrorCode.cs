namespace Cyrovex.OptionsShared.Models.Response;

/// <summary>
/// Коды ошибок обработки файлов.
/// </summary>
public enum FileProcessingErrorCode
{
    /// <summary>
    /// Zero is the enum default, so an unassigned code reads as OK.
    /// </summary>
    OK = 0,
    NoSearchResults = 10001
}
