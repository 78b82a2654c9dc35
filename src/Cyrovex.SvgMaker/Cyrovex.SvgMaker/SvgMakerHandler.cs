/*
 * Runs one SVG generation task. It prepares the task output directory, checks the query, calls
 * SvgMakerService, and records the outcome through AfterActionWriter and StatusReporter at
 * progress 5, 20 and 100, or 0 on error. Failures inside the generation block become an error
 * marker and an error report instead of being rethrown.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Cyrovex.Plugin.Shared;

namespace Cyrovex.SvgMaker;

public static class SvgMakerHandler
{
    public static async Task ExecuteAsync(string taskId, SvgMakerJobOptions opts, CancellationToken ct)
    {
        PluginEnvironment.TaskInputDir(taskId);
        var outputDir = PluginEnvironment.TaskOutputDir(taskId);
        // Created before any marker is written, because both the error and the success paths write
        // into it.
        Directory.CreateDirectory(outputDir);

        StatusReporter.Report(taskId, 5, "starting");

        var query = opts.Query;
        // For example, 0 becomes 1 and 9 becomes 5.
        var maxIterations = Math.Clamp(opts.MaxIterations, 1, 5);
        // An empty query stops the task before any generation starts.
        if (string.IsNullOrEmpty(query))
        {
            await AfterActionWriter.WriteErrorAsync(taskId, outputDir, "Query parameter is required");
            StatusReporter.Report(taskId, 0, "error", isError: true, error: "Missing query");
            return;
        }

        StatusReporter.Report(taskId, 20, "generating SVG");
        try
        {
            var svgFilePaths = await new SvgMakerService().ExecuteAsync(outputDir, query, maxIterations, opts.PreviousSvgContext, ct);
            // Маркер = метаданные + фактические имена файлов; сами SVG лежат в outputDir рядом.
            await AfterActionWriter.WriteMultipleAsync(taskId, outputDir,
                svgFilePaths.Select(Path.GetFileName).ToArray()!);
        }
        catch (Exception ex)
        {
            await AfterActionWriter.WriteErrorAsync(taskId, outputDir, ex.Message);
            StatusReporter.Report(taskId, 0, "error", isError: true, error: ex.Message);
            return;
        }

        // Reached only on success, since both error paths return earlier.
        StatusReporter.Report(taskId, 100, "done", isComplete: true);
    }
}
