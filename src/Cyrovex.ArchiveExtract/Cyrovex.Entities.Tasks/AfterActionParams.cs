using Cyrovex.OptionsShared.Models.Response;
using System.Text.Json;

namespace Cyrovex.Entities.Tasks;

/// <summary>
/// The after action params.
/// </summary>
public class AfterActionParams(){
    /// <summary>
    /// The folder.
    /// </summary>
    public string? FolderName { get; set; }

    /// <summary>
    /// Shared output folder path
    /// </summary>
    public string? OutputFolder { get; set; }

    /// <summary>
    /// File to return
    /// </summary>
    public string? ResultFileName { get; set; }

    /// <summary>
    /// Result file full path (OutputFolder/ResultFileName)
    /// </summary>
    public string? ResultFilePath { get; set; }

    /// <summary>
    /// Files to zip for multi-output jobs
    /// </summary>
    public string[]? FileNamesForZip { get; set; }

    /// <summary>
    /// Whether the job returns multiple files
    /// </summary>
    public bool MultipleDownloads { get; set; }

    /// <summary>
    /// Set if the file was not processed
    /// </summary>
    public FileProcessingErrorCode FileProcessingErrorCode { get; set; } = FileProcessingErrorCode.OK;

    /// <summary>
    /// Arbitrary result data
    /// </summary>
    public JsonElement? ResultData { get; set; }

    /// <summary>
    /// The exception flag.
    /// </summary>
    public bool IsError { get; set; }

    /// <summary>
    /// Gets or sets the error message.
    /// </summary>
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Pre-computed response data
    /// </summary>
    public JsonElement? PrecomputedResponse { get; set; }
}
