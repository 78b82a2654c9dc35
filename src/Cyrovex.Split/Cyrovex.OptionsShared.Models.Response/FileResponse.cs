/*
 * Describes a file-processing response: a numeric status code, a status text, progress counters,
 * the produced files and optional task-specific result data. The static factories stamp fixed
 * codes for each state: 200 for complete, 204 for processing, 203 for an intermediate step and 500
 * for an error. Every factory except Complete starts from an empty SharedFiles list. For Step and
 * Error, the caller's message becomes Status instead of one of the constants.
 */
using System.Collections.ObjectModel;
using System.Text.Json.Serialization;

namespace Cyrovex.OptionsShared.Models.Response;

public class FileResponse
{
    /// <summary>
    /// Complete and Processing are the only constants the factories assign; Step passes its own
    /// message as Status instead of StepStatus.
    /// </summary>
    public const string CompleteStatus = "Complete";
    public const string ProcessingStatus = "Processing";
    public const string StepStatus = "Step";

    public FileResponse()
    {
    }

    public FileResponse(int statusCode, string message)
    {
        Status = message;
        StatusCode = statusCode;
    }

    /// <summary>
    /// Copies Status, StatusCode and Text from a possibly null earlier response but replaces the
    /// folder. A null error gives StatusCode 0 and null texts.
    /// </summary>
    public FileResponse(FileResponse? error, string folderName)
    {
        Status = error?.Status;
        StatusCode = error?.StatusCode ?? 0;
        Text = error?.Text;
        FolderName = folderName;
    }

    public FileResponse(List<FileSafeResult> sharedFiles)
    {
        SharedFiles = sharedFiles;
    }

    public int StatusCode { get; set; }

    public string? Status { get; set; }

    public string? Text { get; set; }

    public int ProgressTotal { get; set; }

    public int ProgressCurrent { get; set; }

    public DateTime? Updated { get; set; }

    public List<FileSafeResult>? SharedFiles { get; set; }

    public Collection<string>? Files { get; set; }

    /// <summary>
    ///     Indicates the status of file processing, specifically identifying any errors that occur during the processing of
    ///     shared files.
    /// </summary>
    public FileProcessingErrorCode FileProcessingErrorCode { get; set; }

    /// <summary>
    ///     Gets the current count of files.
    /// </summary>
    public int FileCount => Files?.Count ?? 0;

    /// <summary>
    ///     Gets or sets the name of the file associated with this response.
    /// </summary>
    public string? FileName { get; set; }

    /// <summary>
    ///     Gets or sets the name of the folder containing the file.
    /// </summary>
    public string? FolderName { get; set; }

    /// <summary>
    ///     Task-specific result data.
    /// </summary>
    public object? ResultData { get; set; }

    /// <summary>
    /// Kept for in-process callers only; JsonIgnore leaves the exception out of serialized
    /// responses, so clients see just Status.
    /// </summary>
    [JsonIgnore] public Exception? Exception { get; set; }

    public static FileResponse Complete(List<FileSafeResult> sharedFiles, string folder, string fileName,
        object? resultData = null)
    {
        return new FileResponse(sharedFiles)
        {
            FileName = fileName,
            FolderName = folder,
            Status = CompleteStatus,
            StatusCode = 200,
            ResultData = resultData
        };
    }

    public static FileResponse Error(string folder, string fileName, string message, Exception ex)
    {
        // Error responses carry an empty, not null, SharedFiles list, and the message is stored in
        // Status rather than in Text.
        return new FileResponse(new List<FileSafeResult>())
        {
            FileName = fileName,
            FolderName = folder,
            Status = message,
            StatusCode = 500,
            Exception = ex
        };
    }

    public static FileResponse Process(string folder, string fileName)
    {
        return new FileResponse(new List<FileSafeResult>())
        {
            FileName = fileName,
            FolderName = folder,
            Status = ProcessingStatus,
            StatusCode = 204
        };
    }

    public static FileResponse Step(string folder, string fileName, string stepMessage)
    {
        return new FileResponse(new List<FileSafeResult>())
        {
            FileName = fileName,
            FolderName = folder,
            Status = stepMessage,
            StatusCode = 203
        };
    }
}
