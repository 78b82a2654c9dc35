using System.Diagnostics.CodeAnalysis;

namespace Cyrovex.Plugin.Shared;

/// <summary>
/// Shared console-host dispatcher: binds base64 task JSON or CLI flags and runs the
/// plugin handler. Returns the process exit code.
/// </summary>
public static class PluginHost
{
    /// <summary>
    /// Keeps T's public properties and parameterless constructor when trimming, since binding
    /// reaches them by reflection.
    /// </summary>
    private const DynamicallyAccessedMemberTypes Bindable =
        DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.PublicParameterlessConstructor;

    public static async Task<int> RunAsync<[DynamicallyAccessedMembers(Bindable)] T>(
        string[] args, string name, Func<string, T, CancellationToken, Task> handler) where T : new()
    {
        // Pool mode: line-protocol loop reusing this process for many files of a job.
        if (args.Length == 1 && args[0] == "--pool")
        {
            // Per-file failures are reported by PoolRunner as FAIL lines, so the pool itself
            // always exits 0 once stdin ends.
            await PoolRunner.RunAsync(async (taskId, base64, ct) =>
            {
                var r = PluginInput.Bind<T>(new[] { base64 });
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
            var r = PluginInput.Bind<T>(args);
            // Help requests exit 0 without running the handler.
            if (r.Kind == PluginInputKind.Help) return 0;
            await handler(r.TaskId, r.Options!, CancellationToken.None);
            return 0;
        }
        catch (PluginInputException ex)
        {
            // Bad input exits 2, the same code as missing arguments; any other failure exits 1.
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
