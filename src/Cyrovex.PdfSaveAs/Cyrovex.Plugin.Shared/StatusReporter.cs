using System.Text.Json;

namespace Cyrovex.Plugin.Shared;

/// <summary>
/// Fire-and-forget writer for {taskId}/status.json, the per-task
/// progress feed. Best-effort only:
/// a progress-reporting failure must never fail the conversion.
/// </summary>
public static class StatusReporter
{
    /// <summary>
    /// progressPercent is not range-checked and is written as given.
    /// </summary>
    public static void Report(
        string taskId,
        double progressPercent,
        string step,
        bool isComplete = false,
        bool isError = false,
        string? error = null)
    {
        try
        {
            // Throws for an invalid task id. The catch below swallows that too, so no status is
            // written.
            string outputDir = PluginEnvironment.TaskOutputDir(taskId);
            Directory.CreateDirectory(outputDir);
            var payload = new
            {
                taskId,
                step,
                progressPercent,
                isComplete,
                isError,
                error,
                updatedUtc = DateTime.UtcNow
            };
            string statusPath = Path.Combine(outputDir, "status.json");
            // The whole file is rewritten on each call, so it holds only the latest report.
            File.WriteAllText(statusPath, JsonSerializer.Serialize(payload));
        }
        catch
        {
            // intentionally swallowed — progress UI must not break work
        }
    }
}
