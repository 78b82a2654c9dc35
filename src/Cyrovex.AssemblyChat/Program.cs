/*
 * Runs the assembly-chat handler with no license step and returns its exit code.
 */
using Cyrovex.AssemblyChat;
using Cyrovex.Plugin.Shared;

return await PluginHost.RunAsync<AssemblyChatJobOptions>(args, "assembly-chat", AssemblyChatHandler.ExecuteAsync);
