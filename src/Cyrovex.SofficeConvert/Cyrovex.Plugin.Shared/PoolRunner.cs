using System;
using System.Threading;
using System.Threading.Tasks;

namespace Cyrovex.Plugin.Shared;

/// <summary>
/// Long-running pool mode. Signals READY once with no task_id, then loops
/// waiting for "taskId base64" lines on stdin.
///
/// Protocol (stdin):  "task-42 BASE64ENCODEDJOB"
/// Protocol (stdout): "READY"
///                    "DONE:task-42"
///                    "FAIL:task-42:message"
///
/// The singleton READY signal lives here; handlers are never aware of it.
/// The callback receives (taskId, base64, ct) for each line.
/// </summary>
public static class PoolRunner
{
    public static async Task RunAsync(
        Func<string, string, CancellationToken, Task> processAsync,
        CancellationToken ct = default)
    {
        // READY is flushed before any read so the parent knows it can start sending lines.
        await Console.Out.WriteLineAsync("READY");
        await Console.Out.FlushAsync(ct);

        while (!ct.IsCancellationRequested)
        {
            string line;
            try
            {
                line = await Console.In.ReadLineAsync(ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            if (line == null) break; // stdin closed — pool done

            var sep = line.IndexOf(' ');
            // sep < 1 also rejects a leading space, which would give an empty task id.
            if (sep < 1)
            {
                Console.Error.WriteLine($"[pool] malformed line (no space): {line}");
                continue;
            }

            var taskId = line[..sep];
            var base64 = line[(sep + 1)..];

            try
            {
                await processAsync(taskId, base64, ct);
                // DONE is written only when processAsync returns without throwing.
                Console.WriteLine($"DONE:{taskId}");
            }
            catch (Exception ex)
            {
                // Sanitize message: no newlines, no colons
                var msg = ex.Message.Replace('\n', ' ').Replace('\r', ' ').Replace(':', '_');
                // Colons and newlines are replaced so the reply stays one line, e.g. "a:b" becomes
                // "a_b".
                Console.WriteLine($"FAIL:{taskId}:{msg}");
                Console.Error.WriteLine($"[pool] task {taskId} FAILED: {ex}");
            }
            finally
            {
                // The flush sits in finally so each reply reaches the parent whether the task
                // succeeded or failed.
                await Console.Out.FlushAsync(ct);
            }
        }
    }
}
