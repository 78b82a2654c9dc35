/*
 * Options bound from --query and --use-as-regex or from base64 task JSON. Neither option is marked
 * required.
 */
using Cyrovex.Plugin.Shared;

namespace Cyrovex.Search;

public sealed class SearchJobOptions
{
    [CliOption("query", Help = "Text or pattern to search for.")]
    public string Query { get; set; } = "";

    [CliOption("use-as-regex", Help = "Treat the query as a regular expression.")]
    public bool UseAsRegex { get; set; }
}
