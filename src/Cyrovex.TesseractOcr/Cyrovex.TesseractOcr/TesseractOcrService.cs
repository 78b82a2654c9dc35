/*
 * Runs the tesseract executable once per input file, in order, writing beside outputDir. It
 * returns the output paths that actually exist afterwards. The first non-zero exit stops the loop
 * and throws with tesseract's stderr.
 */
using System.Diagnostics;
namespace Cyrovex.TesseractOcr;

/// <summary>Runs the tesseract command line once per input image and collects the produced output files.</summary>
public class TesseractOcrService
{
    public async Task<string[]> ExecuteAsync(string[] inputFiles, string outputDir, string language, string outputMode, CancellationToken ct)
    {
        var results = new List<string>();
        // Matching ignores case; any unknown mode falls back to hocr.
        var tessMode = outputMode.ToLowerInvariant() switch
        {
            "txt" => "txt",
            "pdf" => "pdf",
            _ => "hocr"
        };

        foreach (var inputFile in inputFiles)
        {
            var stem = Path.GetFileNameWithoutExtension(inputFile);
            // Inputs sharing a stem keep their extension to avoid clashes: a.png and a.jpg give
            // a.png.hocr and a.jpg.hocr, while a lone b.png gives b.hocr.
            var outputBase = Path.Combine(outputDir, inputFiles.Count(f => Path.GetFileNameWithoutExtension(f) == stem) > 1 ? Path.GetFileName(inputFile) : stem);
            var psi = new ProcessStartInfo
            {
                FileName = "tesseract",
                ArgumentList = { inputFile, outputBase, "--oem", "1", "-l", language, tessMode },
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            // Limits each tesseract process to one OpenMP thread.
            psi.Environment["OMP_THREAD_LIMIT"] = "1";

            using var proc = Process.Start(psi) ?? throw new InvalidOperationException("Failed to start tesseract");
            // Cancellation kills tesseract and its child processes.
            using var killOnCancel = ct.Register(() => proc.Kill(true));
            var stdoutTask = proc.StandardOutput.ReadToEndAsync(ct);
            // Both pipes are drained concurrently, so a full stderr buffer cannot block the
            // process.
            var stderrTask = proc.StandardError.ReadToEndAsync(ct);
            await proc.WaitForExitAsync(ct);
            await stdoutTask;
            if (proc.ExitCode != 0)
            {
                var stderr = await stderrTask;
                throw new InvalidOperationException($"tesseract exited {proc.ExitCode}: {stderr}");
            }

            var extension = tessMode == "hocr" ? ".hocr" : tessMode == "pdf" ? ".pdf" : ".txt";
            var outputFile = outputBase + extension;
            // Files that were not produced are skipped, so the result can be shorter than the
            // input list.
            if (File.Exists(outputFile))
                results.Add(outputFile);
        }

        return results.ToArray();
    }
}
