using Cyrovex.OptionsShared.Models.Response;
using System.Text.Json;

namespace Cyrovex.Entities.Tasks;

/// <summary>
/// Outcome of one task job, serialized as-is to "&lt;taskId&gt;.json" by AfterActionWriter.
/// </summary>
public class AfterActionParams
{
    /// <summary>
    /// Name of the folder to put the results it (expected because also Task Id)
    /// </summary>
    public string? FolderName { get; set; }
    public string? OutputFolder { get; set; }

    /// <summary>
    /// if the task job is a new file, need to provide the file name
    /// </summary>
    public string? ResultFileName { get; set; }
    /// <summary>
    /// Filled only on single-file success, as the output folder combined with ResultFileName.
    /// </summary>
    public string? ResultFilePath { get; set; }

    /// <summary>
    /// if the task job is a changed output, but the same file name as the input, provide a list of file names.
    /// Also the same if multiple outputs.
    /// </summary>
    public string[]? FileNamesForZip { get; set; }
    /// <summary>
    /// When true, FileNamesForZip lists every output and ResultFileName holds just the first one,
    /// or an empty string.
    /// </summary>
    public bool MultipleDownloads { get; set; } = false;

    public FileProcessingErrorCode FileProcessingErrorCode { get; set; } = FileProcessingErrorCode.OK;
    public JsonElement? ResultData { get; set; } // JSON object for task-specific result data

    public bool IsError { get; set; }
    public string? ErrorMessage { get; set; }

    // Optionally a pre-built FileResponse to merge into the outbox object
    public JsonElement? PrecomputedResponse { get; set; }
}
