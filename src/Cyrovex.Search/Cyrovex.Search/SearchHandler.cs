/*
 * Runs one search task: it reads PDFs from the task's input folder, asks SearchService for
 * matching files, and records the outcome twice, as the after-action JSON and as status.json
 * progress. Validation failures and search exceptions write an error JSON and a status with
 * progress 0. On success the status moves from 5 through 20 to 100.
 */
using Cyrovex.Plugin.Shared;

namespace Cyrovex.Search
{
    public static class SearchHandler
    {
        public static async Task ExecuteAsync(string taskId, SearchJobOptions opts, CancellationToken ct)
        {
            var inputDir = PluginEnvironment.TaskInputDir(taskId);
            var outputDir = PluginEnvironment.TaskOutputDir(taskId);
            Directory.CreateDirectory(outputDir);

            StatusReporter.Report(taskId, progressPercent: 5, step: "starting");

            // This call runs before the try block, so a missing input folder throws out to
            // PluginHost or PoolRunner instead of producing error JSON. Subfolders are not
            // searched.
            var pdfs = Directory.GetFiles(inputDir, "*.pdf", SearchOption.TopDirectoryOnly);
            if (pdfs.Length == 0)
            {
                await AfterActionWriter.WriteErrorAsync(taskId, outputDir,
                    $"No PDF files found in: {inputDir}");
                StatusReporter.Report(taskId, 0, "error", isError: true, error: "No PDF files");
                return;
            }

            var query = opts.Query;
            if (string.IsNullOrEmpty(query))
            {
                await AfterActionWriter.WriteErrorAsync(taskId, outputDir, "Query parameter is required");
                StatusReporter.Report(taskId, 0, "error", isError: true, error: "Missing query");
                return;
            }

            StatusReporter.Report(taskId, progressPercent: 20, step: "searching");

            try
            {
                var outputFiles = new SearchService().Execute(pdfs, outputDir, query, opts.UseAsRegex);

                // Zero matches take the multiple-file branch, which writes an empty file list with
                // an empty ResultFileName.
                if (outputFiles.Length == 1)
                    await AfterActionWriter.WriteSuccessAsync(taskId, outputDir,
                        Path.GetFileName(outputFiles[0]));
                else
                    await AfterActionWriter.WriteMultipleAsync(taskId, outputDir,
                        outputFiles.Select(Path.GetFileName).ToArray()!);
            }
            catch (Exception ex)
            {
                await AfterActionWriter.WriteErrorAsync(taskId, outputDir, ex.Message);
                StatusReporter.Report(taskId, 0, "error", isError: true, error: ex.Message);
                return;
            }

            StatusReporter.Report(taskId, progressPercent: 100, step: "done", isComplete: true);
        }
    }
}
