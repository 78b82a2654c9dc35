/*
 * Runs one PDF save-as task: it lists the PDFs in the task's input folder and converts them into
 * its output folder. It then writes the after-action record and reports progress to status.json. A
 * conversion failure becomes an error record, not an exception.
 */
using System;
using System.IO;
using Cyrovex.Plugin.Shared;

namespace Cyrovex.PdfSaveAs;

public static class PdfSaveAsHandler
{
    public static async Task ExecuteAsync(string taskId, PdfSaveAsJobOptions opts, CancellationToken ct)
    {
        string inputDir = PluginEnvironment.TaskInputDir(taskId);
        string outputDir = PluginEnvironment.TaskOutputDir(taskId);
        Directory.CreateDirectory(outputDir);

        StatusReporter.Report(taskId, 5, "starting");

        var pdfs = Directory.GetFiles(inputDir, "*.pdf", SearchOption.TopDirectoryOnly);
        if (pdfs.Length == 0)
        {
            await AfterActionWriter.WriteErrorAsync(taskId, outputDir, "No PDF files found");
            StatusReporter.Report(taskId, 0, "error", isError: true, error: "No PDF files");
            return;
        }

        // Output-type only wins while the format is still "docx": docx plus "rtf" gives "rtf", and
        // any other format ignores output-type.
        string fmt = opts.OutputFormat == "docx" && !string.IsNullOrEmpty(opts.OutputType)
            ? opts.OutputType
            : opts.OutputFormat;

        StatusReporter.Report(taskId, 20, $"converting to {fmt}");

        try
        {
            var outputPaths = new PdfSaveAsService().Execute(pdfs, outputDir, fmt, opts.ExtractOcrSublayerOnly);

            // Zero or several outputs use the multiple-file record; zero leaves ResultFileName
            // empty.
            if (outputPaths.Length == 1)
                await AfterActionWriter.WriteSuccessAsync(taskId, outputDir, Path.GetFileName(outputPaths[0]));
            else
                await AfterActionWriter.WriteMultipleAsync(taskId, outputDir,
                    outputPaths.Select(p => Path.GetFileName(p)).ToArray());
        }
        catch (Exception ex)
        {
            // Returning here keeps the final 100% "done" report from overwriting the error status.
            await AfterActionWriter.WriteErrorAsync(taskId, outputDir, ex.Message);
            StatusReporter.Report(taskId, 0, "error", isError: true, error: ex.Message);
            return;
        }

        StatusReporter.Report(taskId, 100, "done", isComplete: true);
    }
}
