/*
 * Unlocks each input file by running the external msoffcrypto-tool once per file, in sequence,
 * writing to a file of the same name in the output folder. The first nonzero exit ends the loop
 * with an exception carrying the tool's stderr. Outputs missing after a zero exit are simply left
 * out of the returned paths.
 */
using System.Diagnostics;

namespace Cyrovex.MsOffCryptoUnlock;

public class MsOffCryptoUnlockService
{
    public async Task<string[]> ExecuteAsync(string[] inputFiles, string outputDir, string password, CancellationToken ct)
    {
        var results = new List<string>();

        foreach (var input in inputFiles)
        {
            var fileName = Path.GetFileName(input);
            // Inputs sharing a file name map to one output path, so a later run overwrites the
            // earlier result.
            var outputFile = Path.Combine(outputDir, fileName);

            var psi = new ProcessStartInfo
            {
                FileName = "msoffcrypto-tool",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            if (!string.IsNullOrEmpty(password))
            {
                // ArgumentList escapes each item, so a password containing spaces reaches the tool
                // as one argument.
                psi.ArgumentList.Add("-p");
                psi.ArgumentList.Add(password);
            }
            psi.ArgumentList.Add(input);
            psi.ArgumentList.Add(outputFile);

            using var proc = Process.Start(psi) ?? throw new InvalidOperationException("Failed to start msoffcrypto-tool");
            // On cancellation the tool and its child processes are killed. WaitForExitAsync then
            // throws, so nothing more is added to results.
            using var killOnCancel = ct.Register(() => proc.Kill(true));
            await proc.WaitForExitAsync(ct);

            if (proc.ExitCode != 0)
            {
                var err = await proc.StandardError.ReadToEndAsync(ct);
                throw new InvalidOperationException($"msoffcrypto-tool exited {proc.ExitCode}: {err}");
            }

            if (File.Exists(outputFile))
                results.Add(outputFile);
        }

        return results.ToArray();
    }
}
