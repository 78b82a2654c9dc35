/*
 * Holds the outcome of one task as it is serialized into the {taskId}.json file: either result
 * file names or an error flag and message, plus optional JSON payloads.
 */
using System.Text.Json;
using Cyrovex.OptionsShared.Models.Response;

namespace Cyrovex.Entities.Tasks;

public class AfterActionParams
{
    public string? FolderName { get; set; }

    public string? OutputFolder { get; set; }

    public string? ResultFileName { get; set; }

    public string? ResultFilePath { get; set; }

    /// <summary>
    /// Only WriteMultipleAsync fills this, together with MultipleDownloads; single-result and error
    /// writes leave it null.
    /// </summary>
    public string[]? FileNamesForZip { get; set; }

    public bool MultipleDownloads { get; set; }

    public FileProcessingErrorCode FileProcessingErrorCode { get; set; }

    public JsonElement? ResultData { get; set; }

    public bool IsError { get; set; }

    public string? ErrorMessage { get; set; }

    public JsonElement? PrecomputedResponse { get; set; }
}
