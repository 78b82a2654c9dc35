/*
 * Runs one HTML-to-PDF task: it picks an input file from the task's input folder and converts it
 * to output.pdf in the task's output folder. Progress goes through StatusReporter at 5, 20, 90 and
 * 100 percent. An empty input folder or a conversion exception writes the error result file,
 * reports progress 0 with the error, and returns normally. The success result file is written only
 * after conversion has finished.
 */
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Cyrovex.Plugin.Shared;

namespace Cyrovex.HtmlToPdf;

public static class HtmlToPdfHandler
{
    public static async Task ExecuteAsync(
        string taskId,
        HtmlToPdfJobOptions opts,
        CancellationToken ct)
    {
        var inputDir = PluginEnvironment.TaskInputDir(taskId);
        var outputDir = PluginEnvironment.TaskOutputDir(taskId);
        Directory.CreateDirectory(outputDir);

        StatusReporter.Report(taskId, 5, "starting");

        // If the input folder does not exist, GetFiles throws here and the exception leaves this
        // method before any result file is written.
        var htmlFiles = Directory
            .GetFiles(inputDir, "*.html", SearchOption.TopDirectoryOnly)
            .Concat(Directory.GetFiles(inputDir, "*.htm", SearchOption.TopDirectoryOnly))
            .ToArray();

        // When no .html or .htm file exists, any top-level file becomes a candidate, e.g. a lone
        // page.txt.
        var files = htmlFiles.Length > 0
            ? htmlFiles
            : Directory.GetFiles(inputDir, "*", SearchOption.TopDirectoryOnly);

        if (files.Length == 0)
        {
            await AfterActionWriter.WriteErrorAsync(taskId, outputDir, $"No input files found in: {inputDir}");
            StatusReporter.Report(taskId, 0, "error", isError: true, error: "No input files");
            return;
        }

        // Only the first candidate is converted; any other input files are ignored.
        var inputFile = files[0];
        var outputFile = Path.Combine(outputDir, "output.pdf");

        StatusReporter.Report(taskId, 20, "converting");

        try
        {
            new HtmlToPdfService().Execute(inputFile, outputFile);
        }
        catch (Exception ex)
        {
            await AfterActionWriter.WriteErrorAsync(taskId, outputDir, ex.Message);
            StatusReporter.Report(taskId, 0, "error", isError: true, error: ex.Message);
            return;
        }

        StatusReporter.Report(taskId, 90, "finalizing");
        await AfterActionWriter.WriteSuccessAsync(taskId, outputDir, "output.pdf");
        StatusReporter.Report(taskId, 100, "done", isComplete: true);
    }
}
