using System.Text.Json;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace Cyrovex.Tests;

/// <summary>The jobs that read, split and merge PDFs through the document SDK.</summary>
public class PdfJobTests
{
    [Fact]
    public void ExtractMetadataCountsPagesAndReportsNonPdf()
    {
        var task = new PluginTask();
        PluginTask.MakePdf(task.Input("three.pdf"), "one", "two", "three");
        File.WriteAllText(task.Input("notes.txt"), "plain text");
        Assert.Equal(["metadata.json"], task.RunOk("Cyrovex.ExtractMetadata"));
        var entries = JsonSerializer.Deserialize<List<Dictionary<string, string>>>(File.ReadAllText(task.Output("metadata.json")))!;
        Assert.Equal("3", entries.Single(e => e["FileName"] == "three.pdf")["PageCount"]);
        Assert.True(entries.Single(e => e["FileName"] == "notes.txt").ContainsKey("Error"));
    }

    [Fact]
    public void SearchCopiesOnlyMatchingPdfs()
    {
        var task = new PluginTask();
        PluginTask.MakePdf(task.Input("invoice.pdf"), "cover", "Invoice number 4711");
        PluginTask.MakePdf(task.Input("letter.pdf"), "Dear reader");
        Assert.Equal(["invoice.pdf"], task.RunOk("Cyrovex.Search", "--query", "number 4711"));
        Assert.False(File.Exists(task.Output("letter.pdf")));
        Assert.Equal(["invoice.pdf"], task.RunOk("Cyrovex.Search", "--query", @"Invoice\s+number\s+\d{4}", "--use-as-regex"));
        Assert.Equal("Query parameter is required", task.RunError("Cyrovex.Search"));
    }

    [Fact]
    public void RemovePagesKeepsTheOthers()
    {
        var task = new PluginTask();
        PluginTask.MakePdf(task.Input("five.pdf"), "Page1", "Page2", "Page3", "Page4", "Page5");
        Assert.Equal(["five.pdf"], task.RunOk("Cyrovex.RemovePages", "--remove-range", "2,4-5"));
        Assert.Equal(["Page1", "Page3"], PluginTask.PdfPages(task.Output("five.pdf")));
    }

    [Fact]
    public void SplitDocByPagesOddEvenAndChunks()
    {
        var task = new PluginTask();
        PluginTask.MakePdf(task.Input("doc.pdf"), "Page1", "Page2", "Page3", "Page4", "Page5");

        var pages = task.RunOk("Cyrovex.SplitDoc", "--split-type", "1");
        Assert.Equal(5, pages.Length);
        Assert.Equal(["Page4"], PluginTask.PdfPages(task.Output("doc_page_4.pdf")));

        Assert.Equal(["doc_OddPages.pdf", "doc_EvenPages.pdf"], task.RunOk("Cyrovex.SplitDoc", "--split-type", "2"));
        Assert.Equal(["Page1", "Page3", "Page5"], PluginTask.PdfPages(task.Output("doc_OddPages.pdf")));
        Assert.Equal(["Page2", "Page4"], PluginTask.PdfPages(task.Output("doc_EvenPages.pdf")));

        var parts = task.RunOk("Cyrovex.SplitDoc", "--split-type", "6", "--parameters", "2");
        Assert.Equal([["Page1", "Page2"], ["Page3", "Page4"], ["Page5"]], parts.Select(p => PluginTask.PdfPages(task.Output(p))));
    }

    [Fact]
    public void SplitDocAtABoundaryAndCombinedRanges()
    {
        var task = new PluginTask();
        PluginTask.MakePdf(task.Input("doc.pdf"), Enumerable.Range(1, 10).Select(i => $"Page{i}").ToArray());

        var parts = task.RunOk("Cyrovex.SplitDoc", "--split-type", "3", "--parameters", "4");
        Assert.Equal(["Page1", "Page2", "Page3"], PluginTask.PdfPages(task.Output(parts[0])));
        Assert.Equal("Page4", PluginTask.PdfPages(task.Output(parts[1]))[0]);

        var combined = task.RunOk("Cyrovex.SplitDoc", "--split-type", "5", "--parameters", "2-3,6");
        Assert.Equal(["Page2", "Page3", "Page6"], PluginTask.PdfPages(task.Output(combined.Single())));
    }

