using System;
using System.Threading;
using System.Threading.Tasks;

namespace Cyrovex.Plugin.Shared;

/// <summary>
/// Keep-alive loop for pool mode.
///
/// Protocol (one line in → one line out, line-oriented, UTF-8):
///   client → container stdin : "{taskId} {base64EncodedTaskJson}\n"
///   container → client       : "READY\n"                 once, right after startup
///   container → client       : "DONE:{taskId}\n"         after a successful task
///   container → client       : "FAIL:{taskId}:{reason}\n" after a failed task (the loop keeps going)
///
/// Passing our own \n as the line delimiter is safe: base64 uses [A-Za-z0-9+/=] only, so the
/// payload can never contain a raw newline. The first space separates taskId from the payload.
///
/// Diagnostics are written via Console.Error — stdout is reserved purely for the
/// READY/DONE/FAIL protocol.
/// </summary>
public static class PoolRunner
{
    public static async Task RunAsync(
        Func<string, string, CancellationToken, Task> processAsync,
        CancellationToken ct = default)
    {
        // READY is written and flushed before the first read, so the client can wait on it before
        // sending any task.
        Console.WriteLine("READY");
        await Console.Out.FlushAsync(ct);

        while (!ct.IsCancellationRequested)
        {
            string? line;
            try
            {
                // Cancellation during the read ends the loop quietly instead of failing.
                line = await Console.In.ReadLineAsync(ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            if (line is null)
                break; // client hung up

            int sep = line.IndexOf(' ');
            // A value below 1 also rejects a leading space, which would give an empty taskId.
            if (sep < 1)
            {
                // No taskId/payload separator — report on stderr and skip the line.
                await Console.Error.WriteLineAsync($"[pool] malformed line (no space): {line}");
                continue;
            }

            string taskId = line[..sep];
            // Everything after the first space is payload, so "t1 abc def" gives "abc def".
            string base64 = line[(sep + 1)..];

            try
            {
                await processAsync(taskId, base64, ct);
                // DONE is written only when processAsync completes without throwing.
                Console.WriteLine($"DONE:{taskId}");
            }
            catch (Exception ex)
            {
                // Sanitize for the single-line FAIL format: a newline/colon would break
                // the one-line-per-task framing and corrupt the taskId attribution.
                string reason = ex.Message
                    .Replace('\n', ' ')
                    .Replace('\r', ' ')
                    .Replace(':', '_');
                Console.WriteLine($"FAIL:{taskId}:{reason}");
                await Console.Error.WriteLineAsync($"[pool] task {taskId} FAILED: {ex}");
            }

            // Flush each result line immediately — the client blocks on reading it.
            await Console.Out.FlushAsync(ct);
        }
    }
}
