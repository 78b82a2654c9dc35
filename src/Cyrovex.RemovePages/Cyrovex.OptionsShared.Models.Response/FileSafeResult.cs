namespace Cyrovex.OptionsShared.Models.Response;

/// <summary>
/// Represents a safe file result containing file metadata and the path to the local file.
/// </summary>
public class FileSafeResult
{
    /// <summary>
    /// The local file path.
    /// </summary>
    protected string _localFilePath;

    /// <summary>
    /// Gets or sets a value indicating whether the operation succeeded.
    /// </summary>
    public bool IsSuccess { get; set; }

    /// <summary>
    /// Gets or sets the unique file ID.
    /// </summary>
    public string id { get; set; }

    /// <summary>
    /// Gets or sets the file name.
    /// </summary>
    public string FileName { get; set; }

    /// <summary>
    /// Gets or sets the upload file name.
    /// </summary>
    public string UploadFileName { get; set; }

    /// <summary>
    /// Gets or sets the upload ID.
    /// </summary>
    public string idUpload { get; set; }

    /// <summary>
    /// Gets the length, in bytes, of the local file, or <c>null</c> if no local file path is set.
    /// </summary>
    public long? FileLength => _localFilePath != null ? new FileInfo(_localFilePath).Length : null;

    /// <summary>
    /// Gets the local path to the file.
    /// </summary>
    public string GetLocalFilePath()
    {
        // Returns null when the parameterless constructor was used.
        return _localFilePath;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="FileSafeResult"/> class.
    /// </summary>
    public FileSafeResult()
    {
        // Both constructors start successful, because the path constructor chains here.
        IsSuccess = true;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="FileSafeResult"/> class with a local file path.
    /// </summary>
    /// <param name="localFilePath">The local file path.</param>
    public FileSafeResult(string localFilePath) : this()
    {
        // The path is not checked here. FileLength reads the size from disk on every access, and
        // FileInfo.Length throws if the file no longer exists.
        _localFilePath = localFilePath;
    }
}
