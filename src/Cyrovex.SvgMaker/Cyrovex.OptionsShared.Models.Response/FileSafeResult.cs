/*
 * Describes one result file: a path given to the constructor is kept in a protected field, and
 * both FileLength and GetLocalFilePath read it, while the parameterless constructor used for JSON
 * leaves it null.
 */
using System.IO;

namespace Cyrovex.OptionsShared.Models.Response
{
    /// <summary>
    /// Результат по файлу.
    /// </summary>
    public class FileSafeResult
    {
        protected string _localFilePath;

        public bool IsSuccess { get; set; }
        public string id { get; set; }
        public string FileName { get; set; }
        public string UploadFileName { get; set; }
        public string idUpload { get; set; }
        public long? FileLength
        {
            get
            {
                // The size is read from disk on every access; a result without a local path
                // reports null.
                if (_localFilePath != null)
                {
                    var fi = new FileInfo(_localFilePath);
                    return fi.Length;
                }
                return null;
            }
        }
        public string GetLocalFilePath()
        {
            return this._localFilePath;
        }

        // Для JSON десериализации
        public FileSafeResult()
        {
            // Every result starts as successful; the path constructor chains here to get the same
            // default.
            IsSuccess = true;
        }
        /// <summary>
        /// Локально сохранён файл результата
        /// </summary>
        /// <param name="localFilePath"></param>
        public FileSafeResult(string localFilePath) : this()
        {
            _localFilePath = localFilePath;
        }
    }
}
