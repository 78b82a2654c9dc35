namespace Cyrovex.Plugin.Shared;

/// <summary>
/// Long-lived worker loop, implementing the Punchcard pool protocol:
/// prints READY, then reads "taskId base64" lines from stdin until EOF, processing each
/// and reporting DONE:&lt;id&gt; or FAIL:&lt;id&gt;:&lt;error&gt; on stdout. No process exit between tasks — the
/// slot (and its cache) survives. One cancelled/failed task is not fatal to the loop.
/// Lines are "taskId base64"; ids are GUIDs and contain no whitespace.
/// </summary>
public static class PoolRunner
{
    public static async Task RunAsync(Func<string, string, CancellationToken, Task> processAsync, CancellationToken ct = default)
    {
        // The READY line is flushed before the first read, so the pool can start sending tasks.
        Console.WriteLine("READY");
        await Console.Out.FlushAsync(ct);

        while (!ct.IsCancellationRequested)
        {
            string? line;
            // Cancellation while waiting for input ends the loop instead of escaping as an
            // exception.
            try { line = await Console.In.ReadLineAsync(ct); }
            catch (OperationCanceledException) { break; }
            if (line == null) break; // stdin closed: graceful shutdown

            var sep = line.IndexOf(' ');
            // A value under 1 covers both a missing space and a leading space, which would leave
            // an empty task id.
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
                Console.WriteLine($"DONE:{taskId}");
            }
            catch (Exception ex)
            {
                // Newlines would split the reply line, and colons would add fields to
                // FAIL:id:message.
                var msg = ex.Message.Replace('\n', ' ').Replace('\r', ' ').Replace(':', '_');
                Console.WriteLine($"FAIL:{taskId}:{msg}");
                Console.Error.WriteLine($"[pool] task {taskId} FAILED: {ex}");
            }
            // The flush comes after each reply so the pool sees DONE or FAIL without waiting for
            // buffer fill.
            await Console.Out.FlushAsync(ct);
        }
    }
}
