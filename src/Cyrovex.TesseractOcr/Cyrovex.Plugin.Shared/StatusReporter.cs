using System.Text.Json;
namespace Cyrovex.Plugin.Shared;

/// <summary>Best-effort status.json writer used for progress reporting.</summary>
public static class StatusReporter
{
    public static void Report(string taskId, double progressPercent, string step, bool isComplete = false, bool isError = false, string? error = null)
    {
        try
        {
            // An invalid task id throws here, and the catch below swallows that too, so nothing is
            // written.
            var dir = PluginEnvironment.TaskOutputDir(taskId);
            Directory.CreateDirectory(dir);
            var status = new { taskId, step, progressPercent, isComplete, isError, error, updatedUtc = DateTime.UtcNow };
            // Each call overwrites the file, so only the latest status is kept.
            File.WriteAllText(Path.Combine(dir, "status.json"), JsonSerializer.Serialize(status));
        }
        catch { /* status is advisory; never fail a job over it */ }
    }
}
