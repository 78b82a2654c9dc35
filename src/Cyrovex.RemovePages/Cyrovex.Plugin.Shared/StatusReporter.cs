using System.Text.Json;

namespace Cyrovex.Plugin.Shared;

/// <summary>
/// Writes a status.json file that the coordinator reads for progress polling.
/// </summary>
public static class StatusReporter
{
    /// <summary>
    /// Writes or updates the status file for progress polling.
    /// </summary>
    public static void Report(
        string taskId,
        double progressPercent,
        string step,
        bool isComplete = false,
        bool isError = false,
        string? error = null)
    {
        // Every failure below, including a failed directory creation, is swallowed.
        try
        {
            // status.json shares the task's output folder with the result files and the task's
            // JSON file.
            string outputDir = PluginEnvironment.TaskOutputDir(taskId);
            Directory.CreateDirectory(outputDir);
            string path = Path.Combine(outputDir, "status.json");
            var status = new
            {
                taskId,
                step,
                progressPercent,
                isComplete,
                isError,
                error,
                timestamp = DateTime.UtcNow,
            };
            // The whole file is rewritten on each call, so only the latest status remains.
            // progressPercent is on a 0–100 scale, e.g. 20 means 20%.
            File.WriteAllText(path, JsonSerializer.Serialize(status));
        }
        catch
        {
            // Status reporting is best-effort; never fail a conversion because of it.
        }
    }
}
