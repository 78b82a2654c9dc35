// Stand-in for the Cyrovex document SDK's rendering and conversions, handed on to programs
// that Debian serves: poppler-utils (pdftoppm, pdftohtml), LibreOffice (soffice) and Ghostscript (gs).
using System.Diagnostics;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using W = DocumentFormat.OpenXml.Wordprocessing;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;

namespace Cyrovex;

public static class PdfConverter
{
    private const int DefaultResolution = 150;

    /// <summary>Each page (or each page of PageList) as an image in the output folder.</summary>
    public static ResultContainer Convert(PdfToImageOptions options)
    {
        var outputDir = options.OutputPath;
        var written = new List<string>();
        foreach (var input in options.Inputs)
        {
            int pageCount;
            using (var document = PdfDocument.Open(input.Path)) pageCount = document.NumberOfPages;
            var pages = options.PageList?.Where(p => p >= 1 && p <= pageCount).Distinct().Order() ?? Enumerable.Range(1, pageCount);
            var resolution = options.OutputResolution > 0 ? options.OutputResolution : DefaultResolution;
            foreach (var page in pages)
            {
                var prefix = Path.Combine(outputDir, $"{Path.GetFileNameWithoutExtension(input.Path)}_{page:D4}");
                ExternalTool.Run("pdftoppm", [.. options.PdftoppmFormat, "-r", resolution.ToString(), "-f", page.ToString(), "-l", page.ToString(), "-singlefile", input.Path, prefix]);
                written.Add(prefix + "." + options.Extension);
            }
        }
        return ResultContainer.OfFiles(written);
    }

    public static ResultContainer Convert(HtmlToPdfOptions options) => HtmlConverter.HtmlToPdf(options);

    /// <summary>PDF -> one HTML file holding the pages' text.</summary>
    public static ResultContainer Convert(PdfToHtmlOptions options)
    {
        if (options.DataType == PdfToHtmlOptions.SaveDataType.Pdf) return HtmlConverter.HtmlToPdf(options);
        var output = options.OutputPath;
        var stem = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(output))!, Path.GetFileNameWithoutExtension(output));
        ExternalTool.Run("pdftohtml", ["-s", "-noframes", "-q", options.Inputs[0].Path, stem]);
        if (stem + ".html" != Path.GetFullPath(output)) File.Move(stem + ".html", output, overwrite: true);
        return ResultContainer.OfFiles([output]);
    }

    /// <summary>PDF -> Word (.docx or .doc by the output's extension).</summary>
    public static ResultContainer Convert(PdfToDocOptions options)
    {
        var input = options.Inputs[0].Path;
        var output = options.OutputPath;
        if (options.Mode == DocConversionMode.OcrFileOnly)
        {
            using var word = WordprocessingDocument.Create(output, WordprocessingDocumentType.Document);
            var body = new W.Body();
            foreach (var line in PageTexts(input).SelectMany(t => t.Split('\n')))
                body.Append(new W.Paragraph(new W.Run(new W.Text(line.TrimEnd('\r')) { Space = SpaceProcessingModeValues.Preserve })));
            word.AddMainDocumentPart().Document = new W.Document(body);
        }
        else
        {
            var extension = Path.GetExtension(output).TrimStart('.').ToLowerInvariant() == "doc" ? "doc" : "docx";
            Soffice.Convert(input, output, "writer_pdf_import", extension);
        }
        return ResultContainer.OfFiles([output]);
    }

    /// <summary>PDF -> .xlsx: a worksheet a page, a row a text line, its words in cells.</summary>
    public static ResultContainer Convert(PdfToXlsOptions options)
    {
        var output = options.OutputPath;
        using var workbook = SpreadsheetDocument.Create(output, SpreadsheetDocumentType.Workbook);
        var workbookPart = workbook.AddWorkbookPart();
        var sheets = new Sheets();
        workbookPart.Workbook = new Workbook(sheets);
        uint sheetId = 1;
        foreach (var text in PageTexts(options.Inputs[0].Path))
        {
            var data = new SheetData();
            foreach (var line in text.Split('\n').Where(l => !string.IsNullOrWhiteSpace(l)))
            {
                var row = new Row();
                foreach (var word in line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
                    row.Append(new Cell { DataType = CellValues.InlineString, InlineString = new InlineString(new Text(word)) });
                data.Append(row);
            }
            var sheetPart = workbookPart.AddNewPart<WorksheetPart>();
            sheetPart.Worksheet = new Worksheet(data);
            sheets.Append(new Sheet { Id = workbookPart.GetIdOfPart(sheetPart), SheetId = sheetId, Name = $"Page {sheetId++}" });
        }
        return ResultContainer.OfFiles([output]);
    }

    /// <summary>PDF -> PDF/A part 1, 2 or 3 (level B) through Ghostscript's pdfwrite.</summary>
    public static ResultContainer Convert(PdfToPdfAOptions options)
    {
        var part = options.PdfAVersion switch { PdfAStandardVersion.PDF_A_2B => 2, PdfAStandardVersion.PDF_A_3B => 3, _ => 1 };
        ExternalTool.Run("gs", [$"-dPDFA={part}", "-dBATCH", "-dNOPAUSE", "-dQUIET", "-sDEVICE=pdfwrite", "-dPDFACompatibilityPolicy=1",
            "-sColorConversionStrategy=RGB", $"-sOutputFile={options.OutputPath}", options.Inputs[0].Path]);
        return ResultContainer.OfFiles([options.OutputPath]);
    }

    private static List<string> PageTexts(string pdf)
    {
        using var document = PdfDocument.Open(pdf);
        return document.GetPages().Select(p => ContentOrderTextExtractor.GetText(p)).ToList();
    }
}

