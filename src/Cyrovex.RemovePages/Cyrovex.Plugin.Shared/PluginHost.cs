using System.Diagnostics.CodeAnalysis;

namespace Cyrovex.Plugin.Shared;

/// <summary>
/// Wires a plugin's job handler into the bundled <see cref="PoolRunner"/> behind one line of
/// <c>Main</c>, so every plugin gets options binding, errors and the <c>--pool</c> mode for free.
/// </summary>
/// <example>
/// <code>
/// public static Task Main(string[] args) => PluginHost.RunAsync&lt;JpegOptions&gt;(args, "convert-jpeg", ConvertHandler.ExecuteAsync);
/// </code>
/// </example>
public static class PluginHost
{
    /// <summary>
    /// Binding reads T by reflection, so the trimmer must keep T's public parameterless constructor
    /// and public properties.
    /// </summary>
    private const DynamicallyAccessedMemberTypes Bindable =
        DynamicallyAccessedMemberTypes.PublicParameterlessConstructor |
        DynamicallyAccessedMemberTypes.PublicProperties;

    /// <summary>
    /// Runs a plugin: either as a persistent <c>--pool</c> worker, or as a single CLI/base64-envelope
    /// invocation bound to <typeparamref name="T"/>. Returns the process exit code so Main can return it.
    /// </summary>
    /// <typeparam name="T">The plugin's job options type (bindable from both arg styles).</typeparam>
    /// <param name="args">Raw process args.</param>
    /// <param name="name">Plugin name, used in usage text and error prefixes.</param>
    /// <param name="handler">The plugin's <c>ExecuteAsync(taskId, options, ct)</c>.</param>
    public static async Task<int> RunAsync<[DynamicallyAccessedMembers(Bindable)] T>(
        string[] args,
        string name,
        Func<string, T, CancellationToken, Task> handler)
        where T : new()
    {
        // Pool mode needs exactly one argument; "--pool" together with other arguments goes to the
        // normal binder.
        if (args.Length == 1 && args[0] == "--pool")
        {
            // Each pooled line is "<taskId> <base64-envelope>" and takes exactly the ABI path.
            await PoolRunner.RunAsync(async (taskId, base64, ct) =>
            {
                // The task id comes from the pooled line, not from the envelope. Binding errors
                // surface as FAIL lines instead of exit code 2.
                T options = PluginInput.Bind<T>(new[] { base64 }).Options!;
                await handler(taskId, options, ct);
            });
            // Reached once the pool loop ends, e.g. when stdin closes.
            return 0;
        }

        if (args.Length == 0)
        {
            // Exit code 2 covers both usage and input errors; code 1 is kept for failures inside
            // the handler.
            Console.Error.WriteLine($"Usage: {name} [--options] | <base64-task-json> | --pool");
            Console.Error.WriteLine(PluginInput.GenerateHelp<T>());
            return 2;
        }

        try
        {
            PluginInputResult<T> input = PluginInput.Bind<T>(args);
            if (input.Kind == PluginInputKind.Help)
            {
                return 0; // GenerateHelp was already printed by Bind
            }

            // Single-shot runs cannot be cancelled.
            await handler(input.TaskId, input.Options!, CancellationToken.None);
            return 0;
        }
        catch (PluginInputException ex)
        {
            Console.Error.WriteLine($"[{name}] {ex.Message}");
            return 2;
        }
        catch (Exception ex)
        {
            // Logs the full exception, including its stack trace, to stderr.
            Console.Error.WriteLine($"[{name}] task failed: {ex}");
            return 1;
        }
    }
}
