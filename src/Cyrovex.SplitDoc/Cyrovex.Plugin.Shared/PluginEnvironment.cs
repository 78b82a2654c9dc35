namespace Cyrovex.Plugin.Shared;

public static class PluginEnvironment
{
    /// <summary>
    /// Root directory where per-task input artifacts live.
    /// Overridable via the PLUGIN_INPUT_DIR environment variable.
    /// </summary>
    public static string InputDirectory =>
        Environment.GetEnvironmentVariable("PLUGIN_INPUT_DIR")
        ?? Path.Combine(Path.GetTempPath(), "cyrovex", "input");

    /// <summary>
    /// Root directory where per-task output artifacts (result file, AfterActionParams.json,
    /// status.json) are written. Overridable via the PLUGIN_OUTPUT_DIR environment variable.
    /// </summary>
    public static string OutputDirectory =>
        Environment.GetEnvironmentVariable("PLUGIN_OUTPUT_DIR")
        ?? Path.Combine(Path.GetTempPath(), "cyrovex", "output");

    public static string TaskInputDir(string taskId) => Path.Combine(InputDirectory, taskId);
    /// <summary>
    /// Per-task folder: taskId "t1" gives &lt;OutputDirectory&gt;/t1, where writers put status.json
    /// and the result files.
    /// </summary>
    public static string TaskOutputDir(string taskId) => Path.Combine(OutputDirectory, taskId);
}
