using System.Diagnostics.CodeAnalysis;

namespace Cyrovex.Plugin.Shared;

/// <summary>
/// Entry point wiring for a plugin Program.cs: defines the dispatch pattern ONCE so every plugin's
/// Main is identical — <c>return await PluginHost.RunAsync&lt;Options&gt;(args, "&lt;name&gt;", &lt;Handler&gt;.ExecuteAsync);</c>
/// Handles the three invocation shapes (--pool, --help, single / --options) and maps usage errors to exit 2.
/// </summary>
public static class PluginHost
{
    /// <summary>
    /// Keeps T's parameterless constructor and public properties available to binding when the app
    /// is trimmed.
    /// </summary>
    private const DynamicallyAccessedMemberTypes Bindable =
        DynamicallyAccessedMemberTypes.PublicParameterlessConstructor
        | DynamicallyAccessedMemberTypes.PublicProperties;

    public static async Task<int> RunAsync<[DynamicallyAccessedMembers(Bindable)] T>(
        string[] args, string name, Func<string, T, CancellationToken, Task> handler) where T : new()
    {
        // --pool: started once; the worker then serves every task over stdio.
        if (args.Length == 1 && args[0] == "--pool")
        {
            // In pool mode, binding and handler errors propagate to PoolRunner and become FAIL
            // lines, not exit codes. The exit is 0 after stdin ends.
            await PoolRunner.RunAsync(async (taskId, base64, ct) =>
            {
                // Each task's payload is bound as if it were a lone base64 argument.
                var opts = PluginInput.Bind<T>(new[] { base64 });
                await handler(taskId, opts.Options!, ct);
            });
            return 0;
        }

        if (args.Length == 0)
        {
            Console.Error.WriteLine($"Usage: {name} [--options] | <base64-task-json> | --pool");
            Console.Error.WriteLine(PluginInput.GenerateHelp<T>());
            // No arguments is a usage error: help goes to stderr and the exit code is 2.
            return 2;
        }

        try
        {
            var r = PluginInput.Bind<T>(args);     // CLI-options shape OR legacy single base64
            // Help output ends the run with 0 without calling the handler.
            if (r.Kind == PluginInputKind.Help) return 0;
            await handler(r.TaskId, r.Options!, CancellationToken.None);
            return 0;
        }
        catch (PluginInputException ex)
        {
            Console.Error.WriteLine($"[{name}] {ex.Message}");
            // Input problems exit with 2. Any other failure exits with 1 and the full exception
            // text.
            return 2;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[{name}] task failed: {ex}");
            return 1;
        }
    }
}
