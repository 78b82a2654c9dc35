/*
 * Passes ./cyrovex.lic to Cyrovex.License.Set when that file exists, then runs the
 * extract-metadata handler through PluginHost and returns its exit code.
 */
using Cyrovex.ExtractMetadata;
using Cyrovex.Plugin.Shared;

internal class Program
{
    private static Task<int> Main(string[] args)
    {
        if (File.Exists("./cyrovex.lic"))
        {
            Cyrovex.License.Set("./cyrovex.lic");
        }

        return PluginHost.RunAsync<ExtractMetadataJobOptions>(
            args, "extract-metadata", ExtractMetadataHandler.ExecuteAsync);
    }
}
