/*
 * Applies the license file if present, then returns the ocr-searchable host's exit code.
 */
using Cyrovex.OcrSearchable;
using Cyrovex.Plugin.Shared;

if (File.Exists("./cyrovex.lic"))
    Cyrovex.License.Set("./cyrovex.lic");

return await PluginHost.RunAsync<OcrSearchableJobOptions>(args, "ocr-searchable", OcrSearchableHandler.ExecuteAsync);
