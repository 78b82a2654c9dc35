namespace Cyrovex.Plugin.Shared;

/// <summary>
/// Pool-mode loop for a warm-pool plugin. Each job line is
/// "&lt;taskId&gt; &lt;base64-json&gt;"; the runner invokes the handler with the task id
/// and the base64 task JSON and reports "DONE:&lt;taskId&gt;" / "FAIL:&lt;taskId&gt;:&lt;reason&gt;" back on stdout.
/// </summary>
public static class PoolRunner
{
    /// <summary>
    /// Runs the pool loop. <paramref name="processAsync"/> receives the task id and
    /// the base64 task JSON for the job being processed.
    /// </summary>
    public static async Task RunAsync(
        Func<string, string, CancellationToken, Task> processAsync,
        CancellationToken ct = default)
    {
        // Announce readiness so the host side can proceed.
        Console.WriteLine("READY");
        // Without the flush, READY can sit in the buffer when stdout is redirected and the host
        // would wait.
        await Console.Out.FlushAsync(ct);

        while (!ct.IsCancellationRequested)
        {
            string? line;
            try
            {
                // Cancellation during the read ends the loop instead of throwing.
                line = await Console.In.ReadLineAsync(ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            if (line is null)
            {
                break; // host closed stdin; exit cleanly
            }

            // Format: "<taskId> <base64-json>" — split on first space only.
            var spaceIdx = line.IndexOf(' ');
            // An index below 1 also rejects a leading space, which would give an empty task id;
            // later spaces stay in the payload.
            if (spaceIdx < 1)
            {
                await Console.Error.WriteLineAsync($"[pool] malformed line (no space): {line}");
                continue;
            }

            var taskId = line[..spaceIdx];
            var base64 = line[(spaceIdx + 1)..];
            try
            {
                await processAsync(taskId, base64, ct);
                // DONE is written only if the handler finished without throwing; a cancelled
                // handler is reported as FAIL.
                Console.WriteLine($"DONE:{taskId}");
            }
            catch (Exception ex)
            {
                // Newlines and colons are replaced so the reason stays on one line and cannot be
                // mistaken for a field separator.
                var reason = ex.Message.Replace('\n', ' ').Replace('\r', ' ').Replace(':', '_');
                Console.WriteLine($"FAIL:{taskId}:{reason}");
                await Console.Error.WriteLineAsync($"[pool] task {taskId} FAILED: {ex}");
            }

            // Flushing after each job lets the host see DONE or FAIL right away.
            await Console.Out.FlushAsync(ct);
        }
    }
}
