/*
 * Overwrites status.json in the task's output folder with a snapshot of the step, percent, flags
 * and a UTC timestamp, so pollers see only the latest call. Any failure is swallowed, including an
 * id that TaskOutputDir rejects.
 */
using System;
using System.IO;
using System.Text.Json;

namespace Cyrovex.Plugin.Shared;

/// <summary>
/// Writes status.json alongside the task output for poll-based progress reporting.
/// </summary>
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

            // The anonymous members' names become the JSON keys as written, e.g.
            // "progressPercent".
            var status = new
            {
                taskId,
                step,
                progressPercent,
                isComplete,
                isError,
                error,
                updatedUtc = DateTime.UtcNow,
            };

            File.WriteAllText(
                Path.Combine(outputDir, "status.json"),
                JsonSerializer.Serialize(status));
        }
        catch
        {
            // Status writes must never fail the task
        }
    }
}
