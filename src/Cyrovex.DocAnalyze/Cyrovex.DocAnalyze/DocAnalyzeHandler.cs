/*
 * Analyzes a task's PDF and saves the result as indented JSON in doc_analysis.json in the output
 * folder. DocAnalyzeJobOptions has no properties, so the task takes no options. Status goes 5, 20,
 * then 100, or 0 with an error marker when no PDF is found or the analysis throws.
 */
using System.Text.Json;
using Cyrovex.Plugin.Shared;

namespace Cyrovex.DocAnalyze;

public sealed class DocAnalyzeJobOptions
{
}

public static class DocAnalyzeHandler
{
    public static async Task ExecuteAsync(string taskId, DocAnalyzeJobOptions opts, CancellationToken ct)
    {
        var inputDir = PluginEnvironment.TaskInputDir(taskId);
        var outputDir = PluginEnvironment.TaskOutputDir(taskId);
        Directory.CreateDirectory(outputDir);

        StatusReporter.Report(taskId, 5, "starting");

        var pdfs = Directory.GetFiles(inputDir, "*.pdf", SearchOption.TopDirectoryOnly);
        if (pdfs.Length == 0)
        {
            await AfterActionWriter.WriteErrorAsync(taskId, outputDir, $"No PDF files found in: {inputDir}");
            StatusReporter.Report(taskId, 0, "error", isError: true, error: "No PDF files");
            return;
        }

        StatusReporter.Report(taskId, 20, "analyzing");

        try
        {
            // Only pdfs[0] is analyzed and any further PDFs are ignored. Which file comes first
            // follows Directory.GetFiles order, which .NET does not guarantee to be sorted.
            var result = new DocAnalyzeService().Analyze(pdfs[0]);
            var outputFile = Path.Combine(outputDir, "doc_analysis.json");
            await File.WriteAllTextAsync(outputFile, JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true }), ct);
            await AfterActionWriter.WriteSuccessAsync(taskId, outputDir, Path.GetFileName(outputFile));
        }
        catch (Exception ex)
        {
            await AfterActionWriter.WriteErrorAsync(taskId, outputDir, ex.Message);
            StatusReporter.Report(taskId, 0, "error", isError: true, error: ex.Message);
            return;
        }

        StatusReporter.Report(taskId, 100, "done", isComplete: true);
    }
}
