using Cyrovex.OptionsShared.Models.Response;
using System.Text.Json;

namespace Cyrovex.Entities.Tasks
{
    /// <summary>
    /// Parameters populated by the plugin and serialized as the task's JSON file in the output folder.
    /// </summary>
    public class AfterActionParams
    {
        /// <summary>Task folder name.</summary>
        public string? FolderName { get; set; }

        /// <summary>Full path of the folder the plugin wrote results into.</summary>
        public string? OutputFolder { get; set; }

        /// <summary>Primary output file name (used for download link and preview).</summary>
        public string? ResultFileName { get; set; }

        /// <summary>Full path to the primary output file.</summary>
        public string? ResultFilePath { get; set; }

        /// <summary>All output file names packaged for the ZIP download.</summary>
        public string[]? FileNamesForZip { get; set; }

        /// <summary>
        /// Set to true only by AfterActionWriter.WriteMultipleAsync, which also fills
        /// FileNamesForZip with every output file.
        /// </summary>
        public bool MultipleDownloads { get; set; }

        /// <summary>
        /// AfterActionWriter never sets this, so its files carry the enum's default value.
        /// </summary>
        public FileProcessingErrorCode FileProcessingErrorCode { get; set; }

        /// <summary>Optional structured payload returned to the caller.</summary>
        public JsonElement? ResultData { get; set; }

        /// <summary>True when the task failed.</summary>
        public bool IsError { get; set; }

        /// <summary>
        /// Filled only together with IsError = true; the success writers leave it null.
        /// </summary>
        public string? ErrorMessage { get; set; }

        /// <summary>Optional precomputed client response.</summary>
        public JsonElement? PrecomputedResponse { get; set; }
    }
}
