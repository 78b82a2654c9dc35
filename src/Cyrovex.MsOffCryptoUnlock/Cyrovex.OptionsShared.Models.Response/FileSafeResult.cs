/*
 * Describes one result file. The local path is fixed at construction and only read back, and the
 * file size is read from disk on every access.
 */
namespace Cyrovex.OptionsShared.Models.Response
{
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

        /// <summary>
        /// Returns null when no path was given. For a path with no file behind it, FileInfo.Length
        /// throws FileNotFoundException.
        /// </summary>
        public long? FileLength
        {
            get
            {
                if (_localFilePath == null)
                {
                    return null;
                }

                var fi = new FileInfo(_localFilePath);

                return fi.Length;
            }
        }

        public string GetLocalFilePath()
        {
            return _localFilePath;
        }

        public bool IsSuccess { get; set; }

        public string id { get; set; }
        public string FileName { get; set; }

        public string UploadFileName { get; set; }

        public string idUpload { get; set; }
    }
}
