namespace Cyrovex.Plugin.Shared;

/// <summary>
/// Long-lived pool mode (--pool): stdin line-protocol so the host can reuse one runtime
/// process for many files of a job. Line format: "{taskId} {base64TaskJson}".
/// </summary>
public static class PoolRunner
{
    /// <summary>
    /// Reads lines until EOF, invoking <paramref name="processAsync"/>(taskId, rest, ct)
    /// per line. Line vocabulary: "DONE:{taskId}" / "FAIL:{taskId}:{error}" after each file
    /// (mid-pool completion lets the host run the per-file after-action eagerly).
    /// READY on startup.
    /// </summary>
    public static async Task RunAsync(
        Func<string, string, CancellationToken, Task> processAsync,
        CancellationToken ct = default)
    {
        // Flushed at once so READY reaches the host before any input is read.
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

            // End of stdin ends the pool normally.
            if (line is null) break;

            var sep = line.IndexOf(' ');
            // A value under 1 also rejects a line that starts with a space, which would give an
            // empty taskId.
            if (sep < 1)
            {
                Console.Error.WriteLine("[pool] malformed line (no space): " + line);
                continue;
            }

            var taskId = line[..sep];
            var rest = line[(sep + 1)..];
            try
            {
                await processAsync(taskId, rest, ct);
                Console.WriteLine("DONE:" + taskId);
            }
            catch (Exception ex)
            {
                // Single-line protocol: flatten any newlines in the message.
                var oneLine = ex.Message.Replace('\n', ' ').Replace('\r', ' ').Replace(':', '_');
                // Colons become '_' so the first two colons still split the FAIL fields, e.g.
                // "FAIL:t1:bad_ value".
                Console.WriteLine("FAIL:" + taskId + ":" + oneLine);
                Console.Error.WriteLine($"[pool] task {taskId} FAILED: {ex}");
            }
            // Flushed after each file so the host gets DONE or FAIL before the next line is read.
            await Console.Out.FlushAsync(ct);
        }
    }
}
