namespace Cyrovex.Plugin.Shared;

/// <summary>Long-lived worker pool: the plugin is spawned once, then loops handling tasks read from stdin.
/// Line-based protocol:
///   parent→plugin:  &lt;id&gt; SP &lt;base64-json&gt;     plugin→parent: "READY" once, then per task "DONE:&lt;id&gt;" or "FAIL:&lt;id&gt;:&lt;message&gt;".
///   stdin EOF or cancellation ends the loop.
/// </summary>
public static class PoolRunner
{
    public static async Task RunAsync(Func<string, string, CancellationToken, Task> processAsync, CancellationToken ct = default)
    {
        // READY is flushed before the first read so the parent knows it may start sending tasks.
        Console.WriteLine("READY");
        await Console.Out.FlushAsync(ct);

        while (!ct.IsCancellationRequested)
        {
            string? line;
            try
            {
                line = await Console.In.ReadLineAsync(ct);
            }
            catch (OperationCanceledException) { break; }

            if (line is null) break; // EOF: parent closed stdin or died → self-terminate

            var sep = line.IndexOf(' ');
            // sep < 1 rejects both a missing space (-1) and an empty id (leading space, 0). Such a
            // line gets no DONE or FAIL reply.
            if (sep < 1) { Console.Error.WriteLine($"[pool] malformed line (no space): {line}"); continue; }

            var taskId = line[..sep];
            // Everything after the first space is the payload, for example "t1 xyz" gives id "t1"
            // and payload "xyz".
            var base64 = line[(sep + 1)..];

            try
            {
                // A cancellation inside processAsync lands in the catch and is reported as FAIL.
                // The loop condition then ends the pool.
                await processAsync(taskId, base64, ct);
                Console.WriteLine($"DONE:{taskId}");
            }
            catch (Exception ex)
            {
                // Flat single-line FAIL: replace any char that would break line parsing.
                var safe = ex.Message.Replace('\n', ' ').Replace('\r', ' ').Replace(':', '_');
                Console.WriteLine($"FAIL:{taskId}:{safe}");
                Console.Error.WriteLine($"[pool] task {taskId} FAILED: {ex}"); // stderr keeps the full stack for diagnostics
            }
            // Flushed per task so the parent sees each reply without waiting on output buffering.
            await Console.Out.FlushAsync(ct);
        }
    }
}
