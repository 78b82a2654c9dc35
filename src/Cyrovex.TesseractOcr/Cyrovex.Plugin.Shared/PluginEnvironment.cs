/*
 * Resolves the plugin's input and output roots from environment variables, falling back to folders
 * under the system temp path. The task helpers add one validated task id folder beneath those
 * roots; both roots are read again on every access, and an empty variable is used as-is because
 * only null falls back.
 */
namespace Cyrovex.Plugin.Shared;

/// <summary>Standard directory resolution for plugins, overridable through environment variables.</summary>
public static class PluginEnvironment
{
    public static string InputDirectory => Environment.GetEnvironmentVariable("PLUGIN_INPUT_DIR")
        ?? Path.Combine(Path.GetTempPath(), "cyrovex", "input");
    public static string OutputDirectory => Environment.GetEnvironmentVariable("PLUGIN_OUTPUT_DIR")
        ?? Path.Combine(Path.GetTempPath(), "cyrovex", "output");
    public static string TaskInputDir(string taskId) => TaskDir(InputDirectory, taskId);
    public static string TaskOutputDir(string taskId) => TaskDir(OutputDirectory, taskId);

    private static string TaskDir(string baseDir, string taskId)
    {
        // Together these checks reject any id that would leave the base folder, e.g. "..", "a/b"
        // or a rooted path. The result is always a direct child of baseDir.
        if (string.IsNullOrEmpty(taskId)
            || taskId is "." or ".."
            || taskId.IndexOfAny(new[] { '/', '\\' }) >= 0
            || taskId.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
            || Path.IsPathRooted(taskId)
            || Path.GetFileName(taskId) != taskId)
            throw new ArgumentException($"Task id '{taskId}' is not a valid folder name.", nameof(taskId));
        return Path.Combine(baseDir, taskId);
    }
}
