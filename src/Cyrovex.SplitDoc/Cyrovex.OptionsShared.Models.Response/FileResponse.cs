using System.Collections.ObjectModel;
using System.Text.Json.Serialization;

namespace Cyrovex.OptionsShared.Models.Response;

/// <summary>
/// Status codes used by the factories: 200 Complete, 204 Processing, 203 Step, 500 Error.
/// </summary>
public class FileResponse
{
    /// <summary>
    /// Known status values. 
    /// </summary>
    public const string CompleteStatus = $"Complete";
    public const string ProcessingStatus = $"Processing";
    public const string StepStatus = $"Step";

    /// <summary>
    /// Gets or sets the status code of the response
    /// </summary>
    public int StatusCode { get; set; }

    /// <summary>
    /// Gets or sets the status text or error code
    /// </summary>
    public string Status { get; set; } = default!;

    /// <summary>
    /// Gets or sets an error condition message. 
    /// </summary>
    public string? Text { get; set; }

    public int ProgressTotal { get; set; }
    public int ProgressCurrent { get; set; }


    public FileResponse()
    {
    }

    public FileResponse(int statusCode, string message)
    {
        Status = message;
        StatusCode = statusCode;
    }

    /// <summary>
    /// A null error leaves Status and Text null and StatusCode 0, so only FolderName is set. Files
    /// and SharedFiles are not carried over.
    /// </summary>
    public FileResponse(FileResponse error, string folderName)
    {
        Status = error?.Status!;
        StatusCode = error?.StatusCode ?? 0;
        Text = error?.Text!;
        FolderName = folderName;
    }

    public FileResponse(List<FileSafeResult> sharedFiles)
    {
        // The list reference is stored, so later changes to the caller's list show up here.
        SharedFiles = sharedFiles;
    }

    public DateTime? Updated { get; set; }

    /// <summary>
    /// This is null after the parameterless or (int, string) constructors. The static factories
    /// always supply a list, even an empty one.
    /// </summary>
    public List<FileSafeResult> SharedFiles { get; set; } = default!;
    public Collection<string> Files { get; set; } = default!;

    public FileProcessingErrorCode FileProcessingErrorCode { get; set; }
    /// <summary>
    /// Files is null unless assigned, so a fresh response reports 0 instead of throwing.
    /// </summary>
    public int FileCount => Files?.Count ?? 0;

    public string? FileName { get; set; }

    public string? FolderName { get; set; }

    /// <summary>
    /// Optional structured payload attached to a successful response.
    /// </summary>
    public object? ResultData { get; set; }

    /// <summary>
    /// The exception behind an error result, kept for in-process logging only; it is
    /// <c>[JsonIgnore]</c> and never serialized.
    /// </summary>
    [JsonIgnore]
    public Exception? Exception { get; set; }

    /// <summary>
    /// Builds a successful result with <c>Status = "Complete"</c> and <c>StatusCode = 200</c>.
    /// </summary>
    public static FileResponse Complete(List<FileSafeResult> sharedFiles, string folder, string fileName, object? resultData = null)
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

    /// <summary>
    /// Builds an error result. Emits <c>Status</c> = <paramref name="message"/> and
    /// <c>StatusCode</c> = 500; the underlying exception is captured on <see cref="Exception"/>.
    /// </summary>
    public static FileResponse Error(string folder, string fileName, string message, Exception ex)
    {
        // The empty list keeps SharedFiles non-null on error responses, just as on success.
        return new FileResponse(new List<FileSafeResult>())
        {
            FileName = fileName,
            FolderName = folder,
            Status = message,
            StatusCode = 500,
            Exception = ex,
        };
    }

    /// <summary>
    /// Builds an "in progress" result with <c>StatusCode = 204</c>.
    /// </summary>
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

    /// <summary>
    /// Builds a "step status" result with <c>StatusCode = 203</c>.
    /// </summary>
    public static FileResponse Step(string folder, string fileName, string stepMessage)
    {
        // Status holds the step message itself, not StepStatus, so callers can tell steps apart
        // only by StatusCode 203.
        return new FileResponse(new List<FileSafeResult>())
        {
            FileName = fileName,
            FolderName = folder,
            Status = stepMessage,
            StatusCode = 203,
        };
    }

}
