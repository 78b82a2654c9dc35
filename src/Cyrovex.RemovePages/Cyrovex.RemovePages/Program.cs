using Cyrovex.Plugin.Shared;

namespace Cyrovex.RemovePages;

/// <summary>
/// Entry point for the Remove Pages plugin. Runs in these modes:
/// 1. Command-line mode with <c>--option value</c> arguments (recommended).
/// 2. Legacy base64-encoded task JSON as the only argument (bootstrap ABI / backwards compatible).
/// 3. <c>--pool</c> as a persistent worker reading tasks from stdin.
///
/// Development: pass options after <c>--</c> in <c>dotnet run</c>, e.g.
/// <c>dotnet run --project src/Cyrovex.RemovePages -- --remove-range 1,3,5-7</c>
/// </summary>
internal class Program
{
    /// <summary>
    /// Main entry point for the plugin.
    /// </summary>
    /// <param name="args">Command-line arguments.</param>
    /// <returns>A task representing the asynchronous operation.</returns>
    private static async Task<int> Main(string[] args)
    {
        // The licence is applied, when present, before any job runs.
        if (File.Exists("./cyrovex.lic"))
        {
            Cyrovex.License.Set("./cyrovex.lic");
        }

        // Proven pattern: plugin = job options + handler; PluginHost wires options binding,
        // error handling and the warm-pool mode into one call.
        return await PluginHost.RunAsync<RemovePagesJobOptions>(
            args,
            "remove-pages",
            RemovePagesHandler.ExecuteAsync);
    }
}
