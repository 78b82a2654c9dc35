using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Cyrovex.SofficeConvert
{
    /// <summary>
    /// Runs LibreOffice (soffice) headless to convert files between document
    /// formats. Used by the soffice-convert handler to turn heterogeneous input
    /// files into a single output format.
    /// </summary>
    public class SofficeConvertService
    {
        /// <summary>
        /// Runs LibreOffice to convert each input file to the specified output format.
        /// InputFilter overrides auto-detection when set (e.g., "HTML (StarWriter)").
        /// </summary>
        public async Task<string[]> ExecuteAsync(string[] inputFiles, string outputDir,
            string outputFormat, string inputFilter, CancellationToken ct)
        {
            // The executable is resolved once and reused for every input file.
            var executable = FindSoffice();
            var results = new List<string>();

            foreach (var inputFile in inputFiles)
            {
                // One soffice process runs per input file, one after another.
                var startInfo = new ProcessStartInfo
                {
                    FileName = executable,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                // ArgumentList passes each entry as its own argument, so paths with spaces need no
                // quoting.
                startInfo.ArgumentList.Add("--headless");
                // Only null omits the switch; an empty string still sends "--infilter=".
                if (inputFilter != null) startInfo.ArgumentList.Add("--infilter=" + inputFilter);
                startInfo.ArgumentList.Add("--convert-to");
                startInfo.ArgumentList.Add(outputFormat);
                startInfo.ArgumentList.Add("--outdir");
                startInfo.ArgumentList.Add(outputDir);
                startInfo.ArgumentList.Add(inputFile);

                // Set HOME so LibreOffice profile writes go to writable location
                startInfo.Environment["HOME"] = Path.Combine(outputDir, ".soffice_home");
                Directory.CreateDirectory(startInfo.Environment["HOME"]);

                using var proc = Process.Start(startInfo) ?? throw new InvalidOperationException("Failed to start " + executable);
                // On cancellation the whole process tree is killed, and WaitForExitAsync throws
                // OperationCanceledException.
                using var killOnCancel = ct.Register(() => proc.Kill(true));
                await proc.WaitForExitAsync(ct);

                if (proc.ExitCode != 0)
                {
                    // Stderr is read only after a non-zero exit, and the first failing file aborts
                    // the remaining ones.
                    var stdErr = await proc.StandardError.ReadToEndAsync(ct);
                    throw new InvalidOperationException($"soffice exited {proc.ExitCode}: {stdErr}");
                }

                // LibreOffice writes output with input filename as base: input.odt → input.pdf
                var inputBase = Path.GetFileNameWithoutExtension(inputFile);
                // This assumes outputFormat is the output extension. A file not found under that
                // exact name is left out without error.
                var outputFile = Path.Combine(outputDir, inputBase + "." + outputFormat);
                // Inputs sharing a base name (a.doc, a.docx) write to the same output, and its
                // path is added once per input.
                if (File.Exists(outputFile)) results.Add(outputFile);
            }

            return results.ToArray();
        }

        /// <summary>
        /// Try to find LibreOffice executable among bare names and common install locations.
        /// </summary>
        private static string FindSoffice()
        {
            string[] candidates = { "soffice", "loffice", "/usr/bin/soffice", "/usr/bin/loffice",
                "/usr/lib/libreoffice/program/soffice", "/opt/libreoffice/program/soffice" };
            foreach (var c in candidates)
            {
                // Entries with a '/' are checked directly; bare names are looked up in each PATH
                // directory.
                if (c.Contains('/') ? File.Exists(c)
                    : (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator).Any(dir => File.Exists(Path.Combine(dir, c))))
                {
                    return c;
                }
            }
            // If nothing was found, the bare name is returned, and any failure surfaces when
            // Process.Start runs.
            return "soffice";  // Fallback to PATH
        }
    }
}
