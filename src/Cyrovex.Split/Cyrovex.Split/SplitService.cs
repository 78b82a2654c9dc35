/*
 * Splits one PDF into per-page output files. Execute checks its arguments and picks a mode, then
 * builds an ordered array of output paths whose position decides which page each path receives.
 * Pages nobody asked for are routed into a temporary folder under the system temp path, which is
 * removed in the finally block. GetPageCount supplies the page total for range and whole-document
 * modes, and ParseRange turns text such as "1-3,5" into a sorted list of distinct page numbers.
 * The paths are then handed to SplitOptions and Splitter.Process, and a one-line summary of the
 * results is printed.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Cyrovex.Split;

public class SplitService
{
    /// <summary>
    /// The mode is chosen in a fixed order: a positive page wins over range, range wins over
    /// outputFolder, and outputFile alone yields only the first page. Each "[N]" in savePattern
    /// becomes the page number.
    /// </summary>
    public void Execute(string inputFile, string outputFile = null, string outputFolder = null, 
        int page = 0, string range = null, string savePattern = "split_[N].pdf")
    {
        if (string.IsNullOrWhiteSpace(inputFile))
            throw new ArgumentException("Input file path cannot be empty", nameof(inputFile));
            
        if (!File.Exists(inputFile))
            throw new FileNotFoundException("Input PDF file not found", inputFile);
            
        // The split fills output i with page i: pages not asked for go to a scratch folder.
        string scratch = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        string[] outputFiles;
        if (page > 0)
        {
            // Extract single page
            if (string.IsNullOrWhiteSpace(outputFile))
                throw new ArgumentException("Output file must be specified for single page extraction", nameof(outputFile));
                
            // For page = 3 this gives [scratch/1.pdf, scratch/2.pdf, outputFile], and the list
            // stops at the requested page.
            outputFiles = Enumerable.Range(1, page).Select(p => p == page ? outputFile : Path.Combine(scratch, $"{p}.pdf")).ToArray();
        }
        else if (!string.IsNullOrWhiteSpace(range))
        {
            // Extract range of pages
            if (string.IsNullOrWhiteSpace(outputFolder))
                throw new ArgumentException("Output folder must be specified for range extraction", nameof(outputFolder));
                
            // For range "2,4" the pages are [2,4], so the paths are scratch/1.pdf,
            // folder/split_2.pdf, scratch/3.pdf and folder/split_4.pdf.
            var pagesToExtract = ParseRange(range, GetPageCount(inputFile));
            outputFiles = Enumerable.Range(1, pagesToExtract.Max()).Select(p => pagesToExtract.Contains(p)
                ? Path.Combine(outputFolder, savePattern.Replace("[N]", p.ToString())) : Path.Combine(scratch, $"{p}.pdf")).ToArray();
        }
        else if (!string.IsNullOrWhiteSpace(outputFolder))
        {
            // Split all pages
            int pageCount = GetPageCount(inputFile);
            outputFiles = Enumerable.Range(1, pageCount)
                .Select(p => Path.Combine(outputFolder, savePattern.Replace("[N]", p.ToString()))).ToArray();
        }
        else if (!string.IsNullOrWhiteSpace(outputFile))
        {
            // Extract first page
            outputFiles = new[] { outputFile };
        }
        else
        {
            // Reached only when page is not positive and range, outputFolder and outputFile are
            // all blank.
            throw new ArgumentException("Either outputFile or outputFolder must be specified");
        }
        
        // Process the split operation
        var options = new SplitOptions
        {
            CloseInputStreams = true,
            CloseOutputStreams = true
        };
        
        try
        {
            // Add input file
            options.AddInput(new FileDataSource(inputFile));
            
            // Ensure output directories exist and add output files
            foreach (var file in outputFiles)
            {
                // The scratch folder is created here the first time one of its paths comes up.
                var directory = Path.GetDirectoryName(file);
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                options.AddOutput(new FileDataSource(file));
            }
            
            // Run the split process
            var results = Splitter.Process(options);
            
            Console.WriteLine("PDF split operation completed with results:");
            Console.WriteLine(String.Join("|", results.ResultCollection
                .Select(r => $"string:{r.IsString}:stream:{r.IsStream}:file:{r.IsFile}")));
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"Error splitting PDF: {ex.Message}");
            // Rethrowing after logging keeps the original exception and stack for the caller.
            throw;
        }
        finally
        {
            // The scratch folder exists only if some page was routed there, and the check stops
            // Delete from throwing in whole-document mode.
            if (Directory.Exists(scratch)) Directory.Delete(scratch, true);
        }
    }
    
    private int GetPageCount(string pdfPath)
    {
        var extractOptions = new ExtractTextOptions(TextFormattingMode.Raw);
        extractOptions.AddInput(new FileDataSource(pdfPath));
        // The page count is taken as the number of entries that raw text extraction returns for
        // the file.
        return PdfExtractor.Extract(extractOptions).ResultCollection.Count;
    }
    
    private List<int> ParseRange(string range, int maxPages)
    {
        var pages = new List<int>();
        
        // Split by comma for multiple ranges
        var ranges = range.Split(',');
        
        foreach (var r in ranges)
        {
            if (r.Contains("-"))
            {
                // Range format: start-end
                var parts = r.Split('-');
                // "5-" splits into ["5", ""] and "1-2-3" into three parts, and both fail here. A
                // comma-separated part that is empty, as in "1,,2", is rejected further down as an
                // invalid page number.
                if (parts.Length != 2 || !int.TryParse(parts[0], out int start) || !int.TryParse(parts[1], out int end))
                {
                    throw new ArgumentException($"Invalid range format: {r}");
                }
                
                // A range must lie within 1..maxPages and must not run backward. "3-3" is valid
                // and yields the single page 3.
                if (start < 1 || end > maxPages || start > end)
                {
                    throw new ArgumentException($"Invalid page range: {r}. Document has {maxPages} pages.");
                }
                
                pages.AddRange(Enumerable.Range(start, end - start + 1));
            }
            else
            {
                // Single page format
                if (!int.TryParse(r, out int page) || page < 1 || page > maxPages)
                {
                    throw new ArgumentException($"Invalid page number: {r}. Document has {maxPages} pages.");
                }
                
                pages.Add(page);
            }
        }
        
        // Removing duplicates and sorting turns "3,1-3" into [1,2,3], so the caller's Max() gives
        // the last page needed.
        return pages.Distinct().OrderBy(x => x).ToList();
    }
}
