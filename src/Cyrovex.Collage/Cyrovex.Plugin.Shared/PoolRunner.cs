namespace Cyrovex.Plugin.Shared;

/// <summary>
/// Long-lived worker loop for ONE plugin. Protocol (line-based, over stdio):
///   plugin STDOUT : "READY"  once at start; "DONE:&lt;taskId&gt;" / "FAIL:&lt;taskId&gt;:&lt;reason&gt;" per task.
///   plugin STDIN  : "&lt;taskId&gt; &lt;base64task&gt;" per task; EOF = drain and exit.
/// The plugin's stdout carries ONLY these protocol lines; logs go to stderr.
/// One line == one message, so framing never fragments.
/// </summary>
public static class PoolRunner
{
    public static async Task RunAsync(
        Func<string, string, CancellationToken, Task> processAsync,
        CancellationToken ct = default)
    {
        // READY is flushed before the first read, so the pool knows the worker is listening.
        Console.WriteLine("READY");
        await Console.Out.FlushAsync(ct);

        while (!ct.IsCancellationRequested)
        {
            string? line;
            try { line = await Console.In.ReadLineAsync(ct); }
            catch (OperationCanceledException) { break; }
            // A null line means EOF. The loop ends and RunAsync returns.
            if (line == null) break;                 // EOF: the pool shut this worker down

            int sep = line.IndexOf(' ');
            // sep below 1 means no space or an empty task id, as in " abc". Such a line is logged
            // and gets no DONE or FAIL reply.
            if (sep < 1) { await Console.Error.WriteLineAsync($"[pool] malformed line (no space): {line}"); continue; }
            var taskId = line[..sep];
            // Everything after the first space is the payload.
            var base64task = line[(sep + 1)..];

            try
            {
                await processAsync(taskId, base64task, ct);
                Console.WriteLine("DONE:" + taskId);
            }
            catch (Exception ex)
            {
                // Line breaks are removed so the reply stays one line. Colons become "_" so the
                // reason cannot add fields after "FAIL:<taskId>:".
                var reason = ex.Message.Replace('\n', ' ').Replace('\r', ' ').Replace(':', '_');
                Console.WriteLine("FAIL:" + taskId + ":" + reason);
                await Console.Error.WriteLineAsync($"[pool] task {taskId} FAILED: {ex}");
            }
            // Flushed after every task so the pool sees each reply at once.
            await Console.Out.FlushAsync(ct);
        }
    }
}
