using System.Collections.ObjectModel;
using System.Text.Json.Serialization;
namespace Cyrovex.OptionsShared.Models.Response;
/// <summary>
/// Provides information about files available for download, it's status and detailed error information if processing has failed <para/>
/// This class is plugin-agnostic: callers and plugins exchange it across the work-folder / API boundary.
/// The generic <see cref="SharedFiles"/> list carries every downloadable file's name plus its on-disk path
/// (see <see cref="FileSafeResult.GetLocalFilePath"/>).
/// </summary>
public class FileResponse
{
	/// <summary>
	/// Success and processing set Status to one of these values. Error and Step put their message
	/// text in Status, so StatusCode is the reliable way to tell the states apart.
	/// </summary>
	public const string CompleteStatus = "Complete";
	public const string ProcessingStatus = "Processing";
	public const string StepStatus = "Step";

	/// <summary>HTTP-style status code, e.g. 200 when complete or 500 on error.</summary>
	public int StatusCode { get; set; }

	/// <summary>Short human-readable status, e.g. <see cref="CompleteStatus"/> or an error message.</summary>
	public string? Status { get; set; }

	public string? Text { get; set; }

	public int ProgressTotal { get; set; }

	public int ProgressCurrent { get; set; }

	public FileResponse()
	{
	}

	public FileResponse(int statusCode, string? message)
	{
		Status = message;
		StatusCode = statusCode;
	}

	/// <summary>
	/// Copies only Status, StatusCode and Text from the given response and takes a new FolderName.
	/// A null source gives StatusCode 0, and files and progress are not carried over.
	/// </summary>
	public FileResponse(FileResponse? error, string? folderName)
	{
		Status = error?.Status;
		StatusCode = error?.StatusCode ?? 0;
		Text = error?.Text;
		FolderName = folderName;
	}

	/// <summary>
	/// The list is stored by reference, so later changes to the caller's list show up here.
	/// </summary>
	public FileResponse(List<FileSafeResult> sharedFiles)
	{
		SharedFiles = sharedFiles;
	}

	public DateTime? Updated { get; set; }

	/// <summary>
	/// Files produced by the plugin, accessible via <see cref="FileSafeResult.GetLocalFilePath"/>.
	/// Populated by callers on success; empty on failure.
	/// </summary>
	public List<FileSafeResult>? SharedFiles { get; set; }

	/// <summary>Names of files produced by the plugin (if any).</summary>
	public Collection<string>? Files { get; set; }

	public FileProcessingErrorCode FileProcessingErrorCode { get; set; }

	/// <summary>Helper that reports the number of files available for download (or zero when the list is empty).</summary>
	public int FileCount => Files?.Count ?? 0;

	public string? FileName { get; set; }

	/// <summary>
	/// Optionally the job folder name i.e. {TaskGuid}
	/// This property is used to display the folder when logging, helpful for diagnostics
	/// Can be null
	/// </summary>
	public string? FolderName { get; set; }

	/// <summary>
	/// Plugin-specific result data, opaque to this type.
	/// </summary>
	public object? ResultData { get; set; }

	/// <summary>
	/// Set when processing fails so the caller can inspect the captured <see cref="Exception"/> without rethrow.
	/// This property is never serialized so it stays out of any wire protocol.
	/// </summary>
	[JsonIgnore]
	public Exception? Exception { get; set; }

	/// <summary>
	/// The factories use these codes: 200 complete, 204 processing, 203 step and 500 error.
	/// </summary>
	public static FileResponse Complete(List<FileSafeResult> sharedFiles, string folder, string fileName, object? resultData = null)
		=> new(sharedFiles)
		{
			FileName = fileName,
			FolderName = folder,
			Status = CompleteStatus,
			StatusCode = 200,
			ResultData = resultData,
		};

	/// <summary>
	/// SharedFiles is an empty list rather than null, so callers can iterate it without a null
	/// check. The exception is carried but never serialized.
	/// </summary>
	public static FileResponse Error(string folder, string fileName, string message, Exception ex)
		=> new(new List<FileSafeResult>())
		{
			FileName = fileName,
			FolderName = folder,
			Status = message,
			StatusCode = 500,
			Exception = ex,
		};

	/// <summary>
	/// 204 with ProcessingStatus marks work in progress. Step uses 203 with a free-text status
	/// instead.
	/// </summary>
	public static FileResponse Process(string folder, string fileName)
		=> new(new List<FileSafeResult>())
		{
			FileName = fileName,
			FolderName = folder,
			Status = ProcessingStatus,
			StatusCode = 204,
		};

	/// <summary>Used to status progress for the Processing status enabling clients to track progress in detail</summary>
	public static FileResponse Step(string folder, string fileName, string stepMessage)
		=> new(new List<FileSafeResult>())
		{
			FileName = fileName,
			FolderName = folder,
			Status = stepMessage,
			StatusCode = 203,
		};
}
