/*
 * Applies the license file if present, then returns the doc-analyze host's exit code.
 */
using Cyrovex.DocAnalyze;
using Cyrovex.Plugin.Shared;

if (File.Exists("./cyrovex.lic"))
    Cyrovex.License.Set("./cyrovex.lic");

return await PluginHost.RunAsync<DocAnalyzeJobOptions>(args, "doc-analyze", DocAnalyzeHandler.ExecuteAsync);
