using System.Collections.ObjectModel;
using System.Text.Json.Serialization;

namespace Cyrovex.OptionsShared.Models.Response
{
    /// <summary>
    /// FileResponse Model
    /// </summary>
    public class FileResponse
    {
        /// <summary>
        /// The status message for the FileResponse when it is complete.
        /// </summary>
        public const string CompleteStatus = "Complete";

        // Constants
        /// <summary>
        /// The status message for the FileResponse when it is processing.
        /// </summary>
        public const string ProcessingStatus = "Processing";

        public const string StepStatus = "Step";

        /// <summary>
        /// Default constructor
        /// </summary>
        public FileResponse()
        {
        }

        /// <summary>
        /// Constructor that sets a statusCode and Status Message
        /// </summary>
        /// <param name="statusCode">The Response Status Code</param>
        /// <param name="message">The Response Status Text</param>
        public FileResponse(int statusCode, string message)
        {
            Status = message;
            StatusCode = statusCode;
        }

        /// <summary>
        /// Creates a new FileResponse from an error
        /// </summary>
        /// <param name="error">Error FileResponse</param>
        /// <param name="folderName"></param>
        public FileResponse(FileResponse error, string folderName)
        {
            // A null error gives null Status and Text and StatusCode 0, but FolderName is still
            // set.
            Status = error?.Status;
            StatusCode = error?.StatusCode ?? 0;
            Text = error?.Text;
            FolderName = folderName;
        }

        /// <summary>
        /// Constructor taking an array of Files
        /// </summary>
        /// <param name="sharedFiles">The Result File.</param>
        public FileResponse(List<FileSafeResult> sharedFiles)
        {
            SharedFiles = sharedFiles;
        }

        /// <summary>
        /// Gets or sets the updated date.
        /// </summary>
        /// <value>The updated date.</value>
        public DateTime? Updated { get; set; }

        /// <summary>
        /// The resulting files, often the result of an operation. 
        /// </summary>
        public List<FileSafeResult> SharedFiles { get; set; }

        public Collection<string> Files { get; set; }
        public FileProcessingErrorCode FileProcessingErrorCode { get; set; }

        /// <summary>
        /// Counts Files, not SharedFiles, and is 0 when Files is null.
        /// </summary>
        public int FileCount
        {
            get
            {
                return Files?.Count ?? 0;
            }
        }

        public string FileName { get; set; }

        public string FolderName { get; set; }

        /// <summary>
        /// Gets or sets the status code of the result.
        /// </summary>
        /// <value>The status code.</value>
        public int StatusCode { get; set; }

        /// <summary>
        /// Gets or sets the status of the result.
        /// Use this value to check if a file is ready ("Complete") after initiating a process.
        /// </summary>
        /// <value>The status of the result.</value>
        public string Status { get; set; }

        public string Text { get; set; }

        public int ProgressTotal { get; set; }

        public int ProgressCurrent { get; set; }

        public object ResultData { get; set; }

        /// <summary>
        /// Left out of JSON output; Error also puts its message in Status, so clients still see the
        /// text.
        /// </summary>
        [JsonIgnore]
        public Exception Exception { get; set; }

        /// <summary>
        /// StatusCode 200; ResultData may be null.
        /// </summary>
        public static FileResponse Complete(List<FileSafeResult> sharedFiles, string folder, string fileName, object resultData = null)
        {
            return new FileResponse(sharedFiles)
            {
                FileName = fileName,
                FolderName = folder,
                Status = CompleteStatus,
                StatusCode = 200,
                ResultData = resultData
            };
        }

        /// <summary>
        /// StatusCode 500 with an empty, non-null file list; the message replaces the status text.
        /// </summary>
        public static FileResponse Error(string folder, string fileName, string message, Exception ex)
        {
            return new FileResponse(new List<FileSafeResult>())
            {
                FileName = fileName,
                FolderName = folder,
                Status = message,
                StatusCode = 500,
                Exception = ex
            };
        }

        /// <summary>
        /// StatusCode 204 marks work still running.
        /// </summary>
        public static FileResponse Process(string folder, string fileName)
        {
            return new FileResponse(new List<FileSafeResult>())
            {
                FileName = fileName,
                FolderName = folder,
                Status = ProcessingStatus,
                StatusCode = 204
            };
        }

        /// <summary>
        /// StatusCode 203; Status holds the step text, not StepStatus, so check StatusCode to spot
        /// a step.
        /// </summary>
        public static FileResponse Step(string folder, string fileName, string stepMessage)
        {
            return new FileResponse(new List<FileSafeResult>())
            {
                FileName = fileName,
                FolderName = folder,
                Status = stepMessage,
                StatusCode = 203
            };
        }
    }
}
