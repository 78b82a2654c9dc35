/*
 * Each test builds input files with PluginTask helpers (MakePdf, MakeTextImage or plain
 * File.WriteAllText), runs a job by name with RunOk and its command-line arguments, and then
 * checks the files it names. Formats are checked by their leading signature bytes, by the text of
 * PDF pages read through PdfPig, or by the XML inside ZIP-packaged Office files. PdfSaveAsTests
 * shares one three-step path: its constructor writes a two-page report.pdf, and Convert runs
 * PdfSaveAs and returns the path of the one file it wrote.
 */
using System.IO.Compression;
using UglyToad.PdfPig;

namespace Cyrovex.Tests;

/// <summary>The jobs that render PDFs or convert HTML through the document SDK stand-in's outside programs.</summary>
public class RenderingTests
{
    [Fact]
    public void PdfToImageRendersEveryOrTheChosenPages()
    {
        var task = new PluginTask();
        PluginTask.MakePdf(task.Input("doc.pdf"), "one", "two", "three");
        var pngs = task.RunOk("Cyrovex.PdfToImage");
        Assert.Equal(3, pngs.Length);
        // The first four bytes of a PNG file are its signature: 0x89 followed by the letters P, N
        // and G.
        Assert.All(pngs, p => Assert.Equal([0x89, (byte)'P', (byte)'N', (byte)'G'], File.ReadAllBytes(task.Output(p))[..4]));

        // The same three-page PDF with --first-page 2 is expected to give two files, each starting
        // with the JPEG start-of-image marker FF D8.
        var jpegs = task.RunOk("Cyrovex.PdfToImage", "--output-format", "jpeg", "--first-page", "2");
        Assert.Equal(2, jpegs.Length);
        Assert.All(jpegs, j => Assert.Equal([0xFF, 0xD8], File.ReadAllBytes(task.Output(j))[..2]));
    }

    [Fact]
    public void HtmlToPdfKeepsHeadingParagraphAndTable()
    {
        var task = new PluginTask();
        File.WriteAllText(task.Input("page.html"),
            "<html><body><h1>Quarterly Heading</h1><p>This paragraph explains.</p><table border=\"1\"><tr><td>CellAlpha</td><td>CellBeta</td></tr></table></body></html>");
        Assert.Equal(["output.pdf"], task.RunOk("Cyrovex.HtmlToPdf"));
        var text = string.Join(" ", PluginTask.PdfPages(task.Output("output.pdf")));
        // Words from the heading, the paragraph and both table cells are checked separately, so
        // each kind of HTML element has to reach the PDF text.
        foreach (var part in new[] { "Quarterly", "paragraph", "CellAlpha", "CellBeta" }) Assert.Contains(part, text);
    }

    [Fact]
    public void CollageHoldsTitleAndImages()
    {
        var task = new PluginTask();
        foreach (var name in new[] { "a", "b", "c" }) PluginTask.MakeTextImage(task.Input(name + ".png"), name.ToUpperInvariant());
        Assert.Equal(["collage.pdf"], task.RunOk("Cyrovex.Collage", "--title", "Summer Trip"));
        using var pdf = PdfDocument.Open(task.Output("collage.pdf"));
        Assert.Contains("Summer", pdf.GetPage(1).Text);
        // Images are counted over every page, not only the first, so the test holds however the
        // three images are spread across pages.
        Assert.Equal(3, pdf.GetPages().Sum(p => p.GetImages().Count()));
    }

    [Fact]
    public void OcrSearchableAddsATextLayer()
    {
        var task = new PluginTask();
        PluginTask.MakePdf(task.Input("scan.pdf"), 40, "Invoice number 4711");
        Assert.Equal(["scan_ocr.pdf"], task.RunOk("Cyrovex.OcrSearchable"));
        var text = string.Join(" ", PluginTask.PdfPages(task.Output("scan_ocr.pdf")));
        Assert.Contains("Invoice", text);
        Assert.Contains("4711", text);

        // After UseNoisyTesseract the job only has to succeed again with the same single output
        // name; the text layer is not checked this time.
        task.UseNoisyTesseract();
        Assert.Equal(["scan_ocr.pdf"], task.RunOk("Cyrovex.OcrSearchable"));
    }
}

/// <summary>pdf-saveas: one PDF into each output format.</summary>
public class PdfSaveAsTests
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own PluginTask and a freshly
    /// written report.pdf.
    /// </summary>
    private readonly PluginTask _task = new();

    public PdfSaveAsTests() => PluginTask.MakePdf(_task.Input("report.pdf"), "First page words", "Second page words");

    /// <summary>
    /// Single() throws unless the job reports exactly one output file, so every test here also
    /// checks that only one file is produced.
    /// </summary>
    private string Convert(params string[] args) => _task.Output(_task.RunOk("Cyrovex.PdfSaveAs", args).Single());

    /// <summary>
    /// Joins the text of every ZIP entry whose path starts with the prefix; with "xl/worksheets/"
    /// this covers all sheets, so words from both pages are found.
    /// </summary>
    private static string ZipText(string path, string entryPrefix)
    {
        using var zip = ZipFile.OpenRead(path);
        return string.Concat(zip.Entries.Where(e => e.FullName.StartsWith(entryPrefix)).Select(e => new StreamReader(e.Open()).ReadToEnd()));
    }

    [Fact]
    public void Docx()
    {
        var xml = ZipText(Convert("--output-format", "docx"), "word/document.xml");
        Assert.Contains("First page words", xml);
        Assert.Contains("Second page words", xml);
    }

    [Fact]
    public void DocxTextOnly()
    {
        var xml = ZipText(Convert("--output-format", "docx", "--extract-ocr-sublayer-only"), "word/document.xml");
        // Checks the exact run markup, so the whole line has to sit in one w:t element that keeps
        // its spaces.
        Assert.Contains("<w:t xml:space=\"preserve\">Second page words</w:t>", xml);
    }

    [Fact]
    public void Doc()
    {
        var bytes = File.ReadAllBytes(Convert("--output-format", "doc"));
        // A .doc is an OLE2 compound file, and its header begins with these four bytes.
        Assert.Equal([0xD0, 0xCF, 0x11, 0xE0], bytes[..4]);
    }

    [Fact]
    public void Xlsx()
    {
        var xml = ZipText(Convert("--output-format", "xlsx"), "xl/worksheets/");
        // The angle brackets on both sides make this match only a cell whose whole text is
        // "First", so each word must be in its own cell.
        Assert.Contains(">First<", xml);
        Assert.Contains(">Second<", xml);
    }

    [Fact]
    public void Html()
    {
        // HTML entities are decoded and non-breaking spaces turned into plain ones, so phrases
        // written with entity spaces between words still match.
        var html = System.Net.WebUtility.HtmlDecode(File.ReadAllText(Convert("--output-format", "html"))).Replace('\u00a0', ' ');
        Assert.Contains("First page words", html);
        Assert.Contains("Second page words", html);
    }

    [Fact]
    public void PdfA2b()
    {
        // Latin-1 maps each byte to exactly one character, so the binary PDF turns into a
        // searchable string without decoding failures.
        var pdf = System.Text.Encoding.Latin1.GetString(File.ReadAllBytes(Convert("--output-format", "pdfa2b")));
        // Accepts the part number written as an attribute (pdfaid:part="2") or as element content
        // (pdfaid:part>2).
        Assert.Matches("pdfaid:part[=>'\"]+2", pdf);
    }
}
