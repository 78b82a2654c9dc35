using System.Text.Json;

namespace Cyrovex.Plugin.Shared;

/// <summary>
/// Writes the task's status.json into its output directory.
/// </summary>
public static class StatusReporter
{
    /// <summary>
    /// progressPercent is written as given, not clamped. Each call overwrites status.json, so only
    /// the latest report remains.
    /// </summary>
    public static void Report(string taskId, double progressPercent, string step, bool isComplete = false, bool isError = false, string? error = null)
    {
        // a failed status write must never kill the task
        try
        {
            var dir = PluginEnvironment.TaskOutputDir(taskId);
            Directory.CreateDirectory(dir);
            var status = new
            {
                taskId,
                step,
                progress = progressPercent,
                isComplete,
                isError,
                error,
                timestamp = DateTime.UtcNow,
            };
            // JSON names follow the anonymous type's members, e.g. "taskId" and "progress".
            File.WriteAllText(Path.Combine(dir, "status.json"), JsonSerializer.Serialize(status));
        }
        catch
        {
            // swallow — status is best-effort only
        }
    }
}
