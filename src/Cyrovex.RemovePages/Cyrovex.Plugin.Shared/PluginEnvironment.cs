namespace Cyrovex.Plugin.Shared;

/// <summary>
/// Central access points for the plugin input/output folders and task naming.
/// </summary>
public static class PluginEnvironment
{
    /// <summary>
    /// Read on every access. Only an unset variable falls back to the temp-folder default.
    /// </summary>
    public static string InputDirectory =>
        Environment.GetEnvironmentVariable("PLUGIN_INPUT_DIR")
        ?? Path.Combine(Path.GetTempPath(), "cyrovex", "input");

    public static string OutputDirectory =>
        Environment.GetEnvironmentVariable("PLUGIN_OUTPUT_DIR")
        ?? Path.Combine(Path.GetTempPath(), "cyrovex", "output");

    /// <summary>
    /// Each task gets its own subfolder, e.g. "abc" gives "&lt;input&gt;/abc".
    /// </summary>
    public static string TaskInputDir(string taskId) => Path.Combine(InputDirectory, taskId);
    public static string TaskOutputDir(string taskId) => Path.Combine(OutputDirectory, taskId);
}
