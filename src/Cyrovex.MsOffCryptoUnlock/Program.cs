/*
 * Hands the arguments and the unlock handler to PluginHost and returns its exit code.
 */
using Cyrovex.MsOffCryptoUnlock;
using Cyrovex.Plugin.Shared;

return await PluginHost.RunAsync<MsOffCryptoUnlockJobOptions>(args, "msoffcrypto-unlock", MsOffCryptoUnlockHandler.ExecuteAsync);
