using System.Text.Json;
using Cyrovex.OptionsShared.Models.Response;

namespace Cyrovex.Entities.Tasks;

/// <summary>
/// Params to be used on server after task completion
/// </summary>
public class AfterActionParams
{
    /// <summary>
    /// taskId
    /// </summary>
    public string? FolderName { get; set; }

    public string? OutputFolder { get; set; }

    public string? ResultFileName { get; set; }

    /// <summary>
    /// Set only by WriteSuccessAsync; it stays null for multiple-file and error results.
    /// </summary>
    public string? ResultFilePath { get; set; }

    /// <summary>
    /// With WriteMultipleAsync, ResultFileName holds the first entry of this array, or empty when
    /// it has none.
    /// </summary>
    public string[]? FileNamesForZip { get; set; }

    /// <summary>
    /// If we need to display FileNamesForZip as separate links for download
    /// </summary>
    public bool MultipleDownloads { get; set; }

    public FileProcessingErrorCode FileProcessingErrorCode { get; set; }

    public JsonElement? ResultData { get; set; }

    public bool IsError { get; set; }

    public string? ErrorMessage { get; set; }

    public JsonElement? PrecomputedResponse { get; set; }
}
