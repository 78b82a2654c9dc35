using System.Text.Json;
using Cyrovex.OptionsShared.Models.Response;

namespace Cyrovex.Plugin.Shared;

/// <summary>
/// Reads the environment variables passed by the plugin host.
/// </summary>
public static class PluginEnvironment
{
    /// <summary>
    /// Falls back to the temp folder only when the variable is unset. An empty value is kept as is
    /// and then resolves to the current directory.
    /// </summary>
    public static string InputDirectory =>
        Environment.GetEnvironmentVariable("PLUGIN_INPUT_DIR")
        ?? Path.Combine(Path.GetTempPath(), "cyrovex", "input");

    public static string OutputDirectory =>
        Environment.GetEnvironmentVariable("PLUGIN_OUTPUT_DIR")
        ?? Path.Combine(Path.GetTempPath(), "cyrovex", "output");

    /// <summary>Full path to a task-specific input subfolder under the shared root.</summary>
    public static string TaskInputDir(string taskId) => Under(InputDirectory, taskId);

    /// <summary>Full path to a task-specific output subfolder under the shared root.</summary>
    public static string TaskOutputDir(string taskId) => Under(OutputDirectory, taskId);

    private static string Under(string root, string taskId)
    {
        var path = Path.Combine(root, taskId);
        var rootFull = Path.GetFullPath(string.IsNullOrEmpty(root) ? "." : root);
        if (!Path.EndsInDirectorySeparator(rootFull))
            rootFull += Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(string.IsNullOrEmpty(path) ? "." : path);
        // The resolved path must lie under the root plus a separator, so ".." segments or a rooted
        // task id throw.
        if (!full.StartsWith(rootFull, StringComparison.Ordinal))
            throw new ArgumentException($"Task id '{taskId}' does not name a folder under '{root}'.", nameof(taskId));
        // Returns the combined path, not the normalized one.
        return path;
    }
}
