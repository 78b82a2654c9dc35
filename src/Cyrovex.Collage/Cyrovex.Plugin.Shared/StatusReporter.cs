/*
 * Overwrites status.json in the task's output folder with the latest step, percent, completion and
 * error flags, plus a UTC timestamp.
 */
namespace Cyrovex.Plugin.Shared;

public static class StatusReporter
{
    public static void Report(string taskId, double progressPercent, string step,
        bool isComplete = false, bool isError = false, string? error = null)
    {
        // Every failure, including a task id rejected by TaskOutputDir, is swallowed, so a report
        // call never throws.
        try
        {
            var outDir = PluginEnvironment.TaskOutputDir(taskId);
            Directory.CreateDirectory(outDir);
            var status = new
            {
                TaskId = taskId,
                Step = step,
                ProgressPercent = progressPercent,
                IsComplete = isComplete,
                IsError = isError,
                Error = error,
                Timestamp = DateTime.UtcNow
            };
            File.WriteAllText(Path.Combine(outDir, "status.json"),
                System.Text.Json.JsonSerializer.Serialize(status));
        }
        catch { /* reporting must never break the task */ }
    }
}
