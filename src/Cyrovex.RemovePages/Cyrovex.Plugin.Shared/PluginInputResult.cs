namespace Cyrovex.Plugin.Shared;

/// <summary>
/// The outcome of binding plugin arguments.
/// </summary>
/// <typeparam name="T">The job options type.</typeparam>
public sealed class PluginInputResult<T>
{
    /// <summary>
    /// Gets how the arguments were given.
    /// </summary>
    public required PluginInputKind Kind { get; init; }

    /// <summary>
    /// Gets the bound options.
    /// </summary>
    public T? Options { get; init; }

    /// <summary>
    /// Gets the task id.
    /// </summary>
    public string TaskId { get; init; } = "";
}
