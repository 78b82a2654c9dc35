namespace Cyrovex.Plugin.Shared;

/// <summary>
/// Cross-platform environment resolution. Honors PLUGIN_INPUT_DIR / PLUGIN_OUTPUT_DIR when set;
/// defaults to a folder under the system temp path on every OS.
/// No hardcoded drive letters.
/// </summary>
public static class PluginEnvironment
{
    /// <summary>
    /// The ?? applies only when the variable is unset. An empty value is used as is and resolves
    /// against the current directory in TaskDir.
    /// </summary>
    public static string InputDirectory =>
        Environment.GetEnvironmentVariable("PLUGIN_INPUT_DIR")
        ?? Path.Combine(Path.GetTempPath(), "cyrovex", "input");

    public static string OutputDirectory =>
        Environment.GetEnvironmentVariable("PLUGIN_OUTPUT_DIR")
        ?? Path.Combine(Path.GetTempPath(), "cyrovex", "output");

    public static string TaskInputDir(string taskId) => TaskDir(InputDirectory, taskId);
    public static string TaskOutputDir(string taskId) => TaskDir(OutputDirectory, taskId);

    private static string TaskDir(string baseDir, string taskId)
    {
        var path = Path.Combine(baseDir, taskId);
        // The trailing separator stops a sibling such as "input2" from passing. Ids like ".." or
        // rooted paths are rejected.
        var root = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir);
        if (!root.EndsWith(Path.DirectorySeparatorChar)) root += Path.DirectorySeparatorChar;
        if (!Path.GetFullPath(path).StartsWith(root, StringComparison.Ordinal))
            throw new ArgumentException("Task id must name a folder inside the base folder.", nameof(taskId));
        // The combined path is returned, not the normalized full path.
        return path;
    }
}
