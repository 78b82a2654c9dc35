namespace Cyrovex.Plugin.Shared
{
    /// <summary>
    /// Describes all the options for accepted input from any plugin that expects it
    /// </summary>
    public enum PluginInputKind
    {
        /// <summary>
        /// The standard invocation...just do what the command line tells you
        /// </summary>
        CommandLine,

        /// <summary>
        /// The input should be treated as Base64...typically passed from server-based
        /// invocation of plugins.
        /// </summary>
        Base64,

        /// <summary>
        /// A --help flag may have been the only thing provided (no command line or other arguments)
        /// so provide helpful instructions
        /// </summary>
        Help
    }
}
