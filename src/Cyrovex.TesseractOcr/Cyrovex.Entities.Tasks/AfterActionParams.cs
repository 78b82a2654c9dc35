using Cyrovex.OptionsShared.Models.Response;
using System.Text.Json;
namespace Cyrovex.Entities.Tasks;

/// <summary>
/// Result/completion envelope written by plugin tasks at <c>{OUTPUT}/{taskId}/{taskId}.json</c>, which doubles as the <c>.done</c>
/// completion marker. It is read back by property name, so names/serialization must not drift.
/// </summary>
public class AfterActionParams
{
    public string? FolderName { get; set; }

    public string? OutputFolder { get; set; }

    public string? ResultFileName { get; set; }

    /// <summary>
    /// Set only for single results, as OutputFolder combined with ResultFileName. It stays null for
    /// multiple and error records.
    /// </summary>
    public string? ResultFilePath { get; set; }

    /// <summary>
    /// Only the multiple-file writer sets this, and only together with MultipleDownloads = true.
    /// </summary>
    public string[]? FileNamesForZip { get; set; }

    public bool MultipleDownloads { get; set; }

    public FileProcessingErrorCode FileProcessingErrorCode { get; set; }

    public JsonElement? ResultData { get; set; }

    /// <summary>
    /// When true, ErrorMessage holds the reason and the result name fields stay null.
    /// </summary>
    public bool IsError { get; set; }

    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Optional passthrough of a <see cref="FileResponse"/> payload a handler wants returned verbatim to the caller.
    /// Kept as <see cref="JsonElement"/> rather than <c>object</c> so the JSON stays a value tree.
    /// </summary>
    public JsonElement? PrecomputedResponse { get; set; }
}
