using System.IO.Compression;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace Cyrovex.Tests;

/// <summary>The plugins that call Debian programs directly: soffice, tesseract, msoffcrypto-tool.</summary>
public class OutsideProgramTests
{
    [Fact]
    public void SofficeConvertsDocxToPdfAndOdtToDocx()
    {
        var task = new PluginTask();
        using (var doc = WordprocessingDocument.Create(task.Input("minutes.docx"), DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
            doc.AddMainDocumentPart().Document = new Document(new Body(new Paragraph(new Run(new Text("Meeting minutes for April")))));
        Assert.Equal(["minutes.pdf"], task.RunOk("Cyrovex.SofficeConvert", "--output-format", "pdf"));
        Assert.Contains("Meeting minutes for April", PluginTask.PdfPages(task.Output("minutes.pdf"))[0]);

        var odt = new PluginTask();
        File.Copy(task.Input("minutes.docx"), odt.Input("minutes.docx"));
        odt.RunOk("Cyrovex.SofficeConvert", "--output-format", "odt");
        var word = new PluginTask();
        File.Copy(odt.Output("minutes.odt"), word.Input("minutes.odt"));
        Assert.Equal(["minutes.docx"], word.RunOk("Cyrovex.SofficeConvert", "--output-format", "docx"));
        using var zip = ZipFile.OpenRead(word.Output("minutes.docx"));
        Assert.Contains("Meeting minutes for April", new StreamReader(zip.GetEntry("word/document.xml")!.Open()).ReadToEnd());
    }

    [Fact]
    public void TesseractWritesHocrOrTxtPerImage()
    {
        var task = new PluginTask();
        PluginTask.MakeTextImage(task.Input("invoice.png"), "Invoice number 4711");
        PluginTask.MakeTextImage(task.Input("note.png"), "Delivery note 815");
        Assert.Equal(["invoice.hocr", "note.hocr"], task.RunOk("Cyrovex.TesseractOcr"));
        Assert.Contains("4711", File.ReadAllText(task.Output("invoice.hocr")));

        Assert.Equal(["invoice.txt", "note.txt"], task.RunOk("Cyrovex.TesseractOcr", "--output-mode", "txt"));
        Assert.Contains("Invoice number 4711", File.ReadAllText(task.Output("invoice.txt")));
        Assert.Contains("Delivery note 815", File.ReadAllText(task.Output("note.txt")));

        task.UseNoisyTesseract();
        Assert.Equal(["invoice.hocr", "note.hocr"], task.RunOk("Cyrovex.TesseractOcr"));
    }

    [Fact]
    public void OcrImageWritesOneTextPerImageOrOneCombined()
    {
        var task = new PluginTask();
        PluginTask.MakeTextImage(task.Input("a.png"), "Invoice number 4711");
        PluginTask.MakeTextImage(task.Input("b.png"), "Delivery note 815");
        Assert.Equal(["a.txt", "b.txt"], task.RunOk("Cyrovex.OcrImage"));
        Assert.Contains("4711", File.ReadAllText(task.Output("a.txt")));

        var single = new PluginTask();
        File.Copy(task.Input("a.png"), single.Input("a.png"));
        File.Copy(task.Input("b.png"), single.Input("b.png"));
        Assert.Equal(["ocr_result.txt"], single.RunOk("Cyrovex.OcrImage", "--output-to-single"));
        var text = File.ReadAllText(single.Output("ocr_result.txt"));
        Assert.Contains("Invoice number 4711", text);
        Assert.Contains("Delivery note 815", text);
    }

    [Fact]
    public void MsOffCryptoUnlocksWithThePassword()
    {
        var task = new PluginTask();
        File.Copy(Path.Combine(PluginTask.RepoRoot, "tests", "Cyrovex.Tests", "Data", "budget-Secret1.docx"), task.Input("budget.docx"));
        Assert.Equal(["budget.docx"], task.RunOk("Cyrovex.MsOffCryptoUnlock", "--password", "Secret1"));
        using (var zip = ZipFile.OpenRead(task.Output("budget.docx")))
            Assert.Contains("Confidential budget 2026", new StreamReader(zip.GetEntry("word/document.xml")!.Open()).ReadToEnd());

        Assert.Contains("msoffcrypto-tool exited", task.RunError("Cyrovex.MsOffCryptoUnlock", "--password", "wrong"));
    }
}
