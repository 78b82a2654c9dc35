/*
 * Splits a three-page PDF whose pages read Page1 to Page3, and checks both the output file names
 * and that each file holds only its own page.
 */
namespace Cyrovex.Tests;

/// <summary>split (019): every page, one page, or the pages of a range, each into its own file.</summary>
public class SplitTests
{
    private readonly PluginTask _task = new();

    public SplitTests() => PluginTask.MakePdf(_task.Input("doc.pdf"), "Page1", "Page2", "Page3");

    [Fact]
    public void EveryPageOfAnOrdinaryPdf()
    {
        // Names are sorted first, so the test does not depend on the order in which RunOk lists
        // them.
        Assert.Equal(["split_1.pdf", "split_2.pdf", "split_3.pdf"], _task.RunOk("Cyrovex.Split").Order());
        Assert.Equal(["Page2"], PluginTask.PdfPages(_task.Output("split_2.pdf")));
    }

    [Fact]
    public void OnePageNamedByThePattern()
    {
        // [N] in the save pattern becomes the page number, so page 2 gives page-2.pdf.
        Assert.Equal(["page-2.pdf"], _task.RunOk("Cyrovex.Split", "--page", "2", "--save-pattern", "page-[N].pdf"));
        Assert.Equal(["Page2"], PluginTask.PdfPages(_task.Output("page-2.pdf")));
    }

    [Fact]
    public void RangeFilesHoldTheirOwnPages()
    {
        // The range 2,3 is expected to give one file per page, named like the default split_N
        // files.
        Assert.Equal(["split_2.pdf", "split_3.pdf"], _task.RunOk("Cyrovex.Split", "--range", "2,3").Order());
        Assert.Equal(["Page2"], PluginTask.PdfPages(_task.Output("split_2.pdf")));
        Assert.Equal(["Page3"], PluginTask.PdfPages(_task.Output("split_3.pdf")));
    }
}
