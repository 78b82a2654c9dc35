/*
 * Answers one chat query for a task. After checking that a query was given, it passes the query,
 * the optional system message and the token limit to ChatService, which returns one output file.
 * That file becomes a single-file success marker with status 100. An empty query or any exception
 * from the service gives an error marker with status 0.
 */
using Cyrovex.Plugin.Shared;

namespace Cyrovex.Chat;

public sealed class ChatJobOptions
{
    [CliOption("query", Help = "Question to ask.")]
    public string Query { get; set; } = "";

    [CliOption("system-message", Help = "Optional system message.")]
    public string? SystemMessage { get; set; }

    [CliOption("max-tokens", Help = "Maximum tokens in the reply (default 1024).")]
    public int MaxTokens { get; set; } = 1024;
}

public static class ChatHandler
{
    public static async Task ExecuteAsync(string taskId, ChatJobOptions opts, CancellationToken ct)
    {
        var inputDir = PluginEnvironment.TaskInputDir(taskId);
        var outputDir = PluginEnvironment.TaskOutputDir(taskId);
        Directory.CreateDirectory(inputDir);
        Directory.CreateDirectory(outputDir);

        StatusReporter.Report(taskId, 5, "starting");

        // Null and empty both stop here, but a query of only spaces passes and reaches the
        // service.
        if (string.IsNullOrEmpty(opts.Query))
        {
            await AfterActionWriter.WriteErrorAsync(taskId, outputDir, "Query parameter is required");
            StatusReporter.Report(taskId, 0, "error", isError: true, error: "Missing query");
            return;
        }

        StatusReporter.Report(taskId, 20, "asking");

        try
        {
            var outputFile = await new ChatService().ExecuteAsync(inputDir, outputDir, opts.Query, opts.SystemMessage, opts.MaxTokens, ct);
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
