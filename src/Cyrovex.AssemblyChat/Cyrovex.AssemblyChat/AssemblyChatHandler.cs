/*
 * Runs one assembly-chat task by passing the task folders and command options to
 * AssemblyChatService, together with the cancellation token. Unlike the PDF handlers it checks no
 * input files itself, and it creates the input folder too, so an empty task still reaches the
 * service. Status goes 5, 20, then 100 on success, or 0 with an error on any exception. The
 * returned files become a single-file or multi-file marker.
 */
using Cyrovex.Plugin.Shared;

namespace Cyrovex.AssemblyChat;

public sealed class AssemblyChatJobOptions
{
    [CliOption("command", Help = "scan | stats | chat (default 'scan').")]
    public string Command { get; set; } = "scan";

    [CliOption("query", Help = "Question for the chat command.")]
    public string? Query { get; set; }

    [CliOption("nuget-package", Help = "NuGet package to download when the task holds no .dll.")]
    public string? NugetPackage { get; set; }

    [CliOption("nuget-version", Help = "NuGet package version (default 'latest').")]
    public string NugetVersion { get; set; } = "latest";

    [CliOption("generate-svg", Help = "Also write an SVG diagram when scanning.")]
    public bool GenerateSvg { get; set; }

    [CliOption("alt", Help = "Number of alternative answers for chat; none = no alternatives.")]
    public int? Alt { get; set; }
}

public static class AssemblyChatHandler
{
    public static async Task ExecuteAsync(string taskId, AssemblyChatJobOptions opts, CancellationToken ct)
    {
        var inputDir = PluginEnvironment.TaskInputDir(taskId);
        var outputDir = PluginEnvironment.TaskOutputDir(taskId);
        Directory.CreateDirectory(inputDir);
        Directory.CreateDirectory(outputDir);

        StatusReporter.Report(taskId, 5, "starting");
        StatusReporter.Report(taskId, 20, $"running {opts.Command}");

        try
        {
            // A missing query is passed as an empty string, so the service never gets null for it.
            // NugetPackage and Alt stay nullable.
            var outputs = await new AssemblyChatService().ExecuteAsync(inputDir, outputDir, opts.Command, opts.Query ?? "",
                opts.NugetPackage, opts.NugetVersion, opts.GenerateSvg, opts.Alt, ct);
            if (outputs.Length == 1)
                await AfterActionWriter.WriteSuccessAsync(taskId, outputDir, Path.GetFileName(outputs[0]));
            else
                await AfterActionWriter.WriteMultipleAsync(taskId, outputDir, outputs.Select(Path.GetFileName).ToArray());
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
