using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Cyrovex.Split;

public class SplitService
{
    public void Execute(string inputFile, string outputFile = null, string outputFolder = null, 
        int page = 0, string range = null, string savePattern = "split_[N].pdf")
    {
        if (string.IsNullOrWhiteSpace(inputFile))
            throw new ArgumentException("Input file path cannot be empty", nameof(inputFile));
            
        if (!File.Exists(inputFile))
            throw new FileNotFoundException("Input PDF file not found", inputFile);
            
        string[] outputFiles;
        if (page > 0)
        {
            // Extract single page
            if (string.IsNullOrWhiteSpace(outputFile))
                throw new ArgumentException("Output file must be specified for single page extraction", nameof(outputFile));
                
            outputFiles = new[] { outputFile };
        }
        else if (!string.IsNullOrWhiteSpace(range))
        {
            // Extract range of pages
            if (string.IsNullOrWhiteSpace(outputFolder))
                throw new ArgumentException("Output folder must be specified for range extraction", nameof(outputFolder));
                
            var pagesToExtract = ParseRange(range, GetPageCount(inputFile));
            outputFiles = pagesToExtract.Select(p => Path.Combine(outputFolder, savePattern.Replace("[N]", p.ToString()))).ToArray();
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
                .Select(or => $"string:{or.IsString}:stream:{or.IsStream}:file:{or.IsFile}")));
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"Error splitting PDF: {ex.Message}");
            throw;
        }
    }
    
    private int GetPageCount(string pdfPath)
    {
        using (var fileStream = new FileStream(pdfPath, FileMode.Open, FileAccess.Read))
        using (var streamReader = new StreamReader(fileStream))
        {
            string line;
            bool foundTrailer = false;
            bool foundRootPagesRef = false;
            long rootPagesObjNum = -1;
            
            // First, scan for the trailer dictionary that references the root pages object
            while ((line = streamReader.ReadLine()) != null)
            {
                if (line.Contains("trailer"))
                {
                    foundTrailer = true;
                }
                else if (foundTrailer && line.Contains("/Pages "))
                {
                    var parts = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length >= 3 && parts[0] == "/Pages".Trim())
                    {
                        rootPagesObjNum = long.Parse(parts[1]);
                        foundRootPagesRef = true;
                        break;
                    }
                }
            }
            
            if (!foundRootPagesRef)
            {
                throw new InvalidOperationException("Could not find root pages object in PDF");
            }
            
            // Reset to the beginning
            fileStream.Seek(0, SeekOrigin.Begin);
            streamReader.DiscardBufferedData();
            
            // Now scan for the root pages object
            bool foundPagesObj = false;
            string objectHeader = $"{rootPagesObjNum} 0 obj";
            
            while ((line = streamReader.ReadLine()) != null)
            {
                if (line.Contains(objectHeader))
                {
                    foundPagesObj = true;
                }
                else
                {
                    if (foundPagesObj && line.Contains("/Count "))
                    {
                        int countStart = line.IndexOf("/Count ") + "/Count ".Length;
                        int countEnd = line.IndexOfAny(new[] { ' ', '/', '>' }, countStart);
                        if (countEnd == -1) countEnd = line.Length;
                        
                        string countStr = line.Substring(countStart, countEnd - countStart).Trim();
                        if (int.TryParse(countStr, out int count))
                        {
                            return count;
                        }
                    }
                    if (foundPagesObj && line.Contains("endobj"))
                    {
                        break;
                    }
                }
            }
            
            throw new InvalidOperationException("Could not determine page count from PDF structure");
        }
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
                if (parts.Length != 2 || !int.TryParse(parts[0], out int start) || !int.TryParse(parts[1], out int end))
                {
                    throw new ArgumentException($"Invalid range format: {r}");
                }
                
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
        
        return pages.Distinct().OrderBy(x => x).ToList();
    }
}
