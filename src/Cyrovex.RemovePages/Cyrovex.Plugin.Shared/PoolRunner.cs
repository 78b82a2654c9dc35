using System.Text.Json;

namespace Cyrovex.Plugin.Shared;

/// <summary>
/// Runs the plugin as a persistent worker (<c>--pool</c> mode). Instead of exiting after one task,
/// it keeps the process alive and executes many tasks over time — each one paying the expensive
/// licence load exactly once, amortised across every task it handles.
///
/// Stdin/stdout form a simple line protocol with the coordinator:
///   coordinator -> plugin:  one line per task: "&lt;taskId&gt; &lt;base64 task JSON&gt;" (the same
///                           envelope the single-shot ABI gets as its argument — see PluginInput)
///   plugin -> coordinator:  "READY" once at startup; "DONE:taskId" / "FAIL:taskId:message" per task
///
/// Single-threaded: the loop handles one task at a time.
/// </summary>
public static class PoolRunner
{
    /// <summary>
    /// Serves the line protocol until stdin closes, <paramref name="ct"/> is cancelled, or the coordinator disconnects. A failing task emits
    /// FAIL:taskId:msg and the loop continues, so one bad file can't kill the worker.
    /// </summary>
    /// <param name="processAsync">Handler invoked per task: (taskId, base64 envelope, ct) => task handler.</param>
    /// <param name="ct">Cancellation token.</param>
    public static async Task RunAsync(Func<string, string, CancellationToken, Task> processAsync, CancellationToken ct = default)
    {
        // READY is written and flushed before any line is read, so the coordinator does not wait
        // on buffered output.
        Console.WriteLine("READY");
        await Console.Out.FlushAsync(ct);

        while (!ct.IsCancellationRequested)
        {
            string? line;
            try
            {
                // On cancellation the read throws, and the loop ends quietly instead of
                // propagating the exception.
                line = await Console.In.ReadLineAsync(ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            // A null line means stdin was closed.
            if (line is null)
            {
                break;
            }

            int space = line.IndexOf(' ');
            // Rejects both "no space" (-1) and a leading space (0), which would give an empty task
            // id. No DONE or FAIL line is written for a malformed line.
            if (space < 1)
            {
                Console.Error.WriteLine("[pool] malformed line (no space): " + line);
                continue;
            }

            string taskId = line.Substring(0, space);
            // Everything after the first space, including any further spaces, is passed on as the
            // envelope.
            string base64 = line.Substring(space + 1);
            try
            {
                await processAsync(taskId, base64, ct);
                // DONE is written only after the handler returns without throwing. A handler that
                // records its own error and returns still gets DONE.
                Console.WriteLine("DONE:" + taskId);
            }
            catch (Exception ex)
            {
                // Keep the reason on a single line so coordinators can parse "FAIL:<id>:<reason>"
                // simply by splitting on the first two colons.
                string reason = ex.Message.Replace('\n', ' ').Replace('\r', ' ').Replace(':', '_');
                // For example, the message "bad:page\n2" becomes "FAIL:abc:bad_page 2".
                Console.WriteLine("FAIL:" + taskId + ":" + reason);
                Console.Error.WriteLine($"[pool] task {taskId} FAILED: {ex}");
            }

            // Flushes after every task so the coordinator sees each reply at once.
            await Console.Out.FlushAsync(ct);
        }
    }
}
