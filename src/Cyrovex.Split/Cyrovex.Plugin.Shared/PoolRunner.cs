/*
 * Runs a line-based request loop over standard input and output. It announces READY, then handles
 * one task per line and answers each handled line with exactly one DONE or FAIL reply. The loop
 * ends on cancellation or when the host closes stdin.
 */
namespace Cyrovex.Plugin.Shared;

public static class PoolRunner
{
    /// <summary>
    /// Warm-pool mode ("--pool"): signal READY, then repeatedly read
    /// "&lt;taskId&gt; &lt;base64&gt;", run <paramref name="processAsync"/>,
    /// reply "DONE:&lt;id&gt;" or "FAIL:&lt;id&gt;:&lt;reason&gt;".
    /// </summary>
    public static async Task RunAsync(Func<string, string, CancellationToken, Task> processAsync,
                                      CancellationToken ct = default)
    {
        await Console.Out.WriteLineAsync("READY");
        await Console.Out.FlushAsync(ct);

        while (!ct.IsCancellationRequested)
        {
            string? line;
            try { line = await Console.In.ReadLineAsync(ct); }
            catch (OperationCanceledException) { break; }
            if (line == null) break;            // host closed stdin

            var sep = line.IndexOf(' ');
            // A line with no space, or one starting with a space (sep 0, an empty id), is logged
            // and skipped with no DONE or FAIL reply. For "abc XYZ", sep is 3, so the task id is
            // "abc" and the payload is "XYZ".
            if (sep < 1) { await Console.Error.WriteLineAsync($"[pool] malformed line (no space): {line}"); continue; }
            var taskId = line[..sep];
            var base64 = line[(sep + 1)..];

            try
            {
                await processAsync(taskId, base64, ct);
                await Console.Out.WriteLineAsync($"DONE:{taskId}");
            }
            catch (Exception ex)
            {
                // Line breaks and colons are replaced so that the reply stays on one line and
                // splits into exactly three colon-separated fields.
                var reason = ex.Message.Replace('\n', ' ').Replace('\r', ' ').Replace(':', '_');
                await Console.Out.WriteLineAsync($"FAIL:{taskId}:{reason}");
                await Console.Error.WriteLineAsync($"[pool] task {taskId} FAILED: {ex}");
            }
            // Flushing after each reply lets the host see the result before the next request is
            // read.
            await Console.Out.FlushAsync(ct);
        }
    }
}
