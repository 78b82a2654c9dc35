/*
 * Describes one shared file result. It defaults to success and has an optional local path from
 * which its length is read on demand.
 */
namespace Cyrovex.OptionsShared.Models.Response
{
    /// <summary>
    /// The file safe result.
    /// </summary>
    public class FileSafeResult
    {
        protected string _localFilePath;
        public bool IsSuccess { get; set; }

        public string? id { get; set; }

        public string? FileName { get; set; }

        public string? UploadFileName { get; set; }

        public string? idUpload { get; set; }

        /// <summary>
        /// The size is read from disk on each access. With no path the value is null; with a path
        /// to a missing file, FileInfo.Length throws.
        /// </summary>
        public long? FileLength
        {
            get
            {
                if (_localFilePath != null)
                {
                    return new FileInfo(_localFilePath).Length;
                }

                return null;
            }
        }

        /// <summary>
        /// Gets a sharable local file path
        /// </summary>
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
}
