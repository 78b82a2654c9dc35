/*
 * Runs one resume operation on the task's PDFs. The operation type, the job-description URL and
 * text, and the target industry go to ResumeService, which returns one output file. That file
 * becomes a single-file success marker with status 100. No PDFs, or any exception from the
 * service, gives an error marker with status 0.
 */
using Cyrovex.Plugin.Shared;

namespace Cyrovex.Resume;

public sealed class ResumeJobOptions
{
    [CliOption("operation-type", Help = "compare | improve | analyze | industry; anything else extracts (default 'analyze').")]
    public string OperationType { get; set; } = "analyze";

    [CliOption("job-desc-url", Help = "URL of the job description.")]
    public string? JobDescUrl { get; set; }

    [CliOption("job-desc-text", Help = "Text of the job description.")]
    public string? JobDescText { get; set; }

    [CliOption("target-industry", Help = "Target industry for the industry operation.")]
    public string? TargetIndustry { get; set; }
}

public static class ResumeHandler
{
    public static async Task ExecuteAsync(string taskId, ResumeJobOptions opts, CancellationToken ct)
    {
        var inputDir = PluginEnvironment.TaskInputDir(taskId);
        var outputDir = PluginEnvironment.TaskOutputDir(taskId);
        Directory.CreateDirectory(outputDir);

        StatusReporter.Report(taskId, 5, "starting");

        var pdfs = Directory.GetFiles(inputDir, "*.pdf", SearchOption.TopDirectoryOnly);
        if (pdfs.Length == 0)
        {
            await AfterActionWriter.WriteErrorAsync(taskId, outputDir, $"No PDF files found in: {inputDir}");
            StatusReporter.Report(taskId, 0, "error", isError: true, error: "No PDF files");
            return;
        }

        // The status step carries the raw operation type, as in 'running compare'. No option is
        // validated before the service sees it.
        StatusReporter.Report(taskId, 20, $"running {opts.OperationType}");

        try
        {
            // All PDFs go in one call but only one path comes back, so the marker here is never
            // multi-file.
            var outputFile = await new ResumeService().ExecuteAsync(pdfs, outputDir, opts.OperationType,
                opts.JobDescUrl, opts.JobDescText, opts.TargetIndustry, ct);
            await AfterActionWriter.WriteSuccessAsync(taskId, outputDir, Path.GetFileName(outputFile));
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
