/*
 * Options for a PDF save-as task, bound from CLI flags or base64 JSON. OutputType replaces
 * OutputFormat only while OutputFormat is still "docx", as the handler checks.
 */
using Cyrovex.Plugin.Shared;

namespace Cyrovex.PdfSaveAs
{
    public sealed class PdfSaveAsJobOptions
    {
        [CliOption("output-type", Help = "Alternate format key; overrides output-format when it is the default.")]
        public string? OutputType { get; set; }

        [CliOption("extract-ocr-sublayer-only", Help = "Export only the OCR text sublayer.")]
        public bool ExtractOcrSublayerOnly { get; set; }

        [CliOption("output-format", Help = "Target format (default 'docx').")]
        public string OutputFormat { get; set; } = "docx";
    }
}
