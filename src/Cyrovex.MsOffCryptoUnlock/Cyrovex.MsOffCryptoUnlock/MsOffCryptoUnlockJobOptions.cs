/*
 * Holds the --password option. When it is left empty, the service passes no -p flag.
 */
namespace Cyrovex.MsOffCryptoUnlock;

using Cyrovex.Plugin.Shared;

public sealed class MsOffCryptoUnlockJobOptions
{
    [CliOption("password", Help = "Password protecting the Office documents.")]
    public string Password { get; set; } = "";
}
