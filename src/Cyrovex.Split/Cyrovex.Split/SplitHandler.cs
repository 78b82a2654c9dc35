/*
 * Runs one split task. It takes the first PDF from the task's input folder, calls SplitService on
 * it, then records the PDFs left in the task's output folder through AfterActionWriter. Progress
 * goes to status.json at 5, 20, 85 and 100 percent. Each failure path writes an error AfterAction
 * file first, then reports status 0 with isError, and returns without throwing for those cases.
 */
using System.Linq;
using Cyrovex.Plugin.Shared;

namespace Cyrovex.Split;

public static class SplitHandler
{
    public static async Task ExecuteAsync(string taskId, SplitJobOptions opts, CancellationToken ct)
    {
        var inputDir = PluginEnvironment.TaskInputDir(taskId);
        var outputDir = PluginEnvironment.TaskOutputDir(taskId);
        Directory.CreateDirectory(outputDir);

        StatusReporter.Report(taskId, progressPercent: 5, step: "starting");

        // Find the uploaded PDF
        var pdfs = Directory.GetFiles(inputDir, "*.pdf", SearchOption.TopDirectoryOnly);
        // An empty input folder is reported as a task error rather than thrown, so the pool still
        // replies DONE for this task.
        if (pdfs.Length == 0)
        {
            await AfterActionWriter.WriteErrorAsync(taskId, outputDir,
                $"No PDF files found in input directory: {inputDir}");
            StatusReporter.Report(taskId, progressPercent: 0, step: "error", isError: true, error: "No input PDF files");
            return;
        }

        // Only the first match is split; any further input PDFs are ignored.
        var inputPath = pdfs[0];

        StatusReporter.Report(taskId, progressPercent: 20, step: "splitting");

        // Run the split
        try
        {
            // A page file path is built only when Page is positive. For Page 3 with the default
            // pattern, it becomes "split_3.pdf" in the output folder; otherwise null is passed.
            var pageFile = opts.Page > 0 ? Path.Combine(outputDir, opts.SavePattern.Replace("[N]", opts.Page.ToString())) : null;
            new SplitService().Execute(inputPath, pageFile, outputDir, opts.Page, opts.Range, opts.SavePattern);
        }
        catch (Exception ex)
        {
            await AfterActionWriter.WriteErrorAsync(taskId, outputDir, ex.Message);
            StatusReporter.Report(taskId, progressPercent: 0, step: "error", isError: true, error: ex.Message);
            return;
        }

        StatusReporter.Report(taskId, progressPercent: 85, step: "finalizing");

        // Collect outputs
        var outputFiles = Directory.GetFiles(outputDir, "*.pdf", SearchOption.TopDirectoryOnly)
            .Select(f => Path.GetFileName(f))
            .ToArray();

        // The count covers every PDF in the output folder, including any left there before this
        // run.
        if (outputFiles.Length == 0)
        {
            await AfterActionWriter.WriteErrorAsync(taskId, outputDir,
                "Split completed but no output PDF files were created");
            StatusReporter.Report(taskId, progressPercent: 0, step: "error", isError: true, error: "No output files produced");
            return;
        }

        // A single file is recorded as one download; two or more are recorded as a zip list, with
        // the first name as ResultFileName.
        if (outputFiles.Length == 1)
            await AfterActionWriter.WriteSuccessAsync(taskId, outputDir, outputFiles[0]);
        else
            await AfterActionWriter.WriteMultipleAsync(taskId, outputDir, outputFiles);

        StatusReporter.Report(taskId, progressPercent: 100, step: "done", isComplete: true);
    }
}
