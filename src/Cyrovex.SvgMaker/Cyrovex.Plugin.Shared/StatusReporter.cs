using System;
using System.IO;
using System.Text.Json;

namespace Cyrovex.Plugin.Shared;

/// <summary>
/// Прогресс-репортинг наружу воркера: запись <c>output/&lt;taskId&gt;/status.json</c>.
/// </summary>
public static class StatusReporter
{
    /// <param name="error">Человекочитаемая причина terminal-fail (message исключения); пишется в status.json.</param>
    public static void Report(string taskId, double progressPercent, string step,
        bool isComplete = false, bool isError = false, string? error = null)
    {
        try
        {
            // An invalid task id throws here and is swallowed by the catch below like any other
            // failure.
            var dir = PluginEnvironment.TaskOutputDir(taskId);
            Directory.CreateDirectory(dir);
            var status = new
            {
                taskId,
                step,
                progressPercent,
                isComplete,
                isError,
                error,
                timestampUtc = DateTime.UtcNow
            };
            var file = Path.Combine(dir, "status.json");
            // Overwritten on every call, so the file holds only the latest state. Keys keep their
            // declared names, for example "progressPercent".
            File.WriteAllText(file, JsonSerializer.Serialize(status));
        }
        catch
        {
            // прогресс — best-effort, сбой репорта не должен ронять задачу
        }
    }
}
