namespace Cyrovex.OptionsShared.Models.Response;

/// <summary>
/// Safe container for uploaded document
/// </summary>
public class FileSafeResult
{
    protected string? _localFilePath;

    /// <summary>
    /// Check that uploading isn't error
    /// </summary>
    public bool IsSuccess { get; set; }

    /// <summary>
    /// File Identificator from cloud, which later will be used for downloading
    /// </summary>
    public string id { get; set; }

    /// <summary>
    /// Document filename how it will be shown to user in download area
    /// </summary>
    public string? FileName { get; set; }

    /// <summary>
    /// The name of the original source file.
    /// </summary>
    public string? UploadFileName { get; set; }

    public string? idUpload { get; set; }

    /// <summary>
    /// Read from disk on every get, so it reflects the file's current size. It is null without a
    /// local path, and FileInfo throws if the file no longer exists.
    /// </summary>
    public long? FileLength
    {
        get
        {
            return _localFilePath != null
                ? new FileInfo(_localFilePath).Length
                : null;
        }
    }

    public string? GetLocalFilePath()
    {
        return _localFilePath;
    }

    public FileSafeResult()
    {
        // Every result starts as a success. A failed upload must clear IsSuccess itself.
        IsSuccess = true;
    }

    public FileSafeResult(string localFilePath) : this()
    {
        _localFilePath = localFilePath;
    }
}
