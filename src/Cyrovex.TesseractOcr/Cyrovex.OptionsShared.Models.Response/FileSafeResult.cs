using System.Text.Json.Serialization;

namespace Cyrovex.OptionsShared.Models.Response;

/// <summary>
/// Represents a downloadable file produced by a plugin job, reachable via <see cref="GetLocalFilePath"/>.
/// </summary>
public class FileSafeResult
{
	/// <summary>
	/// On-disk path of this result file, when one is known.
	/// </summary>
	protected string? _localFilePath;

	/// <summary>
	/// Both constructors leave this true, and nothing in this class sets it false.
	/// </summary>
	public bool IsSuccess { get; set; }

	/// <summary>
	/// Unique Task identity (GUID)
	/// </summary>
	public string? id { get; set; }

	/// <summary>
	/// File name without a path
	/// </summary>
	public string? FileName { get; set; }

	/// <summary>
	/// Original file name as uploaded, if FileName has been sanitised/renamed
	/// </summary>
	public string? UploadFileName { get; set; }

	/// <summary>
	/// Useful as the identity is not available at all stages of the file processing. Scenario, user has uploaded a file and has not yet submitted an Ask
	/// </summary>
	public string? idUpload { get; set; }

	/// <summary>
	/// Result file length when the result has a materialized file path.
	/// </summary>
	[JsonIgnore]
	public long? FileLength
	{
		get
		{
			if (_localFilePath != null)
			{
				// Each read hits the disk. FileInfo.Length throws if the file no longer exists,
				// which is why JsonIgnore keeps serialization from reading it.
				return new FileInfo(_localFilePath).Length;
			}

			return null;
		}
	}

	/// <summary>
	/// Returns the on-disk path for this result, or null when none was set.
	/// </summary>
	public string? GetLocalFilePath() => _localFilePath;

	/// <summary>
	/// Default constructor.
	/// </summary>
	public FileSafeResult()
	{
		IsSuccess = true;
	}

	/// <summary>
	/// Construct a result with an explicit local path pointing at the file on disk.
	/// </summary>
	public FileSafeResult(string localFilePath) : this()
	{
		// Only this constructor sets the path. With the parameterless one, the path and FileLength
		// stay null.
		_localFilePath = localFilePath;

	}
}
