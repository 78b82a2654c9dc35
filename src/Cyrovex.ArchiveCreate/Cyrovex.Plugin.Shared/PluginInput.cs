/*
 * Turns a connector's command-line arguments into a typed options object and a task id, then runs
 * the connector's handler and returns an exit code. Bind chooses among three forms: a help flag
 * anywhere prints generated help, a first argument without a leading dash is read as base64 JSON,
 * and anything else is parsed as --name value pairs matched by reflection to properties marked
 * with CliOptionAttribute. PluginHost wraps this and adds a --pool mode that passes each pooled
 * payload back through Bind.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Cyrovex.Plugin.Shared;

/// <summary>
/// Marks an option property bound from `--name value` command-line arguments.
/// The wire name defaults to the kebab-cased property name; <see cref="Name"/> overrides it.
/// Set <see cref="Required"/> to make missing options an error.
/// </summary>
[AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
public sealed class CliOptionAttribute : Attribute
{
    public CliOptionAttribute(string? name = null)
    {
        Name = name;
    }

    public string? Name { get; }
    /// <summary>
    /// The alias is checked only when the primary name is absent from the arguments.
    /// </summary>
    public string? Alias { get; set; }
    /// <summary>
    /// Required is enforced only on the --option path; the base64 JSON path skips it.
    /// </summary>
    public bool Required { get; set; }
    public string? Help { get; set; }
}

public sealed class PluginInputResult<T>
{
    public required PluginInputKind Kind { get; init; }
    public string TaskId { get; init; } = "";
    public T? Options { get; init; }
}

/// <summary>
/// Single contract for connector input: either plain command-line options or one
/// base64-encoded camelCase task JSON (the Punchcard wire form). Bind once up front, then
/// work with the strongly typed result.
/// </summary>
public static class PluginInput
{
    private const DynamicallyAccessedMemberTypes Bindable =
        DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.PublicParameterlessConstructor;

    /// <summary>
    /// Determines the input form from args: a single token that is not a --flag is base64 JSON
    /// (Base64 form); anything else is bound as --option value pairs (CommandLine form).
    /// Throws PluginInputException on malformed/missing input.
    /// </summary>
    public static PluginInputResult<T> Bind<[DynamicallyAccessedMembers(Bindable)] T>(string[] args) where T : new()
    {
        // The help check scans every argument first, so "--format zip --help" prints help and
        // binds nothing.
        if (args.Any(a => a == "--help" || a == "-h" || a == "-?"))
        {
            Console.WriteLine(GenerateHelp<T>());
            return new PluginInputResult<T> { Kind = PluginInputKind.Help };
        }
        // Only the first argument decides the form: after a base64 first argument the rest are
        // ignored, and "-x" goes to the option parser, which then skips it.
        if (args.Length >= 1 && !args[0].StartsWith("--", StringComparison.Ordinal) && !args[0].StartsWith('-'))
        {
            return BindFromBase64<T>(args[0]);
        }
        return BindFromArgs<T>(args);
    }

    private static PluginInputResult<T> BindFromArgs<[DynamicallyAccessedMembers(Bindable)] T>(string[] args) where T : new()
    {
        var props = GetBindable(typeof(T));
        var tokens = ParseTokens(args, out var taskId);
        var options = new T();
        var missing = new List<string>();

        // Arguments that match no bound property are ignored without error; each property looks up
        // its wire name first, then its alias.
        foreach (var (prop, attr) in props)
        {
            var wire = OptionName(prop, attr);
            string? raw = null;
            var hasValue = tokens.TryGetValue(wire, out raw);
            if (!hasValue && !string.IsNullOrEmpty(attr.Alias)) hasValue = tokens.TryGetValue(attr.Alias, out raw);

            if (!hasValue)
            {
                // Missing required options are gathered and reported together after the loop, as
                // in "Missing required option(s): --a, --b".
                if (attr.Required) missing.Add("--" + wire);
                continue;
            }

            var underlying = Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType;
            // A null value means the flag had no value after it: a bool property becomes true, and
            // any other type fails.
            if (raw == null)
            {
                // flag present without value: boolean switch
                if (underlying == typeof(bool)) { prop.SetValue(options, true); continue; }
                throw new PluginInputException($"Option --{wire} requires a value.");
            }
            prop.SetValue(options, ConvertValue(raw, prop.PropertyType, wire));
        }

        if (missing.Count > 0) throw new PluginInputException("Missing required option(s): " + string.Join(", ", missing));
        return new PluginInputResult<T> { Kind = PluginInputKind.CommandLine, Options = options, TaskId = taskId ?? NewId() };
    }

    private static PluginInputResult<T> BindFromBase64<[DynamicallyAccessedMembers(Bindable)] T>(string base64)
    {
        string json;
        try
        {
            json = Encoding.UTF8.GetString(Convert.FromBase64String(base64));
        }
        catch (FormatException)
        {
            throw new PluginInputException("Argument is neither a --option nor valid base64 JSON.");
        }

        // The task id comes from a top-level string property named exactly "ID"; a missing or
        // non-string ID keeps this new GUID.
        var taskId = NewId();
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.TryGetProperty("ID", out var idProp) && idProp.ValueKind == JsonValueKind.String)
                taskId = idProp.GetString() ?? taskId;
        }
        catch (JsonException)
        {
            throw new PluginInputException("Base64 argument did not contain valid JSON.");
        }

        // The JSON binds by property name, ignoring case, not by wire name: {"outputName":"x"}
        // sets OutputName to "x", and properties absent from the JSON keep initializer values such
        // as "zip".
        var options = DeserializeTask<T>(json);
        return new PluginInputResult<T> { Kind = PluginInputKind.Base64, Options = options, TaskId = taskId };
    }

    [UnconditionalSuppressMessage("Trimming", "IL2026", Justification = "The options type keeps its public properties through DynamicallyAccessedMembers.")]
    [UnconditionalSuppressMessage("AOT", "IL3050", Justification = "The options type keeps its public properties through DynamicallyAccessedMembers.")]
    private static T DeserializeTask<[DynamicallyAccessedMembers(Bindable)] T>(string json)
    {
        var jsOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        jsOptions.Converters.Add(new JsonStringEnumConverter()); // task JSON serializes some enums as strings
        // Type mismatches here surface as JsonException rather than PluginInputException, because
        // only the parse above is wrapped.
        var obj = JsonSerializer.Deserialize<T>(json, jsOptions);
        if (obj == null) throw new PluginInputException("Base64 task JSON deserialized to null.");
        return obj;
    }

    public static string GenerateHelp<[DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicProperties)] T>()
    {
        var sb = new StringBuilder();
        sb.AppendLine("Options (or pass a single base64-encoded task JSON instead):");
        foreach (var (prop, attr) in GetBindable(typeof(T)))
        {
            var wire = OptionName(prop, attr);
            var flag = $"  --{wire}" + (string.IsNullOrEmpty(attr.Alias) ? "" : $" | --{attr.Alias}");
            var type = "<" + TypeLabel(prop.PropertyType) + ">" + (attr.Required ? " (required)" : "");
            // Each flag is left-aligned in 34 columns; for OutputName the line reads "
            // --output-name" padded, then "<string>" and its help text.
            sb.AppendLine($"{flag,-34} {type}  {attr.Help}");
        }
        // This line is fixed text, since task-id and id are pulled out by ParseTokens rather than
        // bound to a property.
        sb.AppendLine("  --task-id | --id                 <string>  Task GUID (default: new GUID)");
        return sb.ToString();
    }

    private static Dictionary<string, string?> ParseTokens(string[] args, out string? taskId)
    {
        taskId = null;
        var dict = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < args.Length; i++)
        {
            var tok = args[i];
            if (!tok.StartsWith("--", StringComparison.Ordinal)) continue; // tolerate positional noise
            var name = tok[2..];
            string? value = null;
            var eq = name.IndexOf('=');
            // A value splits at the first '=', so "--a=b=c" gives name "a" and value "b=c";
            // otherwise the next argument is taken unless it starts with "--", so "--count -5"
            // reads "-5" as the value.
            if (eq >= 0) { value = name[(eq + 1)..]; name = name[..eq]; }
            else if (i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal)) value = args[++i];

            // The task id is kept apart from the option dictionary; in both, a repeated name keeps
            // its last value.
            if (name == "task-id" || name == "id") { taskId = value; continue; }
            dict[name] = value;
        }
        return dict;
    }

    private static object ConvertValue(string raw, Type type, string optionName)
    {
        var t = Nullable.GetUnderlyingType(type) ?? type;
        try
        {
            if (t == typeof(string)) return raw;
            // An empty value, as from "--flag=", counts as true; otherwise bool.Parse accepts only
            // true or false in any case, so "yes" is reported as invalid.
            if (t == typeof(bool)) return raw.Length == 0 || bool.Parse(raw);
            if (t == typeof(int)) return int.Parse(raw, CultureInfo.InvariantCulture);
            if (t == typeof(long)) return long.Parse(raw, CultureInfo.InvariantCulture);
            // Numbers use the invariant culture, so "1.5" parses as a double whatever the process
            // culture.
            if (t == typeof(double)) return double.Parse(raw, CultureInfo.InvariantCulture);
            if (t.IsEnum) return Enum.Parse(t, raw, ignoreCase: true);
            if (t == typeof(string[])) return SplitCsv(raw);
            if (t == typeof(List<string>)) return new List<string>(SplitCsv(raw));
        }
        catch (Exception ex) when (ex is FormatException or OverflowException or ArgumentException)
        {
            throw new PluginInputException($"Invalid value for --{optionName}: '{raw}' is not a valid {TypeLabel(type)}.");
        }
        // This is reached only for types none of the checks above handle, such as DateTime.
        throw new PluginInputException($"Unsupported option type {t.Name} for --{optionName}.");
    }

    /// <summary>
    /// Only public instance properties that carry the attribute and have a setter are bindable;
    /// read-only ones are skipped without error.
    /// </summary>
    private static (PropertyInfo Prop, CliOptionAttribute Attr)[] GetBindable([DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicProperties)] Type type) =>
        type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Select(p => (Prop: p, Attr: p.GetCustomAttribute<CliOptionAttribute>()))
            .Where(x => x.Attr != null && x.Prop.CanWrite)
            .ToArray()!;

    private static string OptionName(PropertyInfo prop, CliOptionAttribute opt) =>
        string.IsNullOrEmpty(opt.Name) ? ToKebab(prop.Name) : opt.Name;

    /// <summary>
    /// "a, b,,c " gives a, b and c, and an empty string gives an empty array.
    /// </summary>
    private static string[] SplitCsv(string raw) =>
        raw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// Each uppercase letter after the first gets a hyphen: "OutputName" becomes "output-name" and
    /// "TaskID" becomes "task-i-d".
    /// </summary>
    private static string ToKebab(string pascal)
    {
        var sb = new StringBuilder(pascal.Length + 4);
        for (var i = 0; i < pascal.Length; i++)
        {
            var c = pascal[i];
            if (char.IsUpper(c) && i > 0) sb.Append('-');
            sb.Append(char.ToLowerInvariant(c));
        }
        return sb.ToString();
    }

    /// <summary>
    /// These labels appear in help and error text: int and int? both become "int32", string lists
    /// become "csv", and an enum shows its names joined by '|'.
    /// </summary>
    private static string TypeLabel(Type type)
    {
        var t = Nullable.GetUnderlyingType(type) ?? type;
        if (t == typeof(string[]) || t == typeof(List<string>)) return "csv";
        if (t.IsEnum) return string.Join("|", Enum.GetNames(t));
        return t.Name.ToLowerInvariant();
    }

    private static string NewId() => Guid.NewGuid().ToString();
}

public enum PluginInputKind
{
    CommandLine,
    Base64,
    Help
}

public sealed class PluginInputException : Exception
{
    public PluginInputException(string message) : base(message) { }
}

/// <summary>
/// Everything a connector task program's Main needs: arg detection, bind, run handler, exit code.
/// Forms: no args → print help (exit 2); a single non-flag arg → base64 task JSON;
/// `--name value ...` pairs → bound options; `--pool` → long-lived worker loop.
/// </summary>
public static class PluginHost
{
    private const DynamicallyAccessedMemberTypes Bindable =
        DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.PublicParameterlessConstructor;

    public static async Task<int> RunAsync<[DynamicallyAccessedMembers(Bindable)] T>(
        string[] args,
        string name,
        Func<string, T, CancellationToken, Task> handler) where T : new()
    {
        // --pool must be the only argument; each pooled payload is bound as a one-item argument
        // list, and binding or handler exceptions propagate to PoolRunner rather than to the
        // catches below.
        if (args.Length == 1 && args[0] == "--pool")
        {
            await PoolRunner.RunAsync(async (taskId, base64, ct) =>
            {
                var options = PluginInput.Bind<T>([base64]).Options!;
                await handler(taskId, options, ct);
            });
            return 0;
        }

        // No arguments print usage and help to standard error and exit 2, while an explicit help
        // flag exits 0.
        if (args.Length == 0)
        {
            Console.Error.WriteLine($"Usage: {name} [--options] | <base64-task-json> | --pool");
            Console.Error.WriteLine(PluginInput.GenerateHelp<T>());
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
            // Input errors exit 2 with just the message; anything else exits 1 with the full
            // exception text.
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
