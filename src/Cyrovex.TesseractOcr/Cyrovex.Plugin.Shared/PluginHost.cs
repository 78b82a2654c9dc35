using System.Diagnostics.CodeAnalysis;

namespace Cyrovex.Plugin.Shared;

/// <summary>
/// Entry-point wrapper that binds the option type (supporting both the CLI-flag and base64 call styles via
/// <see cref="PluginInput.Bind{T}"/>) and routes to either the long-lived worker pool (--pool) or the handler directly.
/// </summary>
public static class PluginHost
{
    /// <summary>
    /// Tells trimming to keep T's parameterless constructor and public properties, which Bind needs
    /// to create and fill the options.
    /// </summary>
    private const DynamicallyAccessedMemberTypes Bindable = DynamicallyAccessedMemberTypes.PublicParameterlessConstructor | DynamicallyAccessedMemberTypes.PublicProperties;

    public static async Task<int> RunAsync<[DynamicallyAccessedMembers(Bindable)] T>(string[] args, string name, Func<string, T, CancellationToken, Task> handler) where T : new()
    {
        // Pool mode is chosen only when --pool is the sole argument. Each stdin payload is bound
        // as one base64 argument, and handler exceptions propagate to PoolRunner, which reports
        // FAIL.
        if (args.Length == 1 && args[0] == "--pool")
        {
            await PoolRunner.RunAsync(async (taskId, base64, ct) =>
            {
                var input = PluginInput.Bind<T>(new[] { base64 });
                await handler(taskId, input.Options!, ct);
            });
            // Reached once the pool loop ends on stdin EOF or cancellation.
            return 0;
        }

        if (args.Length == 0)
        {
            Console.Error.WriteLine($"Usage: {name} [--options] | <base64-task-json> | --pool");
            Console.Error.WriteLine(PluginInput.GenerateHelp<T>());
            // Exit codes are 2 for usage or input errors, 1 for handler failure, and 0 for success
            // or help.
            return 2;
        }

        try
        {
            var result = PluginInput.Bind<T>(args);
            if (result.Kind == PluginInputKind.Help) return 0;
            // One-shot runs have no cancellation source.
            await handler(result.TaskId, result.Options!, CancellationToken.None);
            return 0;
        }
        catch (PluginInputException ex)
        {
            Console.Error.WriteLine($"[{name}] {ex.Message}");
            return 2;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[{name}] task failed: {ex}");
            return 1;
        }
    }
}
