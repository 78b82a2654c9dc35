using System.Text.Json;

namespace Cyrovex.Plugin.Shared;

/// <summary>Writes <c>status.json</c> to the task output directory.</summary>
public static class StatusReporter
{
    /// <param name="taskId">Task GUID.</param>
    /// <param name="progressPercent">0–100.</param>
    /// <param name="step">Short label shown in the UI.</param>
    public static void Report(string taskId, double progressPercent, string step,
                              bool isComplete = false, bool isError = false, string? error = null)
    {
        // An invalid task id makes TaskOutputDir throw. That is swallowed too, so no status file
        // is written.
        try
        {
            var dir  = PluginEnvironment.TaskOutputDir(taskId);
            Directory.CreateDirectory(dir);
            var file = Path.Combine(dir, "status.json");
            var json = JsonSerializer.Serialize(new { taskId, step, progress = progressPercent,
                                                      isComplete, isError, error, updatedAt = DateTime.UtcNow });
            // The file is rewritten whole on each call, so only the latest state is kept.
            File.WriteAllText(file, json);
        }
        catch { /* best-effort; never crash the processing thread for status reporting */ }
    }
}
