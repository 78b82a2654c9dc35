namespace Cyrovex.Plugin.Shared;

/// <summary>
/// Kind of input a plugin needs.
/// </summary>
public enum PluginInputKind
{
    /// <summary>Plugin takes command-line arguments.</summary>
    CommandLine = 0,

    /// <summary>Plugin takes a base64 PDF.</summary>
    Base64 = 1,

    /// <summary>Plugin emits usage text.</summary>
    Help = 2,
}
