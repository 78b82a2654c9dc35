using System.Collections.ObjectModel;

namespace Cyrovex.OptionsShared.Models.Response;

/// <summary>
/// Represents the result of a file-processing operation, including status, output files,
/// progress information and any related exception.
/// </summary>
public class FileResponse
{
    /// <summary>
    /// Processing completed successfully.
    /// </summary>
    public const string CompleteStatus = "Complete";

    /// <summary>
    /// Processing is still in progress.
    /// </summary>
    public const string ProcessingStatus = "Processing";

    /// <summary>
    /// An intermediate step of a longer-running operation.
    /// </summary>
    public const string StepStatus = "Step";

    /// <summary>
    /// Initializes a new instance of the <see cref="FileResponse"/> class.
    /// </summary>
    public FileResponse()
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="FileResponse"/> class with an HTTP status code and status message.
    /// </summary>
    /// <param name="statusCode">The HTTP status code.</param>
    /// <param name="message">The status message.</param>
    public FileResponse(int statusCode, string message)
    {
        // The message is stored as given, so Status holds free text here rather than one of the
        // status constants.
        Status = message;
        StatusCode = statusCode;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="FileResponse"/> class from an error response,
    /// scoped to a specific folder.
    /// </summary>
    /// <param name="error">The error response to copy status information from.</param>
    /// <param name="folderName">The folder the error applies to.</param>
    public FileResponse(FileResponse error, string folderName)
    {
        // A null error leaves Status and Text null and StatusCode 0, but FolderName is still set.
        Status = error?.Status;
        StatusCode = error?.StatusCode ?? 0;
        Text = error?.Text;
        FolderName = folderName;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="FileResponse"/> class with a collection of shared result files.
    /// </summary>
    /// <param name="sharedFiles">The resulting files.</param>
    public FileResponse(List<FileSafeResult> sharedFiles)
    {
        // The list is stored by reference, so later changes the caller makes to it show up in
        // SharedFiles.
        SharedFiles = sharedFiles;
    }

    /// <summary>
    /// Gets or sets the HTTP status code of the response.
    /// </summary>
    public int StatusCode { get; set; }

    /// <summary>
    /// Gets or sets the status of the response (see <see cref="CompleteStatus"/>,
    /// <see cref="ProcessingStatus"/> and <see cref="StepStatus"/>).
    /// </summary>
    public string Status { get; set; }

    /// <summary>
    /// Gets or sets a textual result or message associated with the response.
    /// </summary>
    public string Text { get; set; }

    /// <summary>
    /// Gets or sets the time the response was last updated.
    /// </summary>
    public DateTime? Updated { get; set; }

    /// <summary>
    /// Gets or sets the list of result files.
    /// </summary>
    public List<FileSafeResult> SharedFiles { get; set; }

    /// <summary>
    /// Gets or sets the file paths for processed files.
    /// </summary>
    public Collection<string> Files { get; set; }

    /// <summary>
    /// Gets the number of files processed.
    /// </summary>
    public int FileCount => Files?.Count ?? 0;

    /// <summary>
    /// Gets or sets the file name.
    /// </summary>
    public string FileName { get; set; }

    /// <summary>
    /// Gets or sets the folder name.
    /// </summary>
    public string FolderName { get; set; }

    /// <summary>
    /// Gets or sets the error code.
    /// </summary>
    public FileProcessingErrorCode FileProcessingErrorCode { get; set; }

    /// <summary>
    /// Gets or sets additional operation-specific data.
    /// </summary>
    public object ResultData { get; set; }

    /// <summary>
    /// Gets or sets the exception that caused the failure, if any.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public Exception Exception { get; set; }

    /// <summary>
    /// Gets or sets the total progress value.
    /// </summary>
    public int ProgressTotal { get; set; }

    /// <summary>
    /// Gets or sets the current progress value.
    /// </summary>
    public int ProgressCurrent { get; set; }

    /// <summary>
    /// Creates a completed response with the given result files.
    /// </summary>
    /// <param name="sharedFiles">The resulting files.</param>
    /// <param name="folder">The folder the operation ran in.</param>
    /// <param name="fileName">The processed file's name.</param>
    /// <param name="resultData">Optional operation-specific result data.</param>
    /// <returns>A completed <see cref="FileResponse"/>.</returns>
    public static FileResponse Complete(List<FileSafeResult> sharedFiles, string folder, string fileName, object resultData = null)
    {
        // This is the only factory that sets ResultData; it always pairs CompleteStatus with code
        // 200.
        return new FileResponse(sharedFiles)
        {
            FileName = fileName,
            FolderName = folder,
            Status = FileResponse.CompleteStatus,
            StatusCode = 200,
            ResultData = resultData
        };
    }

    /// <summary>
    /// Creates an error response.
    /// </summary>
    /// <param name="folder">The folder the operation ran in.</param>
    /// <param name="fileName">The processed file's name.</param>
    /// <param name="message">The error message.</param>
    /// <param name="ex">The underlying exception.</param>
    /// <returns>An error <see cref="FileResponse"/>.</returns>
    public static FileResponse Error(string folder, string fileName, string message, Exception ex)
    {
        // The message goes into Status, not Text, and Exception is never serialized, so the
        // message is all that travels in JSON. SharedFiles is an empty list rather than null, so
        // callers can enumerate it without a check.
        return new FileResponse(new List<FileSafeResult>())
        {
            FileName = fileName,
            FolderName = folder,
            Status = message,
            StatusCode = 500,
            Exception = ex
        };
    }

    /// <summary>
    /// Creates a response indicating the file is still being processed.
    /// </summary>
    /// <param name="folder">The folder the operation ran in.</param>
    /// <param name="fileName">The processed file's name.</param>
    /// <returns>A <see cref="FileResponse"/> flagged as processing.</returns>
    public static FileResponse Process(string folder, string fileName)
    {
        // A processing response always pairs ProcessingStatus with code 204 and carries no files.
        return new FileResponse(new List<FileSafeResult>())
        {
            FileName = fileName,
            FolderName = folder,
            Status = FileResponse.ProcessingStatus,
            StatusCode = 204
        };
    }

    /// <summary>
    /// Creates a response for an intermediate step of a longer-running operation.
    /// </summary>
    /// <param name="folder">The folder the operation ran in.</param>
    /// <param name="fileName">The processed file's name.</param>
    /// <param name="stepMessage">The step description.</param>
    /// <returns>A <see cref="FileResponse"/> flagged as a step.</returns>
    public static FileResponse Step(string folder, string fileName, string stepMessage)
    {
        // Status carries the step text itself rather than StepStatus, so code 203 is what marks
        // the response as a step.
        return new FileResponse(new List<FileSafeResult>())
        {
            FileName = fileName,
            FolderName = folder,
            Status = stepMessage,
            StatusCode = 203
        };
    }
}
