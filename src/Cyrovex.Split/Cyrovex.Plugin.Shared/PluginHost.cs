using System.Diagnostics.CodeAnalysis;

namespace Cyrovex.Plugin.Shared;

/// <summary>
/// Supplies the plugin entry point's shared shell: the --pool loop, exit-code
/// mapping (0 success / 1 task failure / 2 bad invocation) and top-level error logging.
/// </summary>
public static class PluginHost
{
    private const DynamicallyAccessedMemberTypes Bindable =
        DynamicallyAccessedMemberTypes.PublicParameterlessConstructor | DynamicallyAccessedMemberTypes.PublicProperties;

    /// <summary>
    /// Routes args to either the warm-pool loop ("--pool") or the bind-and-run path for a
    /// one-off invocation.
    /// </summary>
    public static async Task<int> RunAsync<[DynamicallyAccessedMembers(Bindable)] T>(
        string[] args,
        string name,
        Func<string, T, CancellationToken, Task> handler) where T : new()
    {
        // Pool mode starts only when "--pool" is the single argument. With extra arguments the
        // call falls through to the one-off path.
        if (args is ["--pool"])
        {
            await PoolRunner.RunAsync(
                async (taskId, base64, ct) =>
                {
                    // Each pool line's base64 payload is bound as if it were the only argument.
                    // Exceptions propagate to PoolRunner, which replies FAIL instead of mapping an
                    // exit code.
                    var result = PluginInput.Bind<T>([base64]);
                    await handler(taskId, result.Options!, ct);
                });
            // Reached once the pool loop ends, for example when the host closes stdin.
            return 0;
        }

        if (args.Length == 0)
        {
            await Console.Error.WriteLineAsync("Usage: " + name + " [--options] | <base64-task-json> | --pool");
            await Console.Error.WriteLineAsync(PluginInput.GenerateHelp<T>());
            return 2;
        }

        try
        {
            var bound = PluginInput.Bind<T>(args);
            if (bound.Kind == PluginInputKind.Help)
                return 0;
            await handler(bound.TaskId, bound.Options!, CancellationToken.None);
            return 0;
        }
        catch (PluginInputException ex)
        {
            // Input errors map to exit code 2, like a bad invocation. Any other exception counts
            // as a task failure with exit code 1.
            await Console.Error.WriteLineAsync("[" + name + "] " + ex.Message);
            return 2;
        }
        catch (Exception ex)
        {
            await Console.Error.WriteLineAsync($"[{name}] task failed: {ex}");
            return 1;
        }
    }
}
