using System.Text.Json;

namespace Cyrovex.Plugin.Shared;

/// <summary>
/// Writes a coarse progress status.json into the task output dir. A write failure
/// never fails the job.
/// </summary>
public static class StatusReporter
{
    public static void Report(string taskId, double progressPercent, string step,
        bool isComplete = false, bool isError = false, string? error = null)
    {
        try
        {
            // An invalid task id throws here and is swallowed, so no status is written.
            var dir = PluginEnvironment.TaskOutputDir(taskId);
            Directory.CreateDirectory(dir);

            // The anonymous member names become the JSON keys exactly as written.
            var json = JsonSerializer.Serialize(new
            {
                taskId,
                step,
                progressPercent,
                isComplete,
                isError,
                error,
                reportedAt = DateTime.UtcNow,
            });

            // Each call overwrites the file, so only the latest report survives.
            File.WriteAllText(Path.Combine(dir, "status.json"), json);
        }
        catch
        {
            // Progress reporting is best-effort.
        }
    }
}
