/*
 * Applies the license file if present, then returns the chat host's exit code.
 */
using Cyrovex.Chat;
using Cyrovex.Plugin.Shared;

if (File.Exists("./cyrovex.lic"))
    Cyrovex.License.Set("./cyrovex.lic");

return await PluginHost.RunAsync<ChatJobOptions>(args, "chat", ChatHandler.ExecuteAsync);
