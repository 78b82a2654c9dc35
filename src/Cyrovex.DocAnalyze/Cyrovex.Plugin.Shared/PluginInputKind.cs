namespace Cyrovex.Plugin.Shared;

/// <summary>
/// Тип, который описывает будет ли плагин анализировать аргументы командной строки, или ожидает входной поток.
/// </summary>
public enum PluginInputKind
{
    /// <summary>
    /// Values are implicit, so CommandLine is zero and the default; reordering renumbers members.
    /// </summary>
    CommandLine,
    Base64,
    Help
}
