/*
 * Splits one PDF into several output files using one of six strategies chosen by a numeric code.
 * Execute first splits the input into one PDF per page inside a new temporary directory, then
 * passes the page files that were actually written to a strategy method. Each strategy writes its
 * results to outputDir by copying a single page or merging several through MergeFiles, and returns
 * the paths it created. The temporary directory is deleted before Execute returns, so every result
 * must already be written to outputDir by then.
 */
namespace Cyrovex.SplitDoc;

/// <summary>
/// Real-PDF business logic for the SplitDoc plugin.
/// </summary>
public class SplitDocService
{
    public string[] Execute(string inputFile, string outputDir, int splitType, string parameters)
    {
        string baseName = Path.GetFileNameWithoutExtension(inputFile);
        // A GUID-named directory keeps concurrent runs from sharing or deleting each other's page
        // files.
        string tempDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        Directory.CreateDirectory(tempDir);

        try
        {
            int pageCount = GetPageCount(inputFile);

            // The D4 padding keeps the name sort in the fallback below in page order for up to
            // 9999 pages.
            string[] pageFiles = Enumerable.Range(1, pageCount)
                .Select(i => Path.Combine(tempDir, $"page_{i:D4}.pdf"))
                .ToArray();

            var splitOpts = new SplitOptions();
            splitOpts.AddInput(new FileDataSource(inputFile));
            foreach (var f in pageFiles) splitOpts.AddOutput(new FileDataSource(f));
            PdfManager.Split(splitOpts);

            // Only files that really exist are kept, because the split may write fewer files than
            // the predicted page count.
            pageFiles = pageFiles.Where(File.Exists).ToArray();
            if (pageFiles.Length == 0)
            {
                // No per-page outputs were created — fall back to any PDFs
                // in the temp dir.
                pageFiles = Directory.GetFiles(tempDir, "*.pdf").OrderBy(f => f).ToArray();
            }

            // The page count is taken from the files present, so the strategies' bounds match the
            // array they index.
            pageCount = pageFiles.Length;

            return splitType switch
            {
                1 => SplitAllPages(pageFiles, baseName, outputDir),
                2 => SplitOddEven(pageFiles, baseName, outputDir, pageCount),
                3 => SplitAtBoundary(pageFiles, baseName, outputDir, pageCount, parameters),
                4 => SplitByRanges(pageFiles, baseName, outputDir, pageCount, parameters, mergeEachRange: false),
                5 => SplitByRanges(pageFiles, baseName, outputDir, pageCount, parameters, mergeEachRange: true),
                6 => SplitEveryN(pageFiles, baseName, outputDir, pageCount, parameters),
                _ => SplitAllPages(pageFiles, baseName, outputDir),
            };
        }
        finally
        {
            // Cleanup errors are swallowed so they cannot replace the returned result or an
            // exception already in flight.
            try { Directory.Delete(tempDir, true); } catch { }
        }
    }

    private static int GetPageCount(string inputFile)
    {
        var opts = new ExtractTextOptions(TextFormattingMode.Pure);
        opts.AddInput(new FileDataSource(inputFile));
        var result = PdfExtractor.Extract(opts);
        // The count is never below 1, so a result with no entries still predicts one output file.
        return Math.Max(1, result.ResultCollection.Count);
    }

    private static string[] SplitAllPages(string[] pageFiles, string baseName, string outputDir)
    {
        var outputs = new List<string>();
        for (int i = 0; i < pageFiles.Length; i++)
        {
            string outFile = Path.Combine(outputDir, $"{baseName}_page_{i + 1}.pdf");
            File.Copy(pageFiles[i], outFile, overwrite: true);
            outputs.Add(outFile);
        }
        return outputs.ToArray();
    }

    private static string[] SplitOddEven(string[] pageFiles, string baseName, string outputDir, int pageCount)
    {
        var outputs = new List<string>();
        // The index is 0-based, so the first page (i = 0) falls in the odd group.
        var odd = pageFiles.Where((_, i) => (i + 1) % 2 == 1).ToArray();
        var even = pageFiles.Where((_, i) => (i + 1) % 2 == 0).ToArray();

        if (odd.Length > 0)
        {
            string outFile = Path.Combine(outputDir, baseName + "_OddPages.pdf");
            MergeFiles(odd, outFile);
            outputs.Add(outFile);
        }
        if (even.Length > 0)
        {
            string outFile = Path.Combine(outputDir, baseName + "_EvenPages.pdf");
            MergeFiles(even, outFile);
            outputs.Add(outFile);
        }
        return outputs.ToArray();
    }

