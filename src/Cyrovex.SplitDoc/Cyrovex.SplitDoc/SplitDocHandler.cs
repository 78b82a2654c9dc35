/*
 * Runs one split task. It takes the first PDF returned from the top of the task's input folder and
 * splits it into the output folder. The outcome is recorded with AfterActionWriter and progress
 * with StatusReporter.
 */
using Cyrovex.Plugin.Shared;

namespace Cyrovex.SplitDoc;

public static class SplitDocHandler
{
    public static async Task ExecuteAsync(string taskId, SplitDocJobOptions opts, CancellationToken ct)
    {
        var inputDir = PluginEnvironment.TaskInputDir(taskId);
        var outputDir = PluginEnvironment.TaskOutputDir(taskId);
        Directory.CreateDirectory(outputDir);

        StatusReporter.Report(taskId, 5, step: "starting");

        // This call sits outside the try, so if the input folder does not exist its exception
        // leaves the handler with no after-action file written.
        var pdfs = Directory.GetFiles(inputDir, "*.pdf", SearchOption.TopDirectoryOnly);
        if (pdfs.Length == 0)
        {
            await AfterActionWriter.WriteErrorAsync(taskId, outputDir, "No PDF files found");
            StatusReporter.Report(taskId, 0, step: "error", isError: true, error: "No PDF files");
            return;
        }

        StatusReporter.Report(taskId, 20, step: "splitting");
        try
        {
            string[] produced = new SplitDocService().Execute(pdfs[0], outputDir, opts.SplitType, opts.Parameters);
            if (produced.Length == 0)
                throw new InvalidOperationException($"No pages selected by the parameters '{opts.Parameters}'");

            // One produced file is written as a single result. Two or more are recorded by file
            // name only.
            if (produced.Length == 1)
                await AfterActionWriter.WriteSuccessAsync(taskId, outputDir, Path.GetFileName(produced[0]));
            else
                await AfterActionWriter.WriteMultipleAsync(
                    taskId, outputDir, produced.Select(Path.GetFileName).ToArray());
        }
        catch (Exception ex)
        {
            // Failures are recorded in files, not rethrown, so the host still sees success and a
            // pool reports DONE.
            await AfterActionWriter.WriteErrorAsync(taskId, outputDir, ex.Message);
            StatusReporter.Report(taskId, 0, step: "error", isError: true, error: ex.Message);
            return;
        }

        StatusReporter.Report(taskId, 100, step: "done", isComplete: true);
    }
}
