/*
 * Serves tasks over standard input and output: it prints READY, reads lines shaped "taskId base64"
 * and runs each in turn. It replies DONE:taskId or FAIL:taskId:message, and a failing task does
 * not end the loop. It stops at end of input or on cancellation.
 */
namespace Cyrovex.Plugin.Shared;

public static class PoolRunner
{
    public static async Task RunAsync(
        Func<string, string, CancellationToken, Task> processAsync,
        CancellationToken ct = default)
    {
        Console.WriteLine("READY");
        await Console.Out.FlushAsync(ct);

        while (!ct.IsCancellationRequested)
        {
            string? line;
            try { line = await Console.In.ReadLineAsync(ct); }
            catch (OperationCanceledException) { break; }
            if (line is null) break;

            int sep = line.IndexOf(' ');
            // sep < 1 also rejects a line starting with a space, which would give an empty task
            // id.
            if (sep < 1) { Console.Error.WriteLine($"[pool] malformed line (no space): {line}"); continue; }
            string taskId = line[..sep], base64 = line[(sep + 1)..];

            try
            {
                await processAsync(taskId, base64, ct);
                Console.WriteLine($"DONE:{taskId}");
            }
            catch (Exception ex)
            {
                // Keep the FAIL reply on a single line with no extra ':' separators.
                var msg = ex.Message.Replace('\n', ' ').Replace('\r', ' ').Replace(':', '_');
                Console.WriteLine($"FAIL:{taskId}:{msg}");
                Console.Error.WriteLine($"[pool] task {taskId} FAILED: {ex}");
            }
            // Flushed after each reply so the caller sees it at once.
            await Console.Out.FlushAsync(ct);
        }
    }
}
