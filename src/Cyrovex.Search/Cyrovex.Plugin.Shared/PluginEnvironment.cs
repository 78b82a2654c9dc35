/*
 * Resolves the input and output folders from PLUGIN_INPUT_DIR and PLUGIN_OUTPUT_DIR, falling back
 * to cyrovex/input and cyrovex/output under the temp path. The variables are re-read on every
 * access.
 */
namespace Cyrovex.Plugin.Shared
{
    public static class PluginEnvironment
    {
        public static string InputDirectory =>
            Environment.GetEnvironmentVariable("PLUGIN_INPUT_DIR")
            ?? Path.Combine(Path.GetTempPath(), "cyrovex", "input");

        public static string OutputDirectory =>
            Environment.GetEnvironmentVariable("PLUGIN_OUTPUT_DIR")
            ?? Path.Combine(Path.GetTempPath(), "cyrovex", "output");

        public static string TaskInputDir(string taskId) => CombineWithin(InputDirectory, taskId);
        public static string TaskOutputDir(string taskId) => CombineWithin(OutputDirectory, taskId);

        /// <summary>
        /// Validates against the fully resolved base but returns the unresolved combination. For
        /// example, base /data/out with id "abc" gives /data/out/abc, while "../in" or a rooted id
        /// resolves outside the base and throws. An id that resolves to the base itself is allowed.
        /// </summary>
        private static string CombineWithin(string baseDir, string taskId)
        {
            var root = string.IsNullOrEmpty(baseDir) ? Directory.GetCurrentDirectory() : Path.GetFullPath(baseDir);
            var full = Path.GetFullPath(Path.Combine(root, taskId));
            var prefix = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
            if (!full.StartsWith(prefix, StringComparison.Ordinal) && !string.Equals(full, root, StringComparison.Ordinal))
                throw new ArgumentException($"Task id '{taskId}' does not resolve to a folder inside '{baseDir}'.", nameof(taskId));
            return Path.Combine(baseDir, taskId);
        }
    }
}
