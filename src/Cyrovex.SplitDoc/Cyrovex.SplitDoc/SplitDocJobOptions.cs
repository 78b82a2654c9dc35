using Cyrovex.Plugin.Shared;

namespace Cyrovex.SplitDoc;

/// <summary>
/// Per-plugin job options for SplitDoc.
/// </summary>
public sealed class SplitDocJobOptions
{
    /// <summary>
    /// Strategy code: 1=All Pages, 2=Odd/Even, 3=Custom Boundary, 4=Custom Ranges,
    /// 5=Combine Ranges, 6=N-Page Chunks. Default 1.
    /// </summary>
    [CliOption("split-type", Help = "Split strategy code (default 1).")]
    public int SplitType { get; set; } = 1;

    /// <summary>
    /// Strategy-specific parameters. Examples:
    /// <list type="bullet">
    ///   <item>Type 3: page number where the second document starts.</item>
    /// </list>
    /// </summary>
    [CliOption("parameters", Help = "Strategy-specific parameters; null = none.")]
    public string? Parameters { get; set; }
}
