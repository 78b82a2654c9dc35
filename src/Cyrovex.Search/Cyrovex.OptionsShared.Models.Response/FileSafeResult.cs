/*
 * Describes one file result. IsSuccess starts true in both constructors, and the size comes from
 * the local path on disk.
 */
namespace Cyrovex.OptionsShared.Models.Response;

public class FileSafeResult
{
    public bool IsSuccess { get; set; }

    public string? id { get; set; }

    public string? FileName { get; set; }

    public string? UploadFileName { get; set; }

    public string? idUpload { get; set; }

    /// <summary>
    /// Queries the file system on every read. It returns null without a path, and FileInfo.Length
    /// throws if the path no longer exists.
    /// </summary>
    public long? FileLength
    {
        get
        {
            if (_localFilePath != null)
                return new FileInfo(_localFilePath).Length;
            return null;
        }
    }

    protected string? _localFilePath;

    public string? GetLocalFilePath()
    {
        return _localFilePath;
    }
    
    public FileSafeResult()
    {
        IsSuccess = true;
    }
    
    public FileSafeResult(string? localFilePath):this()
    {
        _localFilePath = localFilePath;
    }
}
