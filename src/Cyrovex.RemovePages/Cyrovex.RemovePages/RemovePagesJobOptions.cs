using Cyrovex.Plugin.Shared;
using System.Diagnostics.CodeAnalysis;

namespace Cyrovex.RemovePages;

/// <summary>
/// Binds the remove-pages plugin's <c>--option</c> style CLI arguments.
/// </summary>
public sealed class RemovePagesJobOptions
{
    /// <summary>
    /// Pages/ranges to remove, e.g. <c>1,3,5-7</c>.
    /// </summary>
    [CliOption("remove-range", Required = true, Help = "Pages to remove, e.g. 1,3,5-7.")]
    public string RemoveRange { get; set; } = "";
}
