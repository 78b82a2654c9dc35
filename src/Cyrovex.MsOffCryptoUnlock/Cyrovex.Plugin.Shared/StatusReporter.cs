/*
 * Overwrites the task's status.json on every call, so only the latest step and percentage remain.
 * Each write also records a UTC timestamp.
 */
using System.Text.Json;

namespace Cyrovex.Plugin.Shared;

/// <summary>
/// Writes progress to {PLUGIN_OUTPUT_DIR}/{taskId}/status.json, which the host's
/// FilesTaskStatusProvider polls into the temp_files progress columns. Never throws.
/// </summary>
public static class StatusReporter
{
    public static void Report(string taskId, double progressPercent, string step,
        bool isComplete = false, bool isError = false, string? error = null)
    {
        try
        {
            var dir = PluginEnvironment.TaskOutputDir(taskId);
            Directory.CreateDirectory(dir);

            // The anonymous-type member names become the JSON keys exactly as written, for example
            // progress and errorMessage.
            var payload = new
            {
                taskId,
                step,
                progress = progressPercent,
                complete = isComplete,
                error = isError,
                errorMessage = error,
                updatedAt = DateTime.UtcNow
            };

            // The whole file is replaced each time, never appended, so readers see a single JSON
            // object.
            File.WriteAllText(Path.Combine(dir, "status.json"), JsonSerializer.Serialize(payload));
        }
        catch
        {
            // Fire-and-forget
        }
    }
}
