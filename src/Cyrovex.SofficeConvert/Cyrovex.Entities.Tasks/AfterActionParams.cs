using System.Text.Json;
using Cyrovex.OptionsShared.Models.Response;

namespace Cyrovex.Entities.Tasks;

/// <summary>
/// AfterActionWriter serializes this to &lt;taskId&gt;.json in the output folder. It never sets
/// ResultData, PrecomputedResponse or FileProcessingErrorCode, so those keep their defaults.
/// </summary>
public class AfterActionParams
{
    public string FolderName { get; set; }

    ///<summary>
    /// Full path to the folder
    /// </summary>
    public string OutputFolder { get; set; }

    /// <summary>
    /// Should only be the name
    /// </summary>
    public string ResultFileName { get; set; }

    /// <summary>
    /// Should be the absolute path
    /// </summary>
    public string ResultFilePath { get; set; }

    /// <summary>
    /// Files to add to the zip
    /// </summary>
    public string[] FileNamesForZip { get; set; }

    public bool MultipleDownloads { get; set; }
    public FileProcessingErrorCode FileProcessingErrorCode { get; set; }

    public JsonElement? ResultData { get; set; }

    public bool IsError { get; set; }

    public string ErrorMessage { get; set; }

    public JsonElement? PrecomputedResponse { get; set; }
}
