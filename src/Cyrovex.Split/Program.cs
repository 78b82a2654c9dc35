/*
 * Registers the license file when one exists in the working directory, then hands all arguments to
 * the shared plugin host.
 */
using Cyrovex.Plugin.Shared;
using Cyrovex.Split;

internal class Program
{
    static async Task<int> Main(string[] args)
    {
        if (File.Exists("./cyrovex.lic"))
            Cyrovex.License.Set("./cyrovex.lic");

        return await PluginHost.RunAsync<SplitJobOptions>(args, "split", SplitHandler.ExecuteAsync);
    }
}
