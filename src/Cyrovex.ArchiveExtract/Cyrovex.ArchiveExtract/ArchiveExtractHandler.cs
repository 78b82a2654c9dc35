/*
 * Runs one archive-extract task: it lists the archives at the top level of the task's input
 * directory, passes them with the optional password to ArchiveExtractService, and records the
 * outcome as an after-action sidecar through AfterActionWriter and as status.json through
 * StatusReporter. Progress goes 5, 20, then 100, or 0 on error. Failures during extraction become
 * an error sidecar and status instead of an exception.
 */
using System.Text.Json;

namespace Cyrovex.ArchiveExtract;

public static class ArchiveExtractHandler
{
    public static async Task ExecuteAsync(string taskId, ArchiveExtractJobOptions opts, CancellationToken ct)
    {
        var inputDir = Cyrovex.Plugin.Shared.PluginEnvironment.TaskInputDir(taskId);
        var outputDir = Cyrovex.Plugin.Shared.PluginEnvironment.TaskOutputDir(taskId);
        Directory.CreateDirectory(outputDir);

        Cyrovex.Plugin.Shared.StatusReporter.Report(taskId, 5, "starting");

        var archiveExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".zip", ".rar", ".7z", ".tar", ".gz", ".bz2", ".tgz", ".tbz2",
        };

        // Matching uses Path.GetExtension, so only the last suffix counts: "data.tar.gz" qualifies
        // through ".gz". A missing input directory throws here, outside the try.
        var archiveFiles = Directory.GetFiles(inputDir, "*", SearchOption.TopDirectoryOnly)
            .Where(f => archiveExtensions.Contains(Path.GetExtension(f)))
            .ToArray();

        if (archiveFiles.Length == 0)
        {
            await Cyrovex.Plugin.Shared.AfterActionWriter.WriteErrorAsync(taskId, outputDir, "No archive files found");
            Cyrovex.Plugin.Shared.StatusReporter.Report(taskId, 0, "error", isError: true, error: "No archive files");
            return;
        }

        Cyrovex.Plugin.Shared.StatusReporter.Report(taskId, 20, "extracting");
        try
        {
            var results = new ArchiveExtractService().Execute(archiveFiles, outputDir, opts.Password);
            // One result gives a single-file sidecar. Zero or several results give the multi-file
            // form, with names made relative to outputDir.
            if (results.Length == 1)
            {
                await Cyrovex.Plugin.Shared.AfterActionWriter.WriteSuccessAsync(taskId, outputDir, Path.GetRelativePath(outputDir, results[0]));
            }
            else
            {
                await Cyrovex.Plugin.Shared.AfterActionWriter.WriteMultipleAsync(taskId, outputDir, results.Select(r => Path.GetRelativePath(outputDir, r)).ToArray());
            }
        }
        catch (Exception ex)
        {
            await Cyrovex.Plugin.Shared.AfterActionWriter.WriteErrorAsync(taskId, outputDir, ex.Message);
            Cyrovex.Plugin.Shared.StatusReporter.Report(taskId, 0, "error", isError: true, error: ex.Message);
            return;
        }

        Cyrovex.Plugin.Shared.StatusReporter.Report(taskId, 100, "done", isComplete: true);
    }
}
