/*
 * Entry point shared by plugins. It chooses pool mode, usage output or one-shot binding from the
 * arguments, calls the handler, and turns the outcome into a process exit code.
 */
using System.Diagnostics.CodeAnalysis;

namespace Cyrovex.Plugin.Shared;

public static class PluginHost
{
    const DynamicallyAccessedMemberTypes Bindable =
        DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.PublicParameterlessConstructor;

    public static async Task<int> RunAsync<[DynamicallyAccessedMembers(Bindable)] T>(
        string[] args,
        string name,
        Func<string, T, CancellationToken, Task> handler) where T : new()
    {
        // Only the exact single argument --pool selects this mode. The handler gets each stdin
        // line's id, not any ID inside its JSON, and PoolRunner turns handler failures into FAIL
        // lines.
        if (args.Length == 1 && args[0] == "--pool")
        {
            // Persistent pool mode: announce READY, then process tasks from stdin one-by-one
            await PoolRunner.RunAsync(async (taskId, b64, ct) =>
            {
                var input = PluginInput.Bind<T>([b64]);
                await handler(taskId, input.Options!, ct);
            });
            return 0;
        }

        if (args.Length == 0)
        {
            Console.Error.WriteLine("Usage: " + name + " [--options] | <base64-task-json> | --pool");
            Console.Error.WriteLine(PluginInput.GenerateHelp<T>());
            return 2;
        }

        // Exit codes are 0 for success or help, 2 for bad input or no arguments, and 1 for any
        // exception from the handler.
        try
        {
            var result = PluginInput.Bind<T>(args);
            if (result.Kind == PluginInputKind.Help)
                return 0;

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
