/*
 * Describes one stored file result: IsSuccess defaults to true, and an optional local file path
 * can be set only through the constructor or by a derived class.
 */
using System.IO;
using System.Text.Json.Serialization;
using Cyrovex.OptionsShared.Models.Response;


namespace Cyrovex.OptionsShared.Models.Response
{
    public class FileSafeResult
    {
        public bool IsSuccess { get; set; }

        public string id { get; set; }

        public string FileName { get; set; }
        
        public string UploadFileName { get; set; }
        
        public string idUpload { get; set; }
        
        protected string _localFilePath;
        /// <summary>
        /// Each read asks the file system for the current size; with no path it is null, and a
        /// missing file makes FileInfo.Length throw.
        /// </summary>
        public long? FileLength
        {
            get 
            {
                if (_localFilePath != null)
                {
                    FileInfo fi = new FileInfo(_localFilePath);
                    return fi.Length;
                }
                else
                    return null;
            }
        }

        public string GetLocalFilePath()
        {
            return  _localFilePath;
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
