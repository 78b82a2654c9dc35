/*
 * Carries the state of a file-processing job: a status string, a numeric code, result files,
 * progress counters and optional result data. The static factories fix the code per state:
 * Complete 200, Step 203, Process 204, Error 500. Complete and Process put their fixed status
 * strings in Status, while Error and Step put the caller's message there. Exception is left out of
 * JSON output.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text.Json.Serialization;

namespace Cyrovex.OptionsShared.Models.Response;

public class FileResponse
{
    public FileResponse()
    {
    }

    public FileResponse(int statusCode, string message)
    {
        Status = message;
        StatusCode = statusCode;
    }

    /// <summary>
    /// Copies Status, StatusCode and Text from another response and sets the folder; a null source
    /// gives null strings and StatusCode 0, and both file lists stay null.
    /// </summary>
    public FileResponse(FileResponse error, string folderName)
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
    public string Status { get; set; }
    public string Text { get; set; }
    public DateTime? Updated { get; set; }
    public List<FileSafeResult> SharedFiles { get; set; }
    public Collection<string> Files { get; set; }

    public FileProcessingErrorCode FileProcessingErrorCode { get; set; }

    /// <summary>
    /// Counts only Files, not SharedFiles, and reports 0 when Files is null.
    /// </summary>
    public int FileCount => Files?.Count ?? 0;
    public string FileName { get; set; }
    public string FolderName { get; set; }
    public object ResultData { get; set; }

    [JsonIgnore] // We don't want to serialize the exception
    public Exception Exception { get; set; }

    public int ProgressTotal { get; set; }
    public int ProgressCurrent { get; set; }

    public const string CompleteStatus = "Complete";
    public const string ProcessingStatus = "Processing";
    public const string StepStatus = "Step";

    public static FileResponse Complete(List<FileSafeResult> sharedFiles, string folder, string fileName,
        object resultData = null)
    {
        return new FileResponse(sharedFiles)
        {
            FileName = fileName,
            FolderName = folder,

            Status = CompleteStatus,
            StatusCode = 200,

            ResultData = resultData,
        };
    }

    public static FileResponse Error(string folder, string fileName, string message, Exception ex)
    {
        // Error, Process and Step start with an empty SharedFiles list rather than null; only
        // Complete stores the caller's list, which may itself be null.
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
