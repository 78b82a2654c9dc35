/*
 * Resolves the input and output roots from PLUGIN_INPUT_DIR and PLUGIN_OUTPUT_DIR on each access,
 * falling back to cyrovex/input and cyrovex/output under the temp folder, and builds per-task
 * subfolders.
 */
using System;
using System.IO;

namespace Cyrovex.Plugin.Shared;

public static class PluginEnvironment
{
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

    private static string TaskDir(string baseDir, string taskId)
    {
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(baseDir));
        var dir = Path.GetFullPath(Path.Combine(root, taskId));
        // The task id must resolve to a direct child of the root: "a/b", ".." or an empty id all
        // fail this parent comparison and throw.
        if (!string.Equals(Path.GetDirectoryName(dir), root, StringComparison.Ordinal))
            throw new ArgumentException("Task id must name a single folder: " + taskId, nameof(taskId));
        // Returns the plain combination, so a relative base stays relative.
        return Path.Combine(baseDir, taskId);
    }
}
