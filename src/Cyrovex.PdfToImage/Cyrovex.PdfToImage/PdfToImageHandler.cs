/*
 * Renders the pages of the task's PDFs to images through PdfToImageService, passing the format,
 * resolution and page range from PdfToImageJobOptions. The service returns the output paths, which
 * become a single-file or multi-file success marker. Any exception becomes an error marker with
 * status 0; otherwise status ends at 100.
 */
using Cyrovex.Plugin.Shared;

namespace Cyrovex.PdfToImage;

public sealed class PdfToImageJobOptions
{
    [CliOption("output-format", Help = "Image format: png | jpeg | tiff (default 'png').")]
    public string OutputFormat { get; set; } = "png";

    [CliOption("resolution", Help = "Resolution in dpi (default 150).")]
    public int Resolution { get; set; } = 150;

    [CliOption("first-page", Help = "First page to render (default 1).")]
    public int FirstPage { get; set; } = 1;

    [CliOption("last-page", Help = "Last page to render; 0 = to the end (default 0).")]
    public int LastPage { get; set; } = 0;
}

public static class PdfToImageHandler
{
    public static async Task ExecuteAsync(string taskId, PdfToImageJobOptions opts, CancellationToken ct)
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

        StatusReporter.Report(taskId, 20, "rendering pages");

        try
        {
            // All PDFs go to the service in a single call. No range check is made here, so
            // FirstPage, LastPage, Resolution and OutputFormat reach the service exactly as given.
            var outputs = new PdfToImageService().Execute(pdfs, outputDir, opts.OutputFormat, opts.Resolution, opts.FirstPage, opts.LastPage);
            // Exactly one returned path gives a single-file marker. Any other count, zero
            // included, gives a multi-file marker, with an empty ResultFileName when there are no
            // paths.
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
