/*
 * Runs one extract-metadata task. It resolves the task's input and output folders and requires at
 * least one top-level input file. ExtractMetadataService then writes metadata.json, and the
 * outcome is recorded with AfterActionWriter and progress with StatusReporter. Both writers put
 * their files into the task output folder, so that folder is created first.
 */
using Cyrovex.Plugin.Shared;

namespace Cyrovex.ExtractMetadata;

/// <summary>
/// Plain-CLI options for extract-metadata. No --input/--output flags are needed:
/// the host materializes inputs into PluginEnvironment.TaskInputDir(taskId) and
/// writes all results into PluginEnvironment.TaskOutputDir(taskId).
/// </summary>
public sealed class ExtractMetadataJobOptions
{
}

public static class ExtractMetadataHandler
{
    public static async Task ExecuteAsync(string taskId, ExtractMetadataJobOptions opts, CancellationToken ct)
    {
        var inputDir  = PluginEnvironment.TaskInputDir(taskId);
        var outputDir = PluginEnvironment.TaskOutputDir(taskId);
        Directory.CreateDirectory(outputDir);

        StatusReporter.Report(taskId, 5, "starting");

        // Only files directly in the input folder are read, and subfolders are ignored. A missing
        // input folder throws here, before the try, so it reaches the caller instead of becoming
        // an error result.
        var files = Directory.GetFiles(inputDir, "*", SearchOption.TopDirectoryOnly);
        if (files.Length == 0)
        {
            await AfterActionWriter.WriteErrorAsync(taskId, outputDir, $"No input files found in: {inputDir}");
            StatusReporter.Report(taskId, 0, "error", isError: true, error: "No input files");
            return;
        }

        StatusReporter.Report(taskId, 20, "extracting metadata");

        try
        {
            var outputFile = await new ExtractMetadataService().ExecuteAsync(files, outputDir);
            await AfterActionWriter.WriteSuccessAsync(taskId, outputDir, Path.GetFileName(outputFile));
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