    private static string[] SplitAtBoundary(
        string[] pageFiles, string baseName, string outputDir, int pageCount, string? parameters)
    {
        // A parameter is a 1-based start page for the second part, so "4" gives split 3. Without a
        // number the split is half the pages, e.g. 10 pages gives pages 1-5 and 6-10.
        int split = int.TryParse(parameters, out int s) ? s - 1 : pageCount / 2;
        // Clamped to 1..pageCount-1 so the first part is never empty; with a single page, part2 is
        // empty and only one file is written.
        split = Math.Max(1, Math.Min(split, pageCount - 1));
        var outputs = new List<string>();
        var part1 = pageFiles.Take(split).ToArray();
        var part2 = pageFiles.Skip(split).ToArray();

        if (part1.Length > 0)
        {
            string outFile = Path.Combine(outputDir, $"{baseName}_1_{split}_Pages.pdf");
            MergeFiles(part1, outFile); outputs.Add(outFile);
        }
        if (part2.Length > 0)
        {
            string outFile = Path.Combine(outputDir, $"{baseName}_{split + 1}_End_Pages.pdf");
            MergeFiles(part2, outFile); outputs.Add(outFile);
        }
        return outputs.ToArray();
    }

    private static string[] SplitByRanges(
        string[] pageFiles, string baseName, string outputDir, int pageCount,
        string? parameters, bool mergeEachRange)
    {
        var ranges = ParseRanges(parameters ?? "", pageCount);
        // Combine mode flattens all ranges into one list, keeping their order and any repeats,
        // which gives one output file.
        if (mergeEachRange) ranges = [ranges.SelectMany(r => r).ToList()];
        var outputs = new List<string>();
        int rangeCount = 1;

        foreach (var range in ranges)
        {
            // Pages beyond the files present are skipped, and empty results are skipped without
            // using up a number.
            var files = range.Where(p => p <= pageFiles.Length).Select(p => pageFiles[p - 1]).ToArray();
            if (files.Length == 0) continue;

            string outFile = Path.Combine(outputDir, $"{baseName}_{rangeCount++}.pdf");
            MergeFiles(files, outFile);
            outputs.Add(outFile);
        }
        return outputs.ToArray();
    }

    private static string[] SplitEveryN(
        string[] pageFiles, string baseName, string outputDir, int pageCount, string? parameters)
    {
        // Missing or non-numeric input gives one page per part, and values below 1 become 1 so the
        // loop below always advances.
        int n = int.TryParse(parameters, out int v) ? Math.Max(1, v) : 1;
        var outputs = new List<string>();
        int part = 1;

        // For example, 7 pages with n = 3 starts at 0, 3 and 6, giving parts of 3, 3 and 1 pages.
        for (int start = 0; start < pageCount; start += n)
        {
            var files = pageFiles.Skip(start).Take(n).ToArray();
            string outFile = Path.Combine(outputDir, $"{baseName}_part{part++}.pdf");
            MergeFiles(files, outFile);
            outputs.Add(outFile);
        }
        return outputs.ToArray();
    }

    private static void MergeFiles(string[] files, string outputFile)
    {
        // A single page is copied instead of merged.
        if (files.Length == 1)
        {
            File.Copy(files[0], outputFile, overwrite: true);
            return;
        }

        var mergeOpts = new MergeOptions();
        foreach (var f in files) mergeOpts.AddInput(new FileDataSource(f));
        mergeOpts.AddOutput(new FileDataSource(outputFile));
        PdfManager.Merge(mergeOpts);
    }

    /// <summary>
    /// Turns text such as "1-3, 5, 9" with 6 pages into [[1,2,3],[5]]. Page 9 is out of range and
    /// is dropped.
    /// </summary>
    private static List<List<int>> ParseRanges(string rangeStr, int totalPages)
    {
        var result = new List<List<int>>();
        foreach (var token in rangeStr.Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            var t = token.Trim();
            var range = new List<int>();

            if (t.Contains('-'))
            {
                var parts = t.Split('-');
                // Only the first two parts are read, and the ends are clamped to 1..totalPages; a
                // reversed range such as "3-1" adds nothing.
                if (int.TryParse(parts[0], out int s) && int.TryParse(parts[1], out int e))
                    for (int p = Math.Max(1, s); p <= Math.Min(e, totalPages); p++) range.Add(p);
            }
            else if (int.TryParse(t, out int single) && single >= 1 && single <= totalPages)
            {
                range.Add(single);
            }

            // Tokens that produced no pages are left out, so every returned range is non-empty.
            if (range.Count > 0) result.Add(range);
        }
        return result;
    }
}
