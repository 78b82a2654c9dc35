using Cyrovex.Plugin.Shared;

namespace Cyrovex.Split;

/// <summary>
/// Satisfies PluginHost's binding requirements: a public parameterless constructor and public
/// settable properties, with defaults used when an option is absent.
/// </summary>
public sealed class SplitJobOptions
{
    /// <summary>Pages to extract, e.g. "1,3,5-7" (empty = all pages).</summary>
    [CliOption("range", Help = "Pages to extract, e.g. 1,3,5-7 (default: every page).")]
    public string? Range { get; set; }

    /// <summary>Single page number to extract; 0 means unused.</summary>
    [CliOption("page", Help = "Single page number to extract; 0 means unused.")]
    public int Page { get; set; } = 0;

    /// <summary>Output file name pattern; [N] is replaced with the page number.</summary>
    [CliOption("save-pattern", Help = "Output file name pattern; [N] is replaced by the page number.")]
    public string SavePattern { get; set; } = "split_[N].pdf";
}
