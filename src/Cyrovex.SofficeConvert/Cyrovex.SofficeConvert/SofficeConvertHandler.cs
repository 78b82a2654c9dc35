/*
 * Runs one conversion task: converts the files in the task's input folder into its output folder
 * through SofficeConvertService, then records the outcome with AfterActionWriter and status.json,
 * reaching 5, 20 and 100 percent on success and 0 with isError on failure.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Cyrovex.Plugin.Shared;

namespace Cyrovex.SofficeConvert;

public static class SofficeConvertHandler
{
    public static async Task ExecuteAsync(string taskId, SofficeConvertJobOptions opts, CancellationToken ct)
    {
        var inputDir = PluginEnvironment.TaskInputDir(taskId);
        var outputDir = PluginEnvironment.TaskOutputDir(taskId);
        Directory.CreateDirectory(outputDir);

        StatusReporter.Report(taskId, 5, "starting");

        // Takes only top-level files and leaves out names ending in .json in any case; this runs
        // outside the try, so a missing input folder propagates instead of writing an error
        // record.
        var inputFiles = Directory.GetFiles(inputDir, "*", SearchOption.TopDirectoryOnly)
            .Where(f => !f.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            .ToArray();

        if (inputFiles.Length == 0)
        {
            await AfterActionWriter.WriteErrorAsync(taskId, outputDir, "No input files found");
            StatusReporter.Report(taskId, 0, "error", isError: true, error: "No input files");
            return;
        }

        var outputFormat = opts.OutputFormat;
        StatusReporter.Report(taskId, 20, "converting to " + outputFormat);
        try
        {
            var results = await new SofficeConvertService()
                .ExecuteAsync(inputFiles, outputDir, outputFormat, opts.InputFilter, ct);

            // Zero results also take the multiple-files branch, so a conversion that produced
            // nothing is recorded as a success with an empty list.
            if (results.Length == 1)
                await AfterActionWriter.WriteSuccessAsync(taskId, outputDir,
                    Path.GetFileName(results[0]));
            else
                await AfterActionWriter.WriteMultipleAsync(taskId, outputDir,
                    results.Select(Path.GetFileName).ToArray()!);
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
