/*
 * Response object that carries a status text, a numeric status code, progress counters, file lists
 * and an optional result payload for a file-processing task. Four static factories build the
 * common states, each with a fixed code. Complete gives 200 with the supplied shared files. Error
 * gives 500 and keeps the exception. Process gives 204 and Step gives 203 with a caller-chosen
 * status message. Error, Process and Step each start with an empty shared-file list.
 */
using System.Collections.ObjectModel;
using System.Text.Json.Serialization;

namespace Cyrovex.OptionsShared.Models.Response;

/// <summary>
/// User-Service request result
/// </summary>
public class FileResponse
{
    public const string CompleteStatus = "Complete";
    public const string ProcessingStatus = "Processing";
    public const string StepStatus = "Step";

    public int StatusCode { get; set; }
    public string? Status { get; set; }
    public string? Text { get; set; }
    public int ProgressTotal { get; set; }
    public int ProgressCurrent {get;set;}

    public FileResponse() { }

    public FileResponse(int statusCode, string? message)
    {
        Status = message;
        StatusCode = statusCode;
    }

    /// <summary>
    /// Copies status, code and text from another response, or null, 0 and null when it is null, and
    /// tags the result with the given folder. Files and payload are not carried over.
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

    /// <summary>
    /// After action handling complete date time
    /// </summary>
    public DateTime? Updated { get; set; }

    public List<FileSafeResult>? SharedFiles { get; set; }

    public Collection<string>? Files { get; set; }

    public FileProcessingErrorCode FileProcessingErrorCode { get; set; } = FileProcessingErrorCode.OK;

    /// <summary>
    /// Derived from Files, so it is 0 both when Files is null and when it is empty.
    /// </summary>
    public int FileCount
    {
        get
        {
            return Files?.Count ?? 0;
        }
    }

    public string? FileName { set; get; }
    public string? FolderName { get; set; }

    public object? ResultData { get; set; }
    /// <summary>
    /// System.Text.Json ignores this property, so the exception never appears in serialized output.
    /// </summary>
    [JsonIgnore]
    public Exception? Exception { get; set; }

    public static FileResponse Complete(List<FileSafeResult> sharedFiles, string folder, string fileName, object? resultData = null)
    {
        var result = new FileResponse(sharedFiles)
        {
            FileName = fileName,
            FolderName = folder,
            Status = "Complete",
            StatusCode = 200,
            ResultData = resultData
        };

        return result;
    }


    public static FileResponse Error(string folder, string fileName, string message, Exception ex)
    {
        var result = new FileResponse(new List<FileSafeResult>())
        {
            FileName = fileName,
            FolderName = folder,
            Status = message,
            StatusCode = 500,
            Exception = ex
        };

        return result;
    }

    public static FileResponse Process(string folder, string fileName)
    {
        var result = new FileResponse(new List<FileSafeResult>())
        {
            FileName = fileName,
            FolderName = folder,
            Status = "Processing",
            StatusCode = 204
        };

        return result;
    }


    public static FileResponse Step(string folder, string fileName, string stepMessage)
    {
        var result = new FileResponse(new List<FileSafeResult>())
        {
            FileName = fileName,
            FolderName = folder,
            Status =stepMessage,
            StatusCode = 203
        };

        return result;
    }
}
