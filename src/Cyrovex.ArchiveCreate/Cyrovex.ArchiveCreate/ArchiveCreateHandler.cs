/*
 * Runs one archive task: it resolves the task's input and output folders, archives the top-level
 * input files through ArchiveCreateService and records the outcome with AfterActionWriter, while
 * status.json tracks progress at 5, 20 and 100 percent. On the no-input and the failure paths it
 * writes an error record and an isError status, then returns normally instead of throwing, so the
 * host treats the task as finished.
 */
using Cyrovex.Plugin.Shared;

namespace Cyrovex.ArchiveCreate;

/// <summary>
/// CLI options for the archive connector step.
/// </summary>
public sealed class ArchiveCreateJobOptions
{
    [CliOption("output-name", Help = "Archive base file name (default 'archive').")]
    public string OutputName { get; set; } = "archive";

    [CliOption("format", Help = "Archive format, e.g. zip (default 'zip').")]
    public string Format { get; set; } = "zip";
}

public static class ArchiveCreateHandler
{
    public static async Task ExecuteAsync(string taskId, ArchiveCreateJobOptions opts, CancellationToken ct)
    {
        var inputDir = PluginEnvironment.TaskInputDir(taskId);
        var outputDir = PluginEnvironment.TaskOutputDir(taskId);
        Directory.CreateDirectory(outputDir);

        StatusReporter.Report(taskId, 5, "starting");

        // Only files directly in the input folder are taken, and names ending in .json in any
        // letter case are skipped; a missing input folder throws here, outside the try below.
        var inputFiles = Directory.GetFiles(inputDir, "*", SearchOption.TopDirectoryOnly)
            .Where(f => !f.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            .ToArray();

        if (inputFiles.Length == 0)
        {
            await AfterActionWriter.WriteErrorAsync(taskId, outputDir, "No files to archive");
            StatusReporter.Report(taskId, 0, "error", isError: true, error: "No input files");
            return;
        }

        StatusReporter.Report(taskId, 20, "creating archive");

        try
        {
            var resultPath = new ArchiveCreateService().Execute(inputFiles, outputDir, opts.OutputName, opts.Format);
            await AfterActionWriter.WriteSuccessAsync(taskId, outputDir, Path.GetFileName(resultPath));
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
