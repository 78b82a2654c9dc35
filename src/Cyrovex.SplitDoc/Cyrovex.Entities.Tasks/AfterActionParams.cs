using Cyrovex.OptionsShared.Models.Response;
using System.Text.Json;

namespace Cyrovex.Entities.Tasks;

/// <summary>
/// Record that AfterActionWriter serializes to "&lt;taskId&gt;.json" in the task output folder.
/// Success writes fill the result names; error writes fill only IsError and ErrorMessage.
/// </summary>
public class AfterActionParams
{
    public string? FolderName { get; set; }
    public string? OutputFolder { get; set; }
    public string? ResultFileName { get; set; }
    public string? ResultFilePath { get; set; }
    /// <summary>
    /// AfterActionWriter sets this only together with MultipleDownloads = true, and ResultFileName
    /// then repeats its first entry.
    /// </summary>
    public string[]? FileNamesForZip { get; set; }
    public bool MultipleDownloads { get; set; }
    public FileProcessingErrorCode FileProcessingErrorCode { get; set; }

    /// <summary>
    /// Optional structured result payload.
    /// </summary>
    public JsonElement? ResultData { get; set; }

    /// <summary>
    /// True when the task failed.
    /// </summary>
    public bool IsError { get; set; }

    /// <summary>
    /// The failure message when <see cref="IsError"/> is true.
    /// </summary>
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Optional pre-computed response payload.
    /// </summary>
    public JsonElement? PrecomputedResponse { get; set; }
}
