using Cyrovex.Entities.Tasks;
using Cyrovex.Plugin.Shared;

namespace Cyrovex.RemovePages;

/// <summary>
/// Provides methods to handle remove pages job operations processed by the plugin framework.
/// </summary>
public static class RemovePagesHandler
{
    /// <summary>
    /// Executes a remove pages job asynchronously.
    /// </summary>
    /// <param name="taskId">The unique identifier for the task.</param>
    /// <param name="opts">The options specifying which pages to remove.</param>
    /// <param name="ct">A cancellation token to monitor for cancellation requests.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public static async Task ExecuteAsync(string taskId, RemovePagesJobOptions opts, CancellationToken ct)
    {
        string inputDir = PluginEnvironment.TaskInputDir(taskId);
        string outputDir = PluginEnvironment.TaskOutputDir(taskId);
        // The output folder must exist before any error or result file is written there.
        Directory.CreateDirectory(outputDir);

        StatusReporter.Report(taskId, 5, "starting");

        // Only top-level .pdf files are taken. A missing input folder throws here, outside the
        // try, so the exception reaches the host.
        string[] files = Directory.GetFiles(inputDir, "*.pdf", SearchOption.TopDirectoryOnly);
        if (files.Length == 0)
        {
            // The error file is written before the status. Error paths report progress as 0.
            await AfterActionWriter.WriteErrorAsync(taskId, outputDir, "No PDF files found in: " + inputDir);
            StatusReporter.Report(taskId, 0, "error", isError: true, error: "No PDF files");
            return;
        }

        string? removeRangeValue = opts.RemoveRange;
        // Only null or empty is rejected; a whitespace-only range is passed on to the service.
        if (string.IsNullOrEmpty(removeRangeValue))
        {
            await AfterActionWriter.WriteErrorAsync(taskId, outputDir, "RemoveRange parameter is required");
            StatusReporter.Report(taskId, 0, "error", isError: true, error: "Missing RemoveRange");
            return;
        }

        StatusReporter.Report(taskId, 20, "removing pages");

        try
        {
            string[] outputs = new RemovePagesService().Execute(files, outputDir, removeRangeValue);
            // Exactly one output gives a single-result file. Zero outputs take the multi-file path
            // with an empty ResultFileName.
            if (outputs.Length == 1)
            {
                await AfterActionWriter.WriteSuccessAsync(taskId, outputDir, Path.GetFileName(outputs[0]));
            }
            else
            {
                await AfterActionWriter.WriteMultipleAsync(taskId, outputDir, outputs.Select(Path.GetFileName).ToArray());
            }
        }
        catch (Exception ex)
        {
            // The exception is not rethrown, so the handler returns normally; the failure is
            // recorded only in the JSON and status files.
            await AfterActionWriter.WriteErrorAsync(taskId, outputDir, ex.Message);
            StatusReporter.Report(taskId, 0, "error", isError: true, error: ex.Message);
            return;
        }

        // Reached only when the service and the result write both succeeded.
        StatusReporter.Report(taskId, 100, "done", isComplete: true);
    }
}
