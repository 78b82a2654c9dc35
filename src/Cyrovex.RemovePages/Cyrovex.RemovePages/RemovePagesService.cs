/*
 * Removes a given set of pages from each input PDF and writes the result to the output folder
 * under the same file name. For each file it counts pages from the text extraction result and
 * splits the file into one-page files in a new temp folder. It then drops the pages listed in the
 * range string and merges the remaining pages, or copies them when one file is left. The temp
 * folder is deleted after each file, even on failure. The method returns the written output paths
 * in input order.
 */
using Cyrovex;
using Cyrovex.OptionsShared.Models.Response;
using Cyrovex.Plugin.Shared;

namespace Cyrovex.RemovePages;

public class RemovePagesService
{
    public string[] Execute(string[] inputFiles, string outputDir, string removeRange)
    {
        var results = new List<string>();

        foreach (var inputFile in inputFiles)
        {
            var fileName = Path.GetFileName(inputFile);
            var outputPath = Path.Combine(outputDir, fileName);
            // A unique folder per input keeps the page files of different inputs apart.
            var tempDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(tempDir);

            try
            {
                var pageCount = GetPageCount(inputFile);

                // Zero-padded names such as page_0007.pdf make the name sort in the fallback below
                // match page order.
                var outputFiles = Enumerable.Range(1, pageCount).Select(i => Path.Combine(tempDir, $"page_{i:D4}.pdf")).ToArray();

                var splitOptions = new SplitOptions();
                splitOptions.AddInput(new FileDataSource(inputFile));

                foreach (var outputFile in outputFiles)
                    splitOptions.AddOutput(new FileDataSource(outputFile));

                PdfManager.Split(splitOptions);

                var existingOutputFiles = outputFiles.Where(File.Exists).ToArray();
                // If none of the expected names was written, any PDFs in the temp folder are used
                // instead, sorted by name.
                if (existingOutputFiles.Length == 0)
                    existingOutputFiles = Directory.GetFiles(tempDir, "*.pdf").OrderBy(f => f).ToArray();

                // The range is bounded by the number of page files found, not by the extracted
                // page count.
                var removedPages = ParseRange(removeRange, existingOutputFiles.Length);
                // The index is zero-based while range pages are one-based, so page 3 is index 2.
                var keepFiles = existingOutputFiles.Where((_, i) => !removedPages.Contains(i + 1)).ToArray();

                // When every page is listed for removal, the input is copied unchanged.
                if (keepFiles.Length == 0)
                {
                    File.Copy(inputFile, outputPath, true);
                }
                else if (keepFiles.Length == 1)
                {
                    File.Copy(keepFiles[0], outputPath, true);
                }
                else
                {
                    var mergeOptions = new MergeOptions();
                    foreach (var f in keepFiles)
                        mergeOptions.AddInput(new FileDataSource(f));
                    mergeOptions.AddOutput(new FileDataSource(outputPath));
                    PdfManager.Merge(mergeOptions);
                }

                results.Add(outputPath);
            }
            finally
            {
                try { Directory.Delete(tempDir, true); } catch { }
            }
        }

        return results.ToArray();
    }

    private static int GetPageCount(string inputFile)
    {
        var extractOptions = new ExtractTextOptions(TextFormattingMode.Raw);
        extractOptions.AddInput(new FileDataSource(inputFile));

        var result = PdfExtractor.Extract(extractOptions);
        
        // The count is at least 1, so a file with no extraction results still gets one output
        // slot.
        return Math.Max(1, result.ResultCollection.Count);
    }

    private static List<int> ParseRange(string range, int totalPages)
    {
        var pages = new List<int>();
        if (string.IsNullOrEmpty(range)) return pages;

        var parts = range.Split(',', StringSplitOptions.RemoveEmptyEntries);
        foreach (var part in parts)
        {
            var trimmed = part.Trim();
            if (trimmed.Contains('-'))
            {
                var rangeParts = trimmed.Split('-');
                if (int.TryParse(rangeParts[0], out int start) && int.TryParse(rangeParts[1], out int end))
                {
                    // The end is clipped to totalPages: "3-9" with 5 pages adds 3, 4 and 5.
                    for (int p = start; p <= Math.Min(end, totalPages); p++)
                        pages.Add(p);
                }
            }
            else
            {
                if (int.TryParse(trimmed, out int page) && page >= 1 && page <= totalPages)
                    pages.Add(page);
            }
        }

        // Overlapping entries such as "2,1-3" list page 2 only once.
        return pages.Distinct().ToList();
    }
}
