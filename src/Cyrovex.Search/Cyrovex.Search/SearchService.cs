/*
 * Copies each input PDF whose extracted raw text matches the query into the output folder,
 * overwriting files with the same name. It returns the copied paths in input order.
 */
using System.Text.RegularExpressions;

namespace Cyrovex.Search;

public class SearchService
{
    public string[] Execute(string[] inputFiles, string outputDir, string query, bool useAsRegex)
    {
        var matches = new List<string>();

        foreach (var input in inputFiles)
        {
            var extractOpts = new ExtractTextOptions(TextFormattingMode.Raw);
            extractOpts.AddInput(new FileDataSource(input));

            var results = PdfExtractor.Extract(extractOpts);
            var found = false;

            foreach (var r in results.ResultCollection)
            {
                var text = r.Data as string ?? r.Data?.ToString() ?? "";
                // Regex mode uses the query as a case-sensitive pattern, and an invalid pattern
                // throws to the caller. Plain mode is a case-insensitive substring test.
                // Extraction items are checked until one matches.
                found = useAsRegex
                    ? Regex.IsMatch(text, query)
                    : text.Contains(query, StringComparison.OrdinalIgnoreCase);
                if (found) break;
            }

            if (found)
            {
                // Copy the matching PDF unchanged
                var output = Path.Combine(outputDir, Path.GetFileName(input));
                File.Copy(input, output, true);
                matches.Add(output);
            }
        }

        return matches.ToArray();
    }
}