    [Fact]
    public void DocAnalyzeTellsTextFromBlankPages()
    {
        var withText = new PluginTask();
        PluginTask.MakePdf(withText.Input("text.pdf"), "Hello", "World");
        withText.RunOk("Cyrovex.DocAnalyze");
        var analysis = JsonDocument.Parse(File.ReadAllText(withText.Output("doc_analysis.json"))).RootElement;
        Assert.Equal(2, analysis.GetProperty("PageCount").GetInt32());
        Assert.True(analysis.GetProperty("HasText").GetBoolean());

        var blank = new PluginTask();
        PluginTask.MakePdf(blank.Input("blank.pdf"), "", "", "");
        blank.RunOk("Cyrovex.DocAnalyze");
        analysis = JsonDocument.Parse(File.ReadAllText(blank.Output("doc_analysis.json"))).RootElement;
        Assert.Equal(3, analysis.GetProperty("PageCount").GetInt32());
        Assert.False(analysis.GetProperty("HasText").GetBoolean());
    }

    [Fact]
    public void AddTableAppendsOrInsertsTheSheetAsAPage()
    {
        var task = new PluginTask();
        PluginTask.MakePdf(task.Input("base.pdf"), "Base1", "Base2");
        MakeXlsx(task.Input("data.xlsx"), ["Name", "Colour", "Qty"], ["Apples", "red", "12"], ["Pears", null, "7"]);

        Assert.Equal(["base.pdf"], task.RunOk("Cyrovex.AddTable"));
        var pages = PluginTask.PdfPages(task.Output("base.pdf"));
        Assert.Equal(3, pages.Length);
        Assert.Equal("Base1", pages[0]);
        foreach (var cell in new[] { "Name", "Qty", "Apples", "12", "Pears", "7" }) Assert.Contains(cell, pages[2]);
        using (var pdf = UglyToad.PdfPig.PdfDocument.Open(task.Output("base.pdf")))
        {
            // Pears has no Colour cell: its 7 still stands under Qty.
            var left = pdf.GetPage(3).GetWords().ToDictionary(w => w.Text, w => w.BoundingBox.Left);
            Assert.Equal(left["Qty"], left["7"]);
        }

        task.RunOk("Cyrovex.AddTable", "--insert-page-before", "1");
        pages = PluginTask.PdfPages(task.Output("base.pdf"));
        Assert.Contains("Apples", pages[0]);
        Assert.Equal(["Base1", "Base2"], pages[1..]);
    }

    /// <summary>An .xlsx whose cells are shared strings, as spreadsheet programs write them; a null cell is left out.</summary>
    private static void MakeXlsx(string path, params string?[][] rows)
    {
        using var doc = SpreadsheetDocument.Create(path, SpreadsheetDocumentType.Workbook);
        var workbook = doc.AddWorkbookPart();
        workbook.Workbook = new Workbook(new Sheets());
        var strings = rows.SelectMany(r => r).OfType<string>().Distinct().ToList();
        workbook.AddNewPart<SharedStringTablePart>().SharedStringTable = new SharedStringTable(strings.Select(s => new SharedStringItem(new Text(s))));
        var sheet = workbook.AddNewPart<WorksheetPart>();
        sheet.Worksheet = new Worksheet(new SheetData(rows.Select((r, y) => new Row(r.Select((v, x) => (v, x)).Where(c => c.v != null).Select(c =>
            new Cell { CellReference = $"{(char)('A' + c.x)}{y + 1}", DataType = CellValues.SharedString, CellValue = new CellValue(strings.IndexOf(c.v).ToString()) })))));
        workbook.Workbook.Sheets!.Append(new Sheet { Id = workbook.GetIdOfPart(sheet), SheetId = 1, Name = "Sheet1" });
    }
}
