using System.Text.Json;

namespace Cyrovex.ExtractMetadata;

public class ExtractMetadataService
{
    public async Task<string> ExecuteAsync(string[] inputFiles, string outputDir)
    {
        var metadata = new List<Dictionary<string, string>>();

        foreach (var inputFile in inputFiles)
        {
            var rd = new Dictionary<string, string>();
            var fileName = Path.GetFileName(inputFile);
            rd["FileName"] = fileName;
            rd["FileSize"] = new FileInfo(inputFile).Length.ToString();
            try
            {
                var extractTextOptions = new ExtractTextOptions(TextFormattingMode.Raw);
                extractTextOptions.AddInput(new FileDataSource(inputFile));
                var text = PdfExtractor.Extract(extractTextOptions);
                var pageCount = text.ResultCollection.Count;
                rd["PageCount"] = pageCount.ToString();
            }
            catch (Exception ex)
            {
                rd["Error"] = ex.Message;
            }
            metadata.Add(rd);
        }

        var outputFile = Path.Combine(outputDir, "metadata.json");
        var json = JsonSerializer.Serialize(metadata, new JsonSerializerOptions { WriteIndented = true });
        await File.WriteAllTextAsync(outputFile, json);

        return outputFile;
    }
}
