namespace Cyrovex.Plugin.Shared;

/// <summary>
/// READY/RUN/DONE protocol for keeping a plugin process warm: tasks arrive
/// one per line on stdin, results are reported on stdout.
/// </summary>
public static class PoolRunner
{
    public static async Task RunAsync(Func<string, string, CancellationToken, Task> processAsync, CancellationToken ct = default)
    {
        // READY is flushed so it reaches the reader before the first task line is read.
        Console.WriteLine("READY");
        await Console.Out.FlushAsync(ct);

        while (!ct.IsCancellationRequested)
        {
            string? line;
            try
            {
                line = await Console.In.ReadLineAsync(ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            // End of stdin ends the pool.
            if (line is null) break;

            // "<taskId> <base64json>"
            var sp = line.IndexOf(' ');
            // A line that lacks a space or starts with one is skipped with no DONE or FAIL, so its
            // sender gets no reply.
            if (sp < 1) { Console.Error.WriteLine("[pool] malformed line (no space): " + line); continue; }
            var taskId = line[..sp];
            // The payload is everything after the first space, including any later spaces.
            var base64 = line[(sp + 1)..];

            try
            {
                await processAsync(taskId, base64, ct);
                Console.WriteLine("DONE:" + taskId);
            }
            catch (Exception ex)
            {
                // "FAIL:<taskId>:<message>" with colons in the message replaced;
                // stderr gets the full exception.
                var msg = ex.Message.Replace('\n', ' ').Replace('\r', ' ').Replace(':', '_');
                // Line breaks are flattened too, so each reply stays on one line.
                Console.WriteLine("FAIL:" + taskId + ":" + msg);
                Console.Error.WriteLine($"[pool] task {taskId} FAILED: {ex}");
            }
            // Flushed after every task so the reply is not left in the buffer.
            await Console.Out.FlushAsync(ct);
        }
    }
}
