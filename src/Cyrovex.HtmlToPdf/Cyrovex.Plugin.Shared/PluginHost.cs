using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;

namespace Cyrovex.Plugin.Shared;

// PluginHost — the entry point a plugin's `Program.cs` delegates to.
//
// Usage:
//
//   using Cyrovex.Plugin.Shared;
//   return await PluginHost.RunAsync<MyOptions>(
//       args, "my-plugin",
//       (tid, opts, ct) => MyHandler.ExecuteAsync(tid, opts, ct));


/// <summary>Routes CLI/base64 task execution and the reserved --pool keep-alive mode.</summary>
public static class PluginHost
{
    /// <summary>
    /// Keeps the parameterless constructor and public properties of T from being trimmed, since
    /// binding needs them at run time.
    /// </summary>
    private const DynamicallyAccessedMemberTypes Bindable =
        DynamicallyAccessedMemberTypes.PublicParameterlessConstructor
        | DynamicallyAccessedMemberTypes.PublicProperties;

    /// <summary>Runs a plugin from command-line options, base64 JSON, or pool mode.</summary>
    /// <returns>Zero for successful or help output, two for argument errors, and one for task failures.</returns>
    public static async Task<int> RunAsync<[DynamicallyAccessedMembers(Bindable)] T>(
        string[] args,
        string name,
        Func<string, T, CancellationToken, Task> handler)
        where T : new()
    {
        // --pool: keep-alive loop (see PoolRunner): one "{taskId} {base64}" line in, one
        // "READY" / "DONE:{taskId}" / "FAIL:{taskId}:{reason}" line out. Each base64
        // payload is bound the same way as in a single-shot run.
        if (args.Length == 1 && args[0] == "--pool")
        {
            await PoolRunner.RunAsync(async (taskId, base64, ct) =>
            {
                // A binding error throws into PoolRunner, which reports FAIL for that task and
                // keeps reading lines.
                var r = PluginInput.Bind<T>(new[] { base64 });
                await handler(taskId, r.Options!, ct);
            });
            // Pool mode returns zero however the loop ends, whether the client hangs up or it is
            // cancelled.
            return 0;
        }

        if (args.Length == 0)
        {
            await Console.Error.WriteLineAsync(
                "Usage: " + name + " [--options] | <base64-task-json> | --pool");
            await Console.Error.WriteLineAsync(PluginInput.GenerateHelp<T>());
            return 2;
        }

        try
        {
            var result = PluginInput.Bind<T>(args);
            // Help requests skip the handler and exit with zero.
            if (result.Kind == PluginInputKind.Help)
                return 0;
            // Single-shot runs cannot be cancelled.
            await handler(result.TaskId, result.Options!, CancellationToken.None);
            return 0;
        }
        catch (PluginInputException ex)
        {
            await Console.Error.WriteLineAsync("[" + name + "] " + ex.Message);
            return 2;
        }
        catch (Exception ex)
        {
            await Console.Error.WriteLineAsync("[" + name + "] task failed: " + ex);
            return 1;
        }
    }
}
