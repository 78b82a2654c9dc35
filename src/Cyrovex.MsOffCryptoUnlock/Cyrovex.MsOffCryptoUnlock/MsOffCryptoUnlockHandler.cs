/*
 * Runs one unlock task from start to finish. It collects the Office-extension files at the top
 * level of the task's input folder and passes all of them to MsOffCryptoUnlockService with the
 * optional password. The outcome is recorded in two places: an after-action envelope through
 * AfterActionWriter, and progress through StatusReporter at 5, 20 and 100 percent. Each failure
 * writes an error envelope, reports progress 0 with the error flag set, and returns without
 * rethrowing.
 */
using Cyrovex.Plugin.Shared;

namespace Cyrovex.MsOffCryptoUnlock;

public static class MsOffCryptoUnlockHandler
{
    public static async Task ExecuteAsync(string taskId, MsOffCryptoUnlockJobOptions opts, CancellationToken ct)
    {
        var inputDir = PluginEnvironment.TaskInputDir(taskId);
        var outputDir = PluginEnvironment.TaskOutputDir(taskId);
        Directory.CreateDirectory(outputDir);

        StatusReporter.Report(taskId, 5, "starting");

        var officeExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".doc", ".docx", ".xls", ".xlsx", ".ppt", ".pptx", ".odt", ".ods", ".odp"
        };

        // Subfolders are not searched, and the extension match ignores case, so "REPORT.DOCX" is
        // included.
        var sourceFiles = Directory.GetFiles(inputDir, "*", SearchOption.TopDirectoryOnly)
            .Where(f => officeExtensions.Contains(Path.GetExtension(f)))
            .ToArray();

        if (sourceFiles.Length == 0)
        {
            await AfterActionWriter.WriteErrorAsync(taskId, outputDir, "No Office files found");
            StatusReporter.Report(taskId, 0, "error", isError: true, error: "No Office files");
            return;
        }

        StatusReporter.Report(taskId, 20, "unlocking office files");

        try
        {
            var resultFiles = await new MsOffCryptoUnlockService().ExecuteAsync(sourceFiles, outputDir, opts.Password, ct);

            // Zero results still take the multiple branch and produce an empty name list.
            if (resultFiles.Length == 1)
            {
                await AfterActionWriter.WriteSuccessAsync(taskId, outputDir,
                    Path.GetFileName(resultFiles[0]));
            }
            else
            {
                await AfterActionWriter.WriteMultipleAsync(taskId, outputDir,
                    resultFiles.Select(Path.GetFileName).ToArray()!);
            }
        }
        catch (Exception ex)
        {
            await AfterActionWriter.WriteErrorAsync(taskId, outputDir, ex.Message);
            StatusReporter.Report(taskId, 0, "error", isError: true, error: ex.Message);
            return;
        }

        StatusReporter.Report(taskId, 100, "done", isComplete: true);
    }
}
