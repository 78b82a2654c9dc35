using System.Text.Json.Serialization;

namespace Cyrovex.OptionsShared.Models.Response
{
    /// <summary>
    /// IsSuccess starts true for both constructors and must be cleared explicitly to report a
    /// failure.
    /// </summary>
    public class FileSafeResult
    {
        protected string _localFilePath = default!;

        public bool IsSuccess { get; set; }
        public string id { get; set; } = default!;
        public string FileName { get; set; }= default!;

        /// <summary>
        /// The name only of the file that was uploaded. 
        /// </summary>
        public string UploadFileName { get; set; } = default!;

        /// <summary>
        /// The file id that this file was generated from. 
        /// </summary>
        public string idUpload { get; set; } = default!;

        /// <summary>
        /// The file length of the file on disk
        /// </summary>
        public long? FileLength
        {
            // Each read goes to disk. It is null only when no path was given, and it throws if the
            // file at that path is gone.
            get
            {
                if (_localFilePath == null) return null;
                
                FileInfo fi = new FileInfo(_localFilePath);

                return fi.Length;
            }
        }
        public string GetLocalFilePath()
        {
            return _localFilePath;
        }

        public FileSafeResult()
        {
            IsSuccess = true;
        }

        public FileSafeResult(string localFilePath) : this()
        {
            _localFilePath = localFilePath;
        }
    }

}
