using System.Collections.ObjectModel;
using System.Text.Json.Serialization;

namespace Cyrovex.OptionsShared.Models.Response;

/// <summary>
/// Enum to represent specific error codes for file processing.
/// </summary>
public enum FileProcessingErrorCode
{
    /// <summary>
    /// OK is the enum default, so an unassigned code means no error.
    /// </summary>
    OK = 0,          // No error
    NoSearchResults = 10001
}

/// <summary>
/// Represents a response model for file processing operations, including status, file count, and results.
/// </summary>
public class FileResponse
{
    /// <summary>
    /// Status indicating that the task has been completed.
    /// </summary>
    public const string CompleteStatus = "Complete";

    /// <summary>
    /// Status indicating that the task is currently being processed.
    /// </summary>
    public const string ProcessingStatus = "Processing";

    /// <summary>
    /// Step() puts the caller's message in Status and marks the step with StatusCode 203.
    /// </summary>
    public const string StepStatus = "Step";
    /// <summary>
    /// Gets or sets the HTTP status code for the request.  (20X = success , 40X = object/file not found)
    /// <para>20X for success results such as 200=error free, 201=ok-no result 202: processing...</para>
    /// <para>40X for error or not found errors</para>
    /// </summary>
    public int StatusCode { get; set; }

    /// <summary>
    /// Status description of the operation
    /// </summary>
    public string Status { get; set; }

    /// <summary>
    /// Text to show on the client UI while processing or awaiting conversion...
    /// </summary>
    public string Text { get; set; }



    /// <summary>
    /// Gets or sets the total number of steps for progress tracking.
    /// </summary>
    public int ProgressTotal { get; set; }

    /// <summary>
    /// Gets or sets the current step value for progress tracking.
    /// </summary>
    public int ProgressCurrent { get; set; }

    /// <summary>
    /// Initializes a new instance of the <see cref="FileResponse"/> class.
    /// </summary>
    public FileResponse()
    {

    }

    /// <summary>
    /// Initializes a new instance of the <see cref="FileResponse"/> class.
    /// </summary>
    /// <param name="statusCode">The HTTP status message for the response.</param>
    /// <param name="message">The string error message for the response.</param>
    public FileResponse(int statusCode, string message)
    {
        // The message goes into Status, not Text. SharedFiles and Files stay null.
        Status = message;
        StatusCode = statusCode;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="FileResponse"/> class.
    /// </summary>
    /// <param name="error">The FileResponse containing the error message and code.</param>
    /// <param name="folderName">The folder name</param>
    public FileResponse(FileResponse? error, string folderName)
    {
        // A null error gives a null Status and Text and a StatusCode of 0.
        Status = error?.Status;
        StatusCode = error?.StatusCode ?? 0;
        Text = error?.Text;

        FolderName = folderName;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="FileResponse"/> using the files
    /// </summary>
    /// <param name="sharedFiles">The shared files included in the response.</param>
    public FileResponse(List<FileSafeResult> sharedFiles)
    {
        // Files is not set here, so FileCount is 0 until a caller fills it.
        SharedFiles = sharedFiles;
    }

    /// <summary>
    /// Gets or sets the updated timestamp
    /// </summary> 
    public DateTime? Updated { get; set; } // Making Updated nullable

    /// <summary>
    /// Files which are being shared as a result of this operation
    /// </summary>
    public List<FileSafeResult>? SharedFiles { get; set; }

    /// <summary>
    /// Files which are being shared as a result of this operation
    /// </summary>
    public Collection<string> Files { get; set; }

    /// <summary>
    /// API Error code
    /// </summary>
    public FileProcessingErrorCode FileProcessingErrorCode { get; set; }

    /// <summary>
    /// Gets the total number of processed files.
    /// </summary> 
    public int FileCount => Files?.Count ?? 0;

    /// <summary>
    /// Gets or sets the file name for the response.
    /// </summary>
    public string FileName { get; set; }
    /// <summary>
    /// Gets or sets the folder name to save the results
    /// </summary>
    public string FolderName { get; set; }

    /// <summary>
    /// Gets or sets the result data object
    /// </summary> 
    public object ResultData { get; set; }

    /// <summary>
    /// Keeps the error in the response for debugging and logging purposes.
    /// </summary>
    [JsonIgnore]
    public Exception Exception { get; set; }

    /// <summary>
    /// Creates a response indicating successful completion of the task.
    /// </summary>
    /// <param name="sharedFiles">List of shared files.</param>
    /// <param name="folder">Folder where files are stored.</param>
    /// <param name="fileName">Associated file name if any</param>
    /// <param name="resultData">Result of the operation</param>
    /// <returns>FileResponse indicating success.</returns>
    public static FileResponse Complete(List<FileSafeResult> sharedFiles, string folder, string fileName, object resultData = null)
    {
        // Status codes used by the factories: 200 complete, 203 step, 204 processing, 500 error.
        var response = new FileResponse(sharedFiles) { FileName = fileName, FolderName = folder, Status = FileResponse.CompleteStatus, StatusCode = 200, ResultData = resultData };

        return response;
    }

    /// <summary>
    /// Creates a response indicating an error occurred during task processing.
    /// </summary>
    /// <param name="folder">Folder where operation occurred.</param>
    /// <param name="fileName">The file name</param>
    /// <param name="message">Error message.</param>
    /// <param name="ex">Exception details.</param>
    /// <returns>FileResponse indicating an error.</returns>
    public static FileResponse Error(string folder, string fileName, string message, Exception ex)
    {
        // SharedFiles is an empty list rather than null, so readers can iterate it without a
        // check. The exception is kept for logging but left out of JSON.
        var response = new FileResponse(new List<FileSafeResult>()) { FileName = fileName, FolderName = folder, Status = message, StatusCode = 500, Exception = ex };
        return response;
    }

    /// <summary>
    /// Creates a response indicating that the task is still being processed (status code 204).
    /// </summary> 
    public static FileResponse Process(string folder, string fileName)
    {
        // Processing responses carry no files and no ResultData.
        var response = new FileResponse(new List<FileSafeResult>()) { FileName = fileName, FolderName = folder, Status = ProcessingStatus, StatusCode = 204 };

        return response;
    }

    /// <summary>
    ///  Process a step in the workflow and return an error code for the client UI to indicate the next step in the workflow
    /// </summary> 
    public static FileResponse Step(string folder, string fileName, string stepMessage)
    {
        // Status holds the step message itself, not StepStatus, so clients must tell a step apart
        // by the 203 code.
        var response = new FileResponse(new List<FileSafeResult>()) { FileName = fileName, FolderName = folder, Status = stepMessage, StatusCode = 203 };
        return response;
    }
}
