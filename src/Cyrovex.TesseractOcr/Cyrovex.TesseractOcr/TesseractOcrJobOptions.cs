/*
 * Declares the --language and --output-mode options; their initial values remain when a flag or
 * JSON key is absent.
 */
using Cyrovex.Plugin.Shared;
namespace Cyrovex.TesseractOcr;

/// <summary>Options for an OCR job.</summary>
public sealed class TesseractOcrJobOptions
{
    [CliOption("language", Help = "Tesseract language code (default 'eng').")]
    public string Language { get; set; } = "eng";

    [CliOption("output-mode", Help = "Output format: hocr|txt|pdf (default 'hocr').")]
    public string OutputMode { get; set; } = "hocr";
}
