// Stand-in for the Cyrovex document SDK's PDF text extraction, split, merge and table
// operations, handed on to the PdfPig package.
using UglyToad.PdfPig;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace Cyrovex;

public static class PdfExtractor
{
    /// <summary>One string result per page of each input, in page order.</summary>
    public static ResultContainer Extract(ExtractTextOptions options)
    {
        var container = new ResultContainer();
        foreach (var input in options.Inputs)
        {
            using var document = PdfDocument.Open(input.Path);
            foreach (var page in document.GetPages())
            {
                var text = options.FormattingMode == TextFormattingMode.Raw ? page.Text : ContentOrderTextExtractor.GetText(page);
                container.ResultCollection.Add(new OperationResult(text, isFile: false));
            }
        }
        return container;
    }
}

public static class Splitter
{
    public static ResultContainer Process(SplitOptions options) => PdfManager.Split(options);
}

public static class PdfManager
{
    private const double Margin = 40, RowHeight = 20, FontSize = 10;

    /// <summary>Output i (in the order added) receives page i of the input.</summary>
    public static ResultContainer Split(SplitOptions options)
    {
        using var document = PdfDocument.Open(options.Inputs[0].Path);
        var written = new List<string>();
        for (var i = 0; i < Math.Min(options.Outputs.Count, document.NumberOfPages); i++)
        {
            using var builder = new PdfDocumentBuilder();
            builder.AddPage(document, i + 1);
            File.WriteAllBytes(options.Outputs[i].Path, builder.Build());
            written.Add(options.Outputs[i].Path);
        }
        return ResultContainer.OfFiles(written);
    }

    /// <summary>The pages of all inputs, in order, into the one output.</summary>
    public static ResultContainer Merge(MergeOptions options)
    {
        File.WriteAllBytes(options.OutputPath, PdfMerger.Merge(options.Inputs.Select(i => i.Path).ToArray()));
        return ResultContainer.OfFiles([options.OutputPath]);
    }

    /// <summary>The input PDF with new pages that draw the tables as grids of cells.</summary>
    public static ResultContainer AddTable(TableOptions options)
    {
        using var document = PdfDocument.Open(File.ReadAllBytes(options.Inputs[0].Path));
        using var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        var firstPage = document.NumberOfPages > 0 ? document.GetPage(1) : null;
        var (width, height) = firstPage == null ? (595.0, 842.0) : (firstPage.Width, firstPage.Height);

        void AddTablePages()
        {
            foreach (var table in options.Tables)
            {
                var columns = Math.Max(1, table.Rows.Max(r => (int?)r.Cells.Count) ?? 1);
                var cellWidth = (width - 2 * Margin) / columns;
                PdfPageBuilder page = null;
                var top = 0.0;
                foreach (var row in table.Rows)
                {
                    if (page == null || top - RowHeight < Margin)
                    {
                        page = builder.AddPage(width, height);
                        top = height - Margin;
                    }
                    for (var c = 0; c < row.Cells.Count; c++)
                    {
                        var left = Margin + c * cellWidth;
                        page.DrawRectangle(new PdfPoint(left, top - RowHeight), cellWidth, RowHeight);
                        var text = string.Join(" ", row.Cells[c].Paragraphs);
                        var fits = Math.Max(1, (int)((cellWidth - 6) / (FontSize * 0.55)));
                        if (text.Length > fits) text = text[..fits];
                        if (text.Length > 0) page.AddText(text, FontSize, new PdfPoint(left + 3, top - RowHeight + 6), font);
                    }
                    top -= RowHeight;
                }
            }
        }

        var before = options.PageBefore;
        for (var p = 1; p <= document.NumberOfPages; p++)
        {
            if (before == p) AddTablePages();
            builder.AddPage(document, p);
        }
        if (before == null || before < 1 || before > document.NumberOfPages) AddTablePages();

        File.WriteAllBytes(options.OutputPath, builder.Build());
        return ResultContainer.OfFiles([options.OutputPath]);
    }
}