public static class HtmlConverter
{
    public static ResultContainer Process(PdfToHtmlOptions options) => PdfConverter.Convert(options);

    internal static ResultContainer HtmlToPdf(OperationOptions options)
    {
        Soffice.Convert(options.Inputs[0].Path, options.OutputPath, "HTML (StarWriter)", "pdf:writer_pdf_Export");
        return ResultContainer.OfFiles([options.OutputPath]);
    }
}

internal static class Soffice
{
    /// <summary>Converts with LibreOffice headless into a scratch folder, then moves the result to the output path.</summary>
    public static void Convert(string input, string output, string inputFilter, string convertTo)
    {
        var scratch = Path.Combine(Path.GetTempPath(), "cyrovex-soffice-" + Guid.NewGuid());
        Directory.CreateDirectory(scratch);
        try
        {
            ExternalTool.Run("soffice", ["-env:UserInstallation=file://" + Path.Combine(scratch, "profile"), "--headless",
                "--infilter=" + inputFilter, "--convert-to", convertTo, "--outdir", scratch, input]);
            var produced = Path.Combine(scratch, Path.GetFileNameWithoutExtension(input) + "." + convertTo.Split(':')[0]);
            if (!File.Exists(produced)) throw new InvalidOperationException($"soffice wrote no {convertTo.Split(':')[0]} file for {Path.GetFileName(input)}");
            File.Move(produced, output, overwrite: true);
        }
        finally
        {
            try { Directory.Delete(scratch, true); } catch { }
        }
    }
}

internal static class ExternalTool
{
    public static void Run(string fileName, IEnumerable<string> arguments)
    {
        var psi = new ProcessStartInfo { FileName = fileName, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
        foreach (var argument in arguments) psi.ArgumentList.Add(argument);
        using var process = Process.Start(psi) ?? throw new InvalidOperationException("Failed to start " + fileName);
        var stderr = process.StandardError.ReadToEndAsync();
        process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0)
            throw new InvalidOperationException($"{fileName} exited {process.ExitCode}: {stderr.Result}");
    }
}
