/*
 * Describes one result file; both constructors start IsSuccess as true, and only the path
 * constructor sets the local path.
 */
using System.IO;

namespace Cyrovex.OptionsShared.Models.Response;

public class FileSafeResult
{
    protected string _localFilePath;

    public FileSafeResult()
    {
        IsSuccess = true;
    }

    public FileSafeResult(string localFilePath) : this()
    {
        _localFilePath = localFilePath;
    }

    public bool IsSuccess { get; set; }
    public string id { get; set; }
    public string FileName { get; set; }
    public string UploadFileName { get; set; }
    public string idUpload { get; set; }

    /// <summary>
    /// Reads the size from disk on every access; null when no local path was given.
    /// </summary>
    public long? FileLength => _localFilePath != null ? new FileInfo(_localFilePath).Length : null;

    public string GetLocalFilePath()
    {
        return _localFilePath;
    }
}
