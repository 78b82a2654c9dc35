/*
 * Shared entry point for plugin executables. It chooses between pool mode, a usage message and a
 * single run, and maps the outcome to an exit code. In a single run, PluginInput.Bind parses the
 * arguments, and the handler gets the task id and bound options without cancellation.
 */
using System.Diagnostics.CodeAnalysis;

namespace Cyrovex.Plugin.Shared;

/// <summary>
/// Shared main() for plugins: handle --pool, or parse [--options] | &lt;base64&gt;
/// via PluginInput and call the handler.
/// </summary>
public static class PluginHost
{
    private const DynamicallyAccessedMemberTypes Bindable =
        DynamicallyAccessedMemberTypes.PublicParameterlessConstructor | DynamicallyAccessedMemberTypes.PublicProperties;

    /// <returns>exit code (0 = handled, 2 = bad input, 1 = handler failure)</returns>
    public static async Task<int> RunAsync<[DynamicallyAccessedMembers(Bindable)] T>(
        string[] args,
        string name,
        Func<string, T, CancellationToken, Task> handler)
        where T : new()
    {
        // Pool mode needs "--pool" as the only argument. Each stdin task is bound as a lone base64
        // argument, and handler errors come out as PoolRunner's FAIL line rather than as an exit
        // code.
        if (args.Length == 1 && args[0] == "--pool")
        {
            await PoolRunner.RunAsync(
                async (taskId, base64, ct) =>
                {
                    var r = PluginInput.Bind<T>([base64]);
                    await handler(taskId, r.Options!, ct);
                });
            return 0;
        }

        if (args.Length == 0)
        {
            Console.Error.WriteLine("Usage: " + name + " [--options] | <base64-task-json> | --pool");
            Console.Error.WriteLine(PluginInput.GenerateHelp<T>());
            return 2;
        }

        try
        {
            var parsed = PluginInput.Bind<T>(args);
            if (parsed.Kind == PluginInputKind.Help)
            {
                return 0;
            }

            await handler(parsed.TaskId, parsed.Options!, CancellationToken.None);
            return 0;
        }
        catch (PluginInputException ex)
        {
            Console.Error.WriteLine("[" + name + "] " + ex.Message);
            return 2;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[{name}] task failed: {ex}");
            return 1;
        }
    }
}
