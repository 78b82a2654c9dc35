/*
 * Records a task's latest progress as status.json in its output directory. Each call overwrites
 * the file, so a reader sees only the most recent step, percent and UTC time.
 */
using System.Text.Json;

namespace Cyrovex.Plugin.Shared;

public static class StatusReporter
{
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
            var outputDir = PluginEnvironment.TaskOutputDir(taskId);
            Directory.CreateDirectory(outputDir);

            // Serialized with default options, this anonymous object keeps these camelCase
            // property names as written.
            var status = new
            {
                taskId,
                step,
                progress = progressPercent,
                isComplete,
                isError,
                error,
                updatedAt = DateTime.UtcNow,
            };

            File.WriteAllText(
                Path.Combine(outputDir, "status.json"),
                JsonSerializer.Serialize(status));
        }
        catch
        {
            // Swallow: a status write must never fail the task itself.
        }
    }
}
