namespace Cyrovex.OptionsShared.Models.Response;

/// <summary>
/// Container class for a data source (FileStream)
/// </summary>
public class FileSafeResult
{
    /// <summary>
    /// Path this result is also stored in
    /// </summary>
    protected string _localFilePath;

    /// <summary>
    /// Returns if the result was success or fail
    /// </summary>    
    public bool IsSuccess { get; set; }

    /// <summary>
    /// ID Of the result of a search
    /// </summary>
    public string id { get; set; }

    /// <summary>
    /// ID for the file of a search the FileName
    /// </summary>
    public string FileName { get; set; }

    /// <summary>
    /// ID for the uploaded file
    /// </summary>
    public string UploadFileName { get; set; }

    public string idUpload { get; set; }

    /// <summary>
    /// Returns the lenght of the file of the output
    /// </summary>    
    public long? FileLength
    {
        get
        {
            // The size is read from disk on every access. It is null when no local path was given.
            // FileInfo.Length throws if the file has since been removed.
            if (_localFilePath != null)
            {
                var file = new FileInfo(_localFilePath);
                return file.Length;
            }
            return null;
        }
    }

    /// <summary>
    /// Returns the local path to this result if any
    /// </summary>
    /// <returns></returns>
    public string GetLocalFilePath() { return _localFilePath; }

    public FileSafeResult()
    {
        // Results count as successful by default. The path constructor chains here, so it inherits
        // this.
        IsSuccess = true;
    }

    /// <summary>
    /// Cretes a new safe result object
    /// </summary>
    /// <param name="localFilePath">Path to local file path</param>
    public FileSafeResult(string localFilePath) : this()
    {
        _localFilePath = localFilePath;
    }
}
