using Cyrovex.OptionsShared.Models.Response;
using System.Text.Json;

namespace Cyrovex.Entities.Tasks;

/// <summary>
/// Represents the result of task.json file, which should be return after the task is completed.
/// </summary>
public class AfterActionParams
{
    /// <summary>
    /// Gets or sets the name of the folder where the task is saved.
    /// </summary>
    public string FolderName { get; set; }

    /// <summary>
    /// Gets or sets the path to the output folder where the result files are located.
    /// </summary>
    public string OutputFolder { get; set; }

    /// <summary>
    /// Gets or sets the name of the result file.
    /// </summary>
    public string ResultFileName { get; set; }

    /// <summary>
    /// Gets or sets the path to the result file.
    /// </summary>
    public string ResultFilePath { get; set; }

    /// <summary>
    /// Gets or sets the names of the files to be zipped for download if multiple files are created inside output folder.
    /// </summary>
    public string[] FileNamesForZip { get; set; }

    /// <summary>
    /// Indicates if the user will have the option to download multiple files.
    /// </summary>
    public bool MultipleDownloads { get; set; }

    /// <summary>
    /// Gets or sets the file processing error code.
    /// </summary>
    public FileProcessingErrorCode FileProcessingErrorCode { get; set; }

    /// <summary>
    /// Gets or sets the additional result data for the task.
    /// </summary>
    public JsonElement? ResultData { get; set; }

    /// <summary>
    /// Indicates if there is an error message for the task.
    /// </summary>
    public bool IsError { get; set; }

    /// <summary>
    /// Gets or sets the error message for the task if any.
    /// </summary>
    public string ErrorMessage { get; set; }

    /// <summary>
    /// Optional pre-computed JSON response, used when the task manages its own response format.
    /// </summary>
    public JsonElement? PrecomputedResponse { get; set; } 
}
