/*
 * Shared plugin entry point that picks pool mode, usage output or a single run from the arguments.
 * It binds the arguments through PluginInput, calls the handler and maps the result to an exit
 * code: 0 on success or help, 2 for usage and input errors, and 1 when the handler throws.
 */
using System.Diagnostics.CodeAnalysis;

namespace Cyrovex.Plugin.Shared;

public static class PluginHost
{
    // Bindable options T are made reachable for trimming/AOT via the inline signature
    // attribute; the framework enforces it at every call site.
    private const DynamicallyAccessedMemberTypes Bindable =
        DynamicallyAccessedMemberTypes.PublicParameterlessConstructor
      | DynamicallyAccessedMemberTypes.PublicProperties;

    public static async Task<int> RunAsync<[DynamicallyAccessedMembers(Bindable)] T>(
        string[] args, string name, Func<string, T, CancellationToken, Task> handler) where T : new()
    {
        // Pool mode: the container stays alive, receiving jobs on stdin.
        if (args.Length == 1 && args[0] == "--pool")
        {
            // Each pool job is bound from its base64 text alone, and the handler gets the task id
            // from the job line rather than from the bound result. Exceptions go to PoolRunner,
            // which reports them per job.
            await PoolRunner.RunAsync(async (taskId, base64, ct) =>
            {
                var result = PluginInput.Bind<T>(new[] { base64 });
                await handler(taskId, result.Options!, ct);
            });
            return 0;
        }

        if (args.Length == 0)
        {
            await Console.Error.WriteLineAsync($"Usage: {name} [--options] | <base64-task-json> | --pool");
            await Console.Error.WriteLineAsync(PluginInput.GenerateHelp<T>());
            return 2;
        }

        try
        {
            var result = PluginInput.Bind<T>(args);
            if (result.Kind == PluginInputKind.Help) return 0;
            await handler(result.TaskId, result.Options!, CancellationToken.None);
            return 0;
        }
        catch (PluginInputException ex)
        {
            await Console.Error.WriteLineAsync($"[{name}] {ex.Message}");
            return 2;
        }
        catch (Exception ex)
        {
            await Console.Error.WriteLineAsync($"[{name}] task failed: {ex}");
            return 1;
        }
    }
}
