namespace Cyrovex.OptionsShared.Models.Response;

/// <summary>
///     Represents the result of a safe file operation, encapsulating details about the operation's success or failure.
/// </summary>
public class FileSafeResult
{
    /// <summary>
    ///     Represents the path to a local file.
    /// </summary>
    protected string? _localFilePath;

    /// <summary>
    ///     Gets or sets a value indicating whether the operation was successful.
    /// </summary>
    public bool IsSuccess { get; set; }

    /// <summary>
    ///     Gets or sets the unique identifier for an object.
    /// </summary>
    public string? id { get; set; }

    /// <summary>
    ///     Gets or sets the name of the file associated with the operation.
    /// </summary>
    public string? FileName { get; set; }

    /// <summary>
    ///     Gets or sets the name of the uploaded file.
    /// </summary>
    public string? UploadFileName { get; set; }

    /// <summary>
    ///     Gets or sets the unique identifier of the upload.
    /// </summary>
    public string? idUpload { get; set; }
    
    /// <summary>
    ///     Gets the file length in bytes.
    ///     Returns null if the local file path is not set.
    /// </summary>
    public long? FileLength
    {
        // This hits the file system on every read. FileInfo.Length throws if the path is set but
        // the file no longer exists.
        get
        {
            if (_localFilePath != null) return new FileInfo(_localFilePath).Length;
            return null;
        }
    }

    /// <summary>
    ///     Gets the local file path.
    /// </summary>
    public string? GetLocalFilePath() => _localFilePath;

    /// <summary>
    /// New results default to success, so a failure must set IsSuccess to false explicitly.
    /// </summary>
    public FileSafeResult()
    {
        IsSuccess = true;
    }

    /// <summary>
    ///     Initializes a new instance of the <see cref="FileSafeResult" /> class.
    /// </summary>
    /// <param name="localFilePath">The path to the successfully processed file.</param>
    public FileSafeResult(string localFilePath) : this()
    {
        // Outside subclasses the path is set only here, so FileLength stays null for instances
        // made with the parameterless constructor.
        _localFilePath = localFilePath;
    }
}
