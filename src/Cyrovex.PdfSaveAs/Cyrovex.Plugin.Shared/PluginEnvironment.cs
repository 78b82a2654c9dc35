namespace Cyrovex.Plugin.Shared;

/// <summary>
/// Per-task input/output directory layout: INPUT/OUTPUT base dirs keyed by taskId.
/// The base dirs come from PLUGIN_INPUT_DIR / PLUGIN_OUTPUT_DIR, falling back to
/// folders under the system temp path.
/// </summary>
public static class PluginEnvironment
{
    /// <summary>
    /// Read on every access. An empty variable is not null, so it yields an empty base, which
    /// TaskDir resolves as the current directory.
    /// </summary>
    public static string InputDirectory =>
        Environment.GetEnvironmentVariable("PLUGIN_INPUT_DIR")
        ?? Path.Combine(Path.GetTempPath(), "cyrovex", "input");

    public static string OutputDirectory =>
        Environment.GetEnvironmentVariable("PLUGIN_OUTPUT_DIR")
        ?? Path.Combine(Path.GetTempPath(), "cyrovex", "output");

    public static string TaskInputDir(string taskId) =>
        TaskDir(InputDirectory, taskId);

    public static string TaskOutputDir(string taskId) =>
        TaskDir(OutputDirectory, taskId);

    /// <summary>
    /// Rejects task ids that leave the base folder, such as "..", rooted paths or an empty id.
    /// </summary>
    private static string TaskDir(string baseDir, string taskId)
    {
        string path = Path.Combine(baseDir, taskId);
        string root = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir);
        // The trailing separator stops a sibling such as "output2" from passing the prefix check
        // against "output".
        if (!Path.EndsInDirectorySeparator(root))
            root += Path.DirectorySeparatorChar;
        string full = Path.GetFullPath(string.IsNullOrEmpty(path) ? "." : path);
        if (!full.StartsWith(root, StringComparison.Ordinal))
            throw new ArgumentException($"Invalid task id: {taskId}", nameof(taskId));
        // Returns the combined path, not the normalized one, so it stays relative when the base is
        // relative.
        return path;
    }
}
