/*
 * Applies the license file if present, then returns the add-table host's exit code.
 */
using Cyrovex.AddTable;
using Cyrovex.Plugin.Shared;

if (File.Exists("./cyrovex.lic"))
    Cyrovex.License.Set("./cyrovex.lic");

return await PluginHost.RunAsync<AddTableJobOptions>(args, "add-table", AddTableHandler.ExecuteAsync);
