/*
 * Builds a JSON list with one entry per input file, holding its name, its byte size and a
 * PageCount taken from the count of the extraction result. It writes the list indented to
 * metadata.json in the output folder and returns that path.
 */
using System.Text.Json;

namespace Cyrovex.ExtractMetadata;

public class ExtractMetadataService
{
    public async Task<string> ExecuteAsync(string[] inputFiles, string outputDir)
    {
        var metadata = new List<Dictionary<string, string>>();

        foreach (var inputFile in inputFiles)
        {
            var fileMetadata = new Dictionary<string, string>();
            var fileName = Path.GetFileName(inputFile);
            fileMetadata["FileName"] = fileName;
            fileMetadata["FileSize"] = new FileInfo(inputFile).Length.ToString();
            // A file that fails extraction still gets an entry, with the exception message under
            // Error instead of PageCount, so one bad file does not stop the rest.
            try
            {
                var extractTextOptions = new ExtractTextOptions(TextFormattingMode.Raw);
                extractTextOptions.AddInput(new FileDataSource(inputFile));
                var extractResult = PdfExtractor.Extract(extractTextOptions);
                fileMetadata["PageCount"] = extractResult.ResultCollection.Count.ToString();
            }
            catch (Exception ex)
            {
                fileMetadata["Error"] = ex.Message;
            }
            metadata.Add(fileMetadata);
        }

        var outputFile = Path.Combine(outputDir, "metadata.json");
        var json = JsonSerializer.Serialize(metadata, new JsonSerializerOptions { WriteIndented = true });
        await File.WriteAllTextAsync(outputFile, json);

        return outputFile;
    }
}
