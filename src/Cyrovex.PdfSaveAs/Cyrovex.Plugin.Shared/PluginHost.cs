using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;

namespace Cyrovex.Plugin.Shared;

/// <summary>
/// Shared plugin process entry logic: binds the task options, runs the handler once,
/// or in pool mode keeps serving tasks read from standard input.
/// </summary>
public static class PluginHost
{
    /// <summary>
    /// Keeps T's public constructor and properties through trimming, because binding creates T and
    /// sets its properties.
    /// </summary>
    const DynamicallyAccessedMemberTypes Bindable =
        DynamicallyAccessedMemberTypes.PublicParameterlessConstructor |
        DynamicallyAccessedMemberTypes.PublicProperties;

    /// <summary>
    /// Executes a plugin for the given CLI arguments. Returns the process exit code:
    /// <list type="bullet">
    /// <item>0 — the handler ran to completion, help was shown, or pool mode ended.</item>
    /// <item>1 — an unexpected exception escaped the handler.</item>
    /// <item>2 — no arguments were given or argument binding failed.</item>
    /// </list>
    /// </summary>
    public static async Task<int> RunAsync<[DynamicallyAccessedMembers(Bindable)] T>(
        string[] args,
        string name,
        Func<string, T, CancellationToken, Task> handler)
        where T : new()
    {
        // Pool mode applies only when "--pool" is the sole argument. Failures there become FAIL
        // replies from PoolRunner, not exit codes, and the loop runs until stdin closes.
        if (args.Length == 1 && args[0] == "--pool")
        {
            await PoolRunner.RunAsync(async (taskId, base64, ct) =>
            {
                // Each pool payload is bound as if it were the single command-line argument.
                var result = PluginInput.Bind<T>(new[] { base64 });
                await handler(taskId, result.Options!, ct);
            }, CancellationToken.None);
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
            var input = PluginInput.Bind<T>(args);
            // Help requests return 0 without running the handler.
            if (input.Kind == PluginInputKind.Help)
            {
                return 0;
            }

            // Relies on Bind setting Options for every non-help result.
            await handler(input.TaskId, input.Options!, CancellationToken.None);
            return 0;
        }
        catch (PluginInputException ex)
        {
            // Binding errors print only the message, not the stack trace.
            Console.Error.WriteLine("[" + name + "] " + ex.Message);
            return 2;
        }
        catch (Exception ex)
        {
            // Unexpected fault while running the task.
            Console.Error.WriteLine($"[{name}] task failed: {ex}");
            return 1;
        }
    }
}
