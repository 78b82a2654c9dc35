/*
 * Describes one result file by ids and names plus an optional local path; both constructors set
 * IsSuccess to true.
 */
namespace Cyrovex.OptionsShared.Models.Response;

public class FileSafeResult
{
    public bool IsSuccess { get; set; }
    protected string? _localFilePath;
    public string? id { get; set; }
    public string? FileName { get; set; }
    public string? UploadFileName { get; set; }
    public string? idUpload { get; set; }

    /// <summary>
    /// Reads the size from disk on each access and returns null when no local path was given; a
    /// missing file makes FileInfo.Length throw.
    /// </summary>
    public long? FileLength
    {
        get
        {
            if (_localFilePath != null)
            {
                var fileInfo = new FileInfo(_localFilePath);
                return fileInfo.Length;

            }
            return null;
        }
    }
    public string? GetLocalFilePath() => _localFilePath;
    public FileSafeResult()
    {
        IsSuccess = true;
    }
    public FileSafeResult(string localFilePath) : this()
    {
        _localFilePath = localFilePath;
    }
}
