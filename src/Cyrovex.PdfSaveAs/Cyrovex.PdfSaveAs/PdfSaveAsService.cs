/*
 * Converts each input PDF into a file of the requested format inside outputDir and returns the
 * paths of the files that exist afterwards. Execute derives each output path from the input's base
 * name and the extension ResolveExtension picks, then passes it to ConvertFile. ConvertFile builds
 * the matching Cyrovex options object, attaches one file input and one file output, and calls
 * PdfConverter.Convert. Files are converted one at a time in input order, all with the same format
 * and OCR flag.
 */
using Cyrovex;

namespace Cyrovex.PdfSaveAs;

/// <summary>
/// Thin wrapper around Cyrovex library’s PdfConverter.Convert,
/// specialized for PDF → Word/Excel/HTML/PDF-A conversion.
/// </summary>
public class PdfSaveAsService
{
    /// <summary>
    /// Convert one or more PDFs to the requested output format.
    /// </summary>
    public string[] Execute(
        string[] inputFiles,
        string outputDir,
        string outputFormat,
        bool ocrSublayerOnly)
    {
        // Collects only outputs confirmed on disk, so an empty inputFiles yields an empty array.
        var outputs = new List<string>();

        foreach (var inputFile in inputFiles)
        {
            var fileNameWithoutExt = Path.GetFileNameWithoutExtension(inputFile);
            // The format is the same for every file, so an unsupported one throws
            // NotSupportedException on the first iteration, before any conversion runs.
            var ext = ResolveExtension(outputFormat);
            // Example: "C:\in\report.pdf" with format "PDFA2B" gives outputDir\report.pdf. Two
            // inputs with the same base name from different folders map to the same output path,
            // and that path can then appear twice in the result.
            var outputFile = Path.Combine(outputDir, $"{fileNameWithoutExt}.{ext}");

            // Nothing is caught here, so a conversion error ends Execute and the paths gathered so
            // far are not returned.
            ConvertFile(inputFile, outputFile, outputFormat, ocrSublayerOnly);

            // A conversion that returns without error but writes no file is left out of the result
            // rather than reported.
            if (File.Exists(outputFile))
            {
                outputs.Add(outputFile);
            }
        }

        return outputs.ToArray();
    }

    /// <summary>
    /// Resolves the output file extension from the requested format string.
    /// </summary>
    private static string ResolveExtension(string fmt)
    {
        // Matching is case-insensitive, and every PDF/A variant keeps the .pdf extension.
        return fmt.ToLowerInvariant() switch
        {
            "docx"                                 => "docx",
            "doc"                                  => "doc",
            "xlsx"                                 => "xlsx",
            "html"                                 => "html",
            "pdfa" or "pdfa1b" or "pdfa2b" or "pdfa3b" => "pdf",
            _                                      => throw new NotSupportedException($"Unsupported output format '{fmt}'"),
        };
    }

    /// <summary>
    /// Dispatches to the appropriate Cyrovex PdfToXxx options and converts one file.
    /// </summary>
    private static void ConvertFile(string inputFile, string outputFile, string fmt, bool ocrSublayerOnly)
    {
        switch (fmt.ToLowerInvariant())
        {
            case "docx":
            {
                // The OCR flag matters only for docx: true selects OcrFileOnly and false selects
                // OcrFileWithFormatting.
                var o = new PdfToDocOptions { Mode = ocrSublayerOnly ? DocConversionMode.OcrFileOnly : DocConversionMode.OcrFileWithFormatting };
                o.AddInput(new FileDataSource(inputFile));
                o.AddOutput(new FileDataSource(outputFile));
                PdfConverter.Convert(o);
                break;
            }
            case "doc":
            {
                // Uses default PdfToDocOptions, so the OCR flag has no effect for doc output.
                var o = new PdfToDocOptions();
                o.AddInput(new FileDataSource(inputFile));
                o.AddOutput(new FileDataSource(outputFile));
                PdfConverter.Convert(o);
                break;
            }
            case "xlsx":
            {
                var o = new PdfToXlsOptions { Format = PdfToXlsOptions.ExcelFormat.XLSX };
                o.AddInput(new FileDataSource(inputFile));
                o.AddOutput(new FileDataSource(outputFile));
                PdfConverter.Convert(o);
                break;
            }
            case "html":
            {
                var o = new PdfToHtmlOptions(PdfToHtmlOptions.SaveDataType.HtmlAndSvg);
                o.AddInput(new FileDataSource(inputFile));
                o.AddOutput(new FileDataSource(outputFile));
                PdfConverter.Convert(o);
                break;
            }
            // A bare "pdfa" is treated the same as PDF/A-1b.
            case "pdfa" or "pdfa1b":
            {
                var o = new PdfToPdfAOptions();
                o.PdfAVersion = PdfAStandardVersion.PDF_A_1B;
                o.AddInput(new FileDataSource(inputFile));
                o.AddOutput(new FileDataSource(outputFile));
                PdfConverter.Convert(o);
                break;
            }
            case "pdfa2b":
            {
                var o = new PdfToPdfAOptions();
                o.PdfAVersion = PdfAStandardVersion.PDF_A_2B;
                o.AddInput(new FileDataSource(inputFile));
                o.AddOutput(new FileDataSource(outputFile));
                PdfConverter.Convert(o);
                break;
            }
            case "pdfa3b":
            {
                var o = new PdfToPdfAOptions();
                o.PdfAVersion = PdfAStandardVersion.PDF_A_3B;
                o.AddInput(new FileDataSource(inputFile));
                o.AddOutput(new FileDataSource(outputFile));
                PdfConverter.Convert(o);
                break;
            }
            default:
            {
                var o = new PdfToDocOptions();
                o.AddInput(new FileDataSource(inputFile));
                o.AddOutput(new FileDataSource(outputFile));
                PdfConverter.Convert(o);
                break;
            }
        }
    }
}
