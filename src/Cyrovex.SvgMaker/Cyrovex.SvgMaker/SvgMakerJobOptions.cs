/*
 * Parameters for one SVG task. PluginInput binds them from the named CLI options, or from base64
 * task JSON by case-insensitive property name.
 */
using System.Text.Json;
using Cyrovex.Entities.Llm;
using Cyrovex.Plugin.Shared;

namespace Cyrovex.SvgMaker;

public sealed class SvgMakerJobOptions
{
    [CliOption("query", Help = "Description of the SVG to generate.")]
    public string Query { get; set; } = "";

    [CliOption("max-iterations", Help = "Refinement iterations, clamped to 1-5 (default 3).")]
    public int MaxIterations { get; set; } = 3;

    [CliOption("previous-svg-context", Help = "Prior SVG to iterate on; null = start fresh.")]
    public string? PreviousSvgContext { get; set; }
}
