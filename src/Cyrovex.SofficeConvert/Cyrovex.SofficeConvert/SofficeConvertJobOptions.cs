using Cyrovex.Plugin.Shared;

namespace Cyrovex.SofficeConvert
{
    /// <summary>
    /// Options for converting documents to another format using LibreOffice (soffice).
    /// OutputFormat: file extension, e.g. pdf, docx, txt, csv, html.
    /// InputFilter: optional LibreOffice filter name used to interpret ambiguous inputs
    /// (e.g. "HTML (StarWriter)", "MS Word 2007 XML"). Auto-detected if omitted.
    /// </summary>
    public sealed class SofficeConvertJobOptions
    {
        /// <summary>
        /// Null leaves the input filter unset.
        /// </summary>
        [CliOption("input-filter", Help = "LibreOffice input filter override; null = auto.")]
        public string InputFilter { get; set; }

        /// <summary>
        /// Initialized to pdf, so a new instance targets PDF unless this is changed.
        /// </summary>
        [CliOption("output-format", Help = "Target format (default 'pdf').")]
        public string OutputFormat { get; set; } = "pdf";
    }
}
