/*
 * Hands all arguments to PluginHost for the archive step and returns its exit code synchronously.
 */
using Cyrovex.ArchiveCreate;
using Cyrovex.Plugin.Shared;

/// <summary>
/// Console entrypoint.
/// </summary>
internal class Program
{
    private static int Main(string[] args)
    {
        return PluginHost.RunAsync<ArchiveCreateJobOptions>(args, "archive-create", ArchiveCreateHandler.ExecuteAsync).GetAwaiter().GetResult();
    }
}
