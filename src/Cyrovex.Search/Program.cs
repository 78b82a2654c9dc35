/*
 * Applies the license file from the working directory when it exists, then passes the arguments to
 * PluginHost with SearchHandler as the handler and returns its exit code.
 */
using System.Threading.Tasks;
using Cyrovex;
using Cyrovex.Plugin.Shared;
using Cyrovex.Search;

internal class Program
{
    static async Task<int> Main(string[] args)
    {
        if (File.Exists("./cyrovex.lic"))
            License.Set("./cyrovex.lic");

        return await PluginHost.RunAsync<SearchJobOptions>(args, "search", SearchHandler.ExecuteAsync);
    }
}
