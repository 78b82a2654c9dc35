/*
 * Supplies the shared input and output roots, each with a temp-folder fallback, and builds each
 * task's folder as the root joined with the task id. An id that resolves outside its root is
 * rejected.
 */
using System;
using System.IO;

namespace Cyrovex.Plugin.Shared;

/// <summary>Каталоги входа/выхода, общие с Cyrovex.exe (env PLUGIN_INPUT_DIR / PLUGIN_OUTPUT_DIR).</summary>
public static class PluginEnvironment
{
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
        var root = Path.GetFullPath(baseDir);
        var prefix = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(Path.Combine(root, taskId));
        // An empty id resolves to the root itself, which lacks the trailing separator, so it
        // throws unless the root already ends in one.
        if (!full.StartsWith(prefix, StringComparison.Ordinal))
            throw new ArgumentException($"Task id '{taskId}' does not resolve to a folder inside '{baseDir}'.", nameof(taskId));
        // The check used the full path, but the returned path is built from the raw baseDir and
        // id. A relative root stays relative, and an id like 'a/../b' passes and comes back as
        // baseDir/a/../b.
        return Path.Combine(baseDir, taskId);
    }
}
