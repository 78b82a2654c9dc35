/*
 * Entry point that hands argument parsing, pool mode and exit codes to PluginHost.
 */
using Cyrovex.Plugin.Shared;

namespace Cyrovex.ArchiveExtract;

internal class Program
{
    private static Task<int> Main(string[] args) =>
        PluginHost.RunAsync<ArchiveExtractJobOptions>(args, "archive-extract", ArchiveExtractHandler.ExecuteAsync);
}
