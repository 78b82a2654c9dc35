/*
 * Turns each input image into text by running the tesseract command-line tool once per file, one
 * after another, with the same single-thread environment setting. Each run writes outputDir/<base
 * name>.txt. These outputs either become the returned paths or are appended into one
 * ocr_result.txt, whose path alone is returned. A failed run throws and stops the remaining files.
 */
using System.Text;
using Cyrovex.OptionsShared.Models.Response;
using Cyrovex.Plugin.Shared;

namespace Cyrovex.OcrImage;

public class OcrImageService
{
  public async Task<string[]> ExecuteAsync(
    string[] inputFiles,
    string outputDir,
    string language,
    bool outputToSingle,
    CancellationToken ct)
  {
    var results = new List<string>();
    var combinedText = new StringBuilder();

    // Force single-threaded OpenMP
    var env = new Dictionary<string, string>
    {
      ["OMP_THREAD_LIMIT"] = "1"
    };

    foreach (var input in inputFiles)
    {
      var baseName = Path.GetFileNameWithoutExtension(input);
      // Inputs sharing a base name, like a/x.png and b/x.jpg, both target outputDir/x, so the
      // later run overwrites the earlier text.
      var outputBase = Path.Combine(outputDir, baseName);
      await RunTesseractAsync(input, outputBase, language, env, ct);

      var resultFile = outputBase + ".txt";
      if (File.Exists(resultFile))
      {
        if (outputToSingle)
          combinedText.AppendLine(await File.ReadAllTextAsync(resultFile, ct));
        else
          results.Add(resultFile);
      }
    }

    // If no run produced text, no combined file is written and an empty array is returned.
    if (outputToSingle && combinedText.Length > 0)
    {
      var combinedFile = Path.Combine(outputDir, "ocr_result.txt");
      await File.WriteAllTextAsync(combinedFile, combinedText.ToString(), ct);
      results.Add(combinedFile);
    }

    return results.ToArray();
  }

  static async Task RunTesseractAsync(
    string inputPath,
    string outputBase,
    string language,
    Dictionary<string, string> envVars,
    CancellationToken ct)
  {
    var psi = new System.Diagnostics.ProcessStartInfo
    {
      FileName = "tesseract",
      RedirectStandardOutput = true,
      RedirectStandardError = true,
      UseShellExecute = false,
      CreateNoWindow = true,
    };
    psi.ArgumentList.Add(inputPath ?? string.Empty);
    psi.ArgumentList.Add(outputBase ?? string.Empty);
    psi.ArgumentList.Add("--oem");
    psi.ArgumentList.Add("1");
    psi.ArgumentList.Add("-l");
    psi.ArgumentList.Add(language ?? string.Empty);
    psi.ArgumentList.Add("txt");
    foreach (var (key, value) in envVars)
      psi.Environment[key] = value;

    using var proc = System.Diagnostics.Process.Start(psi)
      ?? throw new InvalidOperationException("Failed to start tesseract");
    // Cancellation kills tesseract and its child processes.
    using var killOnCancel = ct.Register(() => proc.Kill(true));

    // Both pipes are drained at the same time before waiting for exit, so a full stdout or stderr
    // buffer cannot stall the process.
    var stdoutTask = proc.StandardOutput.ReadToEndAsync(ct);
    var stderrTask = proc.StandardError.ReadToEndAsync(ct);
    await Task.WhenAll(stdoutTask, stderrTask);
    await proc.WaitForExitAsync(ct);

    if (proc.ExitCode != 0)
      throw new Exception($"tesseract failed (exit {proc.ExitCode}): {await stderrTask}");
  }
}
