namespace Cyrovex.Plugin.Shared;

/// <summary>
/// Describes how the plugin was invoked.
/// </summary>
public enum PluginInputKind
{
    /// <summary>Invoked from the command line.</summary>
    CommandLine,
    /// <summary>Invoked via Base64-encoded JSON input.</summary>
    Base64,
    /// <summary>Help was requested.</summary>
    Help,
}
