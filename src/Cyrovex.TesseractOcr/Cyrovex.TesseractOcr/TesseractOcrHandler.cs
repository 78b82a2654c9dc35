/*
 * Runs one OCR job. It gathers top-level image files from the task's input folder, passes them to
 * TesseractOcrService, and turns the result into an AfterAction record through AfterActionWriter.
 * Progress goes to status.json at 5, 20 and 100 percent. Failures write an error record and return
 * normally instead of throwing.
 */
using System.Linq;
using System.IO;
using System.Collections.Generic;
using Cyrovex.Plugin.Shared;
namespace Cyrovex.TesseractOcr;

/// <summary>Job handler: runs OCR on the image files found in the task's input directory.</summary>
public static class TesseractOcrHandler
{
    public static async Task ExecuteAsync(string taskId, TesseractOcrJobOptions opts, CancellationToken ct)
    {
        var inputDir = PluginEnvironment.TaskInputDir(taskId);
        var outputDir = PluginEnvironment.TaskOutputDir(taskId);
        Directory.CreateDirectory(outputDir);

        StatusReporter.Report(taskId, 5, "starting");

        // Gather input images
        var imageExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { ".png", ".jpg", ".jpeg", ".tif", ".tiff", ".bmp", ".gif", ".webp" };

        // Extensions are matched case-insensitively, and sorting by full path keeps tesseract's
        // run order and the result list stable. A missing input folder throws here, before any
        // record is written.
        var images = Directory.GetFiles(inputDir, "*", SearchOption.TopDirectoryOnly)
            .Where(f => imageExtensions.Contains(Path.GetExtension(f)))
            .OrderBy(f => f)
            .ToArray();

        // An empty folder is recorded as an error without starting tesseract.
        if (images.Length == 0)
        {
            await AfterActionWriter.WriteErrorAsync(taskId, outputDir, "No image files found");
            StatusReporter.Report(taskId, 0, "error", isError: true, error: "No image files");
            return;
        }

        StatusReporter.Report(taskId, 20, "running tesseract");

        try
        {
            var results = await new TesseractOcrService().ExecuteAsync(images, outputDir, opts.Language, opts.OutputMode, ct);

            // Zero produced files fall to WriteMultipleAsync with an empty array, which gives an
            // empty ResultFileName.
            if (results.Length == 1)
                await AfterActionWriter.WriteSuccessAsync(taskId, outputDir, Path.GetFileName(results[0]));
            else
                await AfterActionWriter.WriteMultipleAsync(taskId, outputDir, results.Select(Path.GetFileName).ToArray());
        }
        catch (Exception ex)
        {
            // Cancellation also lands here, because OperationCanceledException is an Exception.
            await AfterActionWriter.WriteErrorAsync(taskId, outputDir, ex.Message);
            StatusReporter.Report(taskId, 0, "error", isError: true, error: ex.Message);
            return;
        }

        StatusReporter.Report(taskId, 100, "done", isComplete: true);
    }
}
