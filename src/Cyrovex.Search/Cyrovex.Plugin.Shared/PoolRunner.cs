namespace Cyrovex.Plugin.Shared
{
    public static class PoolRunner
    {
        /// <summary>
        /// Pool-protocol loop: announce READY, then read "&lt;taskId&gt; &lt;base64&gt;" lines and handle
        /// them one-by-one until stdin closes. Intended to be called *instead of* PluginHost.RunAsync
        /// when started with the --pool flag.
        /// </summary>
        public static async Task RunAsync(
            Func<string, string, CancellationToken, Task> processAsync,
            CancellationToken ct = default)
        {
            // Signal readiness on stdout
            Console.WriteLine("READY");
            await Console.Out.FlushAsync(ct);

            while (!ct.IsCancellationRequested)
            {
                string? line;
                // On cancellation the loop ends without writing FAIL for any pending line.
                try { line = await Console.In.ReadLineAsync(ct); }
                catch (OperationCanceledException) { break; }
                if (line is null) break; // stdin closed

                var sp = line.IndexOf(' ');
                // A result below 1 rejects lines with no space and lines starting with a space,
                // where the task id would be empty.
                if (sp < 1)
                {
                    await Console.Error.WriteLineAsync($"[pool] malformed line (no space): {line}");
                    continue;
                }
                var taskId = line[..sp];
                // Everything after the first space; it may be empty.
                var base64 = line[(sp + 1)..];

                try
                {
                    await processAsync(taskId, base64, ct);
                    Console.WriteLine($"DONE:{taskId}");
                }
                catch (Exception ex)
                {
                    // Line breaks would split the protocol line, and ':' separates fields in FAIL
                    // lines, so both are replaced.
                    var safe = ex.Message.Replace('\n', ' ').Replace('\r', ' ').Replace(':', '_');
                    Console.WriteLine($"FAIL:{taskId}:{safe}");
                    await Console.Error.WriteLineAsync($"[pool] task {taskId} FAILED: {ex}");
                }

                // Flushing after each task lets the reader see DONE/FAIL before the next line is
                // sent.
                await Console.Out.FlushAsync(ct);
            }
        }
    }
}
