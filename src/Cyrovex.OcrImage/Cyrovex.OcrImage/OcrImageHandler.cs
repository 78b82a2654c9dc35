/*
 * Runs OCR over a task's image files. It picks files by extension from the top level of the input
 * folder, sorts them, and passes them with the language and single-output flag to OcrImageService.
 * The service's output files become a single-file or multi-file success marker, and any exception
 * becomes an error marker. Status goes 5, 20, then 100, or 0 on failure.
 */
using Cyrovex.Plugin.Shared;

namespace Cyrovex.OcrImage;

public sealed class OcrImageJobOptions
{
    [CliOption("language", Help = "Tesseract language code (default 'eng').")]
    public string Language { get; set; } = "eng";

    [CliOption("output-to-single", Help = "Write all texts into one ocr_result.txt.")]
    public bool OutputToSingle { get; set; }
}

public static class OcrImageHandler
{
    public static async Task ExecuteAsync(string taskId, OcrImageJobOptions opts, CancellationToken ct)
    {
        var inputDir = PluginEnvironment.TaskInputDir(taskId);
        var outputDir = PluginEnvironment.TaskOutputDir(taskId);
        Directory.CreateDirectory(outputDir);

        StatusReporter.Report(taskId, 5, "starting");

        // The comparer makes the extension test case-insensitive, so photo.JPG is taken like
        // photo.jpg. A file without an extension yields an empty string and is skipped.
        var imageExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { ".png", ".jpg", ".jpeg", ".tif", ".tiff", ".bmp", ".gif", ".webp" };
        // Sorting by full path gives the service a fixed order, so a.png is processed before b.png
        // whatever order the folder listing returns.
        var images = Directory.GetFiles(inputDir, "*", SearchOption.TopDirectoryOnly)
            .Where(f => imageExtensions.Contains(Path.GetExtension(f)))
            .OrderBy(f => f)
            .ToArray();

        if (images.Length == 0)
        {
            await AfterActionWriter.WriteErrorAsync(taskId, outputDir, "No image files found");
            StatusReporter.Report(taskId, 0, "error", isError: true, error: "No image files");
            return;
        }

        StatusReporter.Report(taskId, 20, "running tesseract");

        try
        {
            var outputs = await new OcrImageService().ExecuteAsync(images, outputDir, opts.Language, opts.OutputToSingle, ct);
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
