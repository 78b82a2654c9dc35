/*
 * Starts the soffice-convert plugin and returns PluginHost's exit code.
 */
using Cyrovex.Plugin.Shared;
using Cyrovex.SofficeConvert;

return await PluginHost.RunAsync<SofficeConvertJobOptions>(
    args, "soffice-convert", SofficeConvertHandler.ExecuteAsync);
