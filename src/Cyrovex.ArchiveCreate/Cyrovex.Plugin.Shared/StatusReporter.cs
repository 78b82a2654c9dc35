using System.Text.Json;

namespace Cyrovex.Plugin.Shared;

/// <summary>
/// Best-effort progress reporting for the task viewer. Writes status.json into the
/// task's output dir; failures must never break task execution.
/// </summary>
public static class StatusReporter
{
    public static void Report(string taskId, double progressPercent, string step, bool isComplete = false, bool isError = false, string? error = null)
    {
        try
        {
            // An invalid task id throws here and is swallowed below like any other failure.
            var dir = PluginEnvironment.TaskOutputDir(taskId);
            Directory.CreateDirectory(dir);
            var status = new { taskId, step, progressPercent, isComplete, isError, error, updated = DateTime.UtcNow };
            // The whole file is replaced each call, so only the latest status is kept.
            File.WriteAllText(Path.Combine(dir, "status.json"), JsonSerializer.Serialize(status));
        }
        catch { /* progress is non-critical */ }
    }
}
