/*
 * Registers the local license file if present, then runs the split-doc plugin host.
 */
using Cyrovex.Plugin.Shared;
using Cyrovex.SplitDoc;

if (File.Exists("./cyrovex.lic"))
{
    Cyrovex.License.Set("./cyrovex.lic");
}

return await PluginHost.RunAsync<SplitDocJobOptions>(args, "split-doc", SplitDocHandler.ExecuteAsync);
