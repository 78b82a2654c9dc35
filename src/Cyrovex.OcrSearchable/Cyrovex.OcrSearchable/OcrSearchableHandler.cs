/*
 * Makes a searchable PDF from each PDF at the top level of the task's input folder. It calls
 * OcrSearchableService once per file, using one shared service instance and the same options.
 * Status goes 5, 20, then 100 on success, or 0 on failure, and the final marker lists the returned
 * outputs.
 */
using Cyrovex.Plugin.Shared;

namespace Cyrovex.OcrSearchable;

public sealed class OcrSearchableJobOptions
{
    [CliOption("language", Help = "Tesseract language code (default 'eng').")]
    public string Language { get; set; } = "eng";

    [CliOption("remove-scanned-images", Help = "Drop the scanned page images from the result.")]
    public bool RemoveScannedImages { get; set; }
}

public static class OcrSearchableHandler
{
    public static async Task ExecuteAsync(string taskId, OcrSearchableJobOptions opts, CancellationToken ct)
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

        StatusReporter.Report(taskId, 20, "running OCR");

        try
        {
            var service = new OcrSearchableService();
            // ToArray forces every call here, one file after another. If one file throws, the
            // later files are skipped and only an error marker is written.
            var outputs = pdfs.Select(pdf => service.Execute(pdf, outputDir, opts.Language, opts.RemoveScannedImages)).ToArray();
            if (outputs.Length == 1)
                await AfterActionWriter.WriteSuccessAsync(taskId, outputDir, Path.GetFileName(outputs[0]));
            else
                await AfterActionWriter.WriteMultipleAsync(taskId, outputDir, outputs.Select(Path.GetFileName).ToArray());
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
