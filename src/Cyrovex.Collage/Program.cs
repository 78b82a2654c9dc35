/*
 * Applies cyrovex.lic when present, then runs the collage plugin through PluginHost.
 */
using Cyrovex;
using Cyrovex.Collage;
using Cyrovex.Plugin.Shared;

// Activate license if available
if (File.Exists("./cyrovex.lic"))
    License.Set("./cyrovex.lic");

return await PluginHost.RunAsync<CollageJobOptions>(args, "collage", CollageHandler.ExecuteAsync);
