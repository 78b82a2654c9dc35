namespace Cyrovex.Plugin.Shared;

/// <summary>
/// Resident "--pool" loop. The host keeps one of these processes alive and streams tasks to
/// it over stdin so the runtime loads once instead of per task.
///
/// Wire protocol (stdin→stdout, one task in flight at a time):
///   plugin → "READY"                                     (once, at start)
///   host → "&lt;taskId&gt; &lt;base64TaskJson&gt;\n"             (next task to run)
///   plugin → "DONE:&lt;taskId&gt;" | "FAIL:&lt;taskId&gt;:&lt;msg&gt;"   (after the action writes its own output files)
/// stderr is the diagnostics channel. stdout carries ONLY the protocol lines.
/// </summary>
public static class PoolRunner
{
    /// <summary>
    /// Runs the action loop until stdin closes or <paramref name="ct"/> cancels.
    /// <paramref name="processAsync"/> receives (taskId, base64InputJson) and must produce the
    /// task outputs in <see cref="PluginEnvironment.TaskOutputDir"/>.
    /// </summary>
    public static async Task RunAsync(
        Func<string, string, CancellationToken, Task> processAsync,
        CancellationToken ct = default)
    {
        Console.WriteLine("READY");
        // Flushed so the host sees READY before the loop blocks reading stdin.
        await Console.Out.FlushAsync(ct);

        while (!ct.IsCancellationRequested)
        {
            string? line;
            try { line = await Console.In.ReadLineAsync(ct); }
            catch (OperationCanceledException) { break; }

            if (line is null)
            {
                // stdin closed → the pool is shutting down.
                break;
            }

            int sep = line.IndexOf(' ');
            // Rejects both a missing space (-1) and a leading space (0), which would give an empty
            // taskId.
            if (sep < 1)
            {
                await Console.Error.WriteLineAsync($"[pool] malformed line (no space): {line}");
                continue;
            }

            string taskId = line[..sep];
            // This may be empty when the line ends at the space; it is passed through unchecked.
            string base64 = line[(sep + 1)..];

            // Cancellation inside processAsync is caught below and reported as FAIL; the loop then
            // exits at the while check.
            try
            {
                await processAsync(taskId, base64, ct);
                Console.WriteLine($"DONE:{taskId}");
            }
            catch (Exception ex)
            {
                // No newlines/colons in the wire-safe message, so FAIL:<taskId>:<msg>
                // splits cleanly on the first two colons.
                string msg = ex.Message.Replace('\n', ' ').Replace('\r', ' ').Replace(':', '_');
                Console.WriteLine($"FAIL:{taskId}:{msg}");
                // The full exception goes to stderr because stdout must carry only protocol lines.
                await Console.Error.WriteLineAsync($"[pool] task {taskId} FAILED: {ex}");
            }

            // Flushed after every DONE or FAIL, so the host never waits on buffered output while
            // the next read blocks.
            await Console.Out.FlushAsync(ct);
        }
    }
}
