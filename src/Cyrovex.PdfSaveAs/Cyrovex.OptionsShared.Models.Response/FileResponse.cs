using Cyrovex.OptionsShared.Models.Response;

namespace Cyrovex.OptionsShared.Models.Response;

/// <summary>
/// FileResponse
/// </summary>
public class FileResponse
{
    /// <summary>
    /// The factories use 200 for complete, 204 for processing, 203 for a step and 500 for an error.
    /// A copy of a null error gets 0.
    /// </summary>
    public int StatusCode { get; set; }

    /// <summary>
    /// Complete Status
    /// </summary>
    public const string CompleteStatus = "Complete";
    /// <summary>
    /// Status holds either one of these constants or free text: Error stores its message there and
    /// Step its step text. Compare against the constants before treating Status as a message.
    /// </summary>
    public const string ProcessingStatus = "Processing";
    public const string StepStatus = "Step";

    /// <summary>
    /// Status
    /// </summary>
    public string? Status { get; set; }

    public string? Text { get; set; }

    /// <summary>
    /// ProgressTotal
    /// </summary>
    public int ProgressTotal { get; set; }

    /// <summary>
    /// ProgressCurrent
    /// </summary>
    public int ProgressCurrent { get; set; }
    public FileResponse() { }
    /// <summary>
    /// The message goes into Status, not Text, which matches where the factory methods put theirs.
    /// </summary>
    public FileResponse(int statusCode, string message)
    {
        Status = message;
        StatusCode = statusCode;
    }

    /// <summary>
    /// A null error yields null Status and Text and StatusCode 0. Files, SharedFiles and ResultData
    /// are not carried over, only the new folder name.
    /// </summary>
    public FileResponse(FileResponse error, string folderName)
    {
        Status = error?.Status;
        StatusCode = error?.StatusCode ?? 0;
        Text = error?.Text;
        FolderName = folderName;
    }

    /// <summary>
    /// Stores the caller's list reference, so later changes to that list show up in SharedFiles.
    /// </summary>
    public FileResponse(List<FileSafeResult> sharedFiles)
    {
        SharedFiles = sharedFiles;
    }

    public DateTime? Updated { get; set; }

    public List<FileSafeResult>? SharedFiles { get; set; }

    public System.Collections.ObjectModel.Collection<string>? Files { get; set; }
    public FileProcessingErrorCode FileProcessingErrorCode { get; set; }

    /// <summary>
    /// Zero when Files is null, so readers need no null check.
    /// </summary>
    public int FileCount => Files?.Count ?? 0;

    public string? FileName { get; set; }

    public string? FolderName { get; set; }

    /// <summary>
    /// typed result payload
    /// </summary>
    public object? ResultData { get; set; }

    /// <summary>
    /// Kept out of the JSON output. Clients get the error only through Status.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public Exception? Exception { get; set; }
    /// <summary>
    /// response when command is completed
    /// </summary>
    /// <param name="sharedFiles">shared files</param>
    /// <param name="folder">folder with source file</param>
    /// <param name="fileName">source filename</param>
    /// <param name="resultData">typed result payload</param>
    /// <returns></returns>
    public static FileResponse Complete(List<FileSafeResult> sharedFiles, string folder, string fileName, object? resultData = null) => new(sharedFiles)
    {
        FileName = fileName,
        FolderName = folder,
        Status = CompleteStatus,
        StatusCode = 200,
        ResultData = resultData
    };

    /// <summary>
    /// response with exception
    /// </summary>
    /// <param name="folder">folder with source file</param>
    /// <param name="fileName">source filename</param>
    /// <param name="message">exception text</param>
    /// <param name="ex">error(s)</param>
    /// <returns></returns>
    public static FileResponse Error(string folder, string fileName, string message, Exception ex) => new(new List<FileSafeResult>())
    {
        FileName = fileName,
        FolderName = folder,
        Status = message,
        StatusCode = 500,
        Exception = ex
    };

    /// <summary>
    /// response when request is still handling (ehance progres indicator)
    /// </summary>
    /// <param name="folder">folder with source file</param>
    /// <param name="fileName">source filename</param>
    public static FileResponse Process(string folder, string fileName) => new(new List<FileSafeResult>())
    {
        FileName = fileName,
        FolderName = folder,
        Status = ProcessingStatus,
        StatusCode = 204
    };

    /// <summary>
    /// response for an intermediate processing step
    /// </summary>
    /// <param name="folder">folder with source file</param>
    /// <param name="fileName">source filename</param>
    /// <param name="stepMessage">step description</param>
    public static FileResponse Step(string folder, string fileName, string stepMessage) => new(new List<FileSafeResult>())
    {
        FileName = fileName,
        FolderName = folder,
        Status = stepMessage,
        StatusCode = 203
    };
}
