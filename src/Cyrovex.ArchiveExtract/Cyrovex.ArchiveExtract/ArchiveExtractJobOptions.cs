/*
 * Options bound from the command line or task JSON for archive extraction.
 */
using Cyrovex.Plugin.Shared;

namespace Cyrovex.ArchiveExtract;

public sealed class ArchiveExtractJobOptions
{
    [CliOption("password", Help = "Password for encrypted archives; null if none.")]
    public string? Password { get; set; }
}
