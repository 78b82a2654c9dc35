using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;

namespace Cyrovex.Plugin.Shared;

public static class PluginHost
{
    // Members PluginInput.Bind<T> reflects over on the option type.
    private const DynamicallyAccessedMemberTypes Bindable =
        DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.PublicParameterlessConstructor;

    /// <summary>
    /// Binds the job and runs the handler, or serves --pool mode.
    ///
    /// In pool mode (--pool) the READY signal is emitted by PoolRunner.RunAsync,
    /// and each stdin line ("taskId base64") is bound and passed to the handler.
    ///
    /// In orchestrator / CLI mode the handler runs once and the process exits.
    /// </summary>
    public static async Task<int> RunAsync<[DynamicallyAccessedMembers(Bindable)] T>(
        string[] args,
        string name,
        Func<string, T, System.Threading.CancellationToken, Task> handler)
        where T : new()
    {
        // --pool is recognised only when it is the sole argument.
        if (args.Length == 1 && args[0] == "--pool")
        {
            // Pool mode: PoolRunner emits the one READY, then loops.
            await PoolRunner.RunAsync(async (taskId, base64, ct) =>
            {
                // Each stdin payload is bound as if it were the only argument. A bind failure is
                // reported by PoolRunner as a FAIL line.
                var input = PluginInput.Bind<T>(new[] { base64 });
                await handler(taskId, input.Options, ct);
            });

            return 0;
        }

        if (args.Length == 0)
        {
            Console.Error.WriteLine("Usage: " + name + " [--options] | <base64-task-json> | --pool");
            Console.Error.WriteLine(PluginInput.GenerateHelp<T>());
            // Exit code 2 means usage or input errors, 1 means handler failures, and 0 means
            // success or help.
            return 2;
        }

        try
        {
            var input = PluginInput.Bind<T>(args);
            // A help request exits 0 without running the handler.
            if (input.Kind == PluginInputKind.Help) return 0;
            await handler(input.TaskId, input.Options!, System.Threading.CancellationToken.None);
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
