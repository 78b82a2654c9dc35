/*
 * Turns plugin arguments into a typed options object, and Bind picks one of three paths. A help
 * flag prints generated help. A first argument without a leading dash is decoded as base64 JSON
 * and deserialized into T. Anything else is parsed as --name value pairs and bound by reflection
 * to properties marked with CliOptionAttribute. Each path yields a PluginInputResult, and bad
 * input raises PluginInputException.
 */
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Cyrovex.Plugin.Shared;

// Bindable TOptions are made reachable at the PluginHost.RunAsync<T> call sites via
// the inline DynamicallyAccessedMemberTypes on its type parameter.
public static class PluginInput
{
    private const DynamicallyAccessedMemberTypes Bindable =
        DynamicallyAccessedMemberTypes.PublicParameterlessConstructor
      | DynamicallyAccessedMemberTypes.PublicProperties;

    public static PluginInputResult<T> Bind<[DynamicallyAccessedMembers(Bindable)] T>(string[] args) where T : new()
    {
        // A help flag anywhere in the arguments wins over all other input, and no options or task
        // id are set.
        if (args.Any(a => a is "--help" or "-h" or "-?"))
        {
            Console.WriteLine(GenerateHelp<T>());
            return new PluginInputResult<T> { Kind = PluginInputKind.Help };
        }
        // Example: ["<base64>"] goes to base64 binding, while ["--task-id", "abc"] goes to option
        // parsing.
        if (args.Length >= 1 && !(args[0].StartsWith("--", StringComparison.Ordinal) || args[0].StartsWith('-')))
        {
            return BindFromBase64<T>(args[0]);
        }
        return BindFromArgs<T>(args);
    }

    private static PluginInputResult<T> BindFromArgs<[DynamicallyAccessedMembers(Bindable)] T>(string[] args) where T : new()
    {
        var bindable = GetBindable(typeof(T));
        var tokens = ParseTokens(args, out var explicitTaskId);

        var options = new T();
        var missing = new List<string>();

        foreach (var (prop, attr) in bindable)
        {
            var name = OptionName(prop, attr);
            // The option is looked up by its name first, then by its alias; the lookups ignore
            // case because the token dictionary does. An option that is absent keeps the value
            // that new T() gave it.
            if (!tokens.TryGetValue(name, out var raw) && !(!string.IsNullOrEmpty(attr.Alias) && tokens.TryGetValue(attr.Alias, out raw)))
            {
                // Missing required options are collected so that a single exception lists them
                // all.
                if (attr.Required) missing.Add("--" + name);
                continue;
            }

            var underlying = Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType;
            // A null value means the flag had no argument: a bool becomes true, and any other type
            // is an error.
            if (raw is null)
            {
                if (underlying == typeof(bool)) prop.SetValue(options, true);
                else throw new PluginInputException($"Option --{name} requires a value.");
                continue;
            }

            prop.SetValue(options, ConvertValue(raw, prop.PropertyType, name));
        }

        if (missing.Count > 0)
        {
            throw new PluginInputException("Missing required option(s): " + string.Join(", ", missing));
        }

        // Without --task-id or --id, a new GUID becomes the task id.
        return new PluginInputResult<T> { Kind = PluginInputKind.CommandLine, Options = options, TaskId = explicitTaskId ?? NewId() };
    }

    private static PluginInputResult<T> BindFromBase64<[DynamicallyAccessedMembers(Bindable)] T>(string base64) where T : new()
    {
        string json;
        try { json = Encoding.UTF8.GetString(Convert.FromBase64String(base64)); }
        catch (FormatException) { throw new PluginInputException("Argument is neither a --option nor valid base64 JSON."); }

        // Best-effort: surface a domain "ID" property as the task id without
        // imposing its schema on the plugin.
        var taskId = NewId();
        // The ID property is matched case-sensitively and only a string value is used; otherwise
        // the new GUID stays.
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.TryGetProperty("ID", out var idEl) && idEl.ValueKind == JsonValueKind.String)
            {
                taskId = idEl.GetString() ?? taskId;
            }
        }
        catch (JsonException)
        {
            throw new PluginInputException("Base64 argument did not contain valid JSON.");
        }

        var options = DeserializeTask<T>(json);
        return new PluginInputResult<T> { Kind = PluginInputKind.Base64, Options = options, TaskId = taskId };
    }

    /// <summary>
    /// Base64 JSON binding via reflection (library-level + unannotated plugin Program.cs).
    /// </summary>
    [UnconditionalSuppressMessage("Trimming", "IL2026", Justification = "The options type keeps its public properties through DynamicallyAccessedMembers.")]
    [UnconditionalSuppressMessage("AOT", "IL3050", Justification = "The options type keeps its public properties through DynamicallyAccessedMembers.")]
    private static T DeserializeTask<[DynamicallyAccessedMembers(Bindable)] T>(string json)
    {
        // Property names match regardless of case, and enums may be given by name. A JSON literal
        // null yields null, which is rejected below.
        var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        opts.Converters.Add(new JsonStringEnumConverter());
        var result = JsonSerializer.Deserialize<T>(json, opts);
        if (result is null)
        {
            throw new PluginInputException("Base64 task JSON deserialized to null.");
        }
        return result;
    }

    public static string GenerateHelp<[DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicProperties)] T>()
    {
        var sb = new StringBuilder();
        sb.AppendLine("Options (or pass a single base64-encoded task JSON instead):");
        foreach (var (prop, attr) in GetBindable(typeof(T)))
        {
            var name = OptionName(prop, attr);
            var flag = $"  --{name}" + (string.IsNullOrEmpty(attr.Alias) ? "" : $" | --{attr.Alias}");
            var type = "<" + TypeLabel(prop.PropertyType) + ">" + (attr.Required ? " (required)" : "");
            // The flag column is padded to 34 characters. A required int property OutputCount with
            // no alias prints "  --output-count", padded, then "<int32> (required)" and its help
            // text.
            sb.AppendLine($"{flag,-34} {type}  {attr.Help}");
        }
        // Always listed, because ParseTokens handles these flags for every options type.
        sb.AppendLine($"  --task-id | --id                 <string>  Task GUID (default: new GUID)");
        return sb.ToString();
    }

    private static Dictionary<string, string?> ParseTokens(string[] args, out string? taskId)
    {
        taskId = null;
        var tokens = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < args.Length; i++)
        {
            var a = args[i];
            // Arguments not starting with -- are skipped unless taken as a value, so single-dash
            // flags and stray words are ignored.
            if (!a.StartsWith("--", StringComparison.Ordinal)) continue;

            var body = a[2..];
            string? value = null;
            var eq = body.IndexOf('=');
            // "--name=value" splits at the first '='. "--name value" takes the next argument
            // unless it starts with --, so "--offset -5" yields -5. "--flag=" gives an empty
            // string, not null.
            if (eq >= 0) { value = body[(eq + 1)..]; body = body[..eq]; }
            else if (i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal))
            {
                value = args[++i];
            }

            // The task id names match exactly, case included, and a repeated option overwrites the
            // earlier value.
            if (body is "task-id" or "id") { taskId = value; continue; }
            tokens[body] = value;
        }
        return tokens;
    }

    private static object? ConvertValue(string raw, Type type, string optionName)
    {
        var underlying = Nullable.GetUnderlyingType(type) ?? type;
        // Format, overflow and argument errors from parsing are rethrown as PluginInputException,
        // naming the option and the value.
        try
        {
            if (underlying == typeof(string)) return raw;
            // An empty value means true, so "--verbose=" sets a bool; otherwise bool.Parse accepts
            // true or false in any case.
            if (underlying == typeof(bool)) return raw.Length == 0 || bool.Parse(raw);
            // Numbers use the invariant culture, so "1.5" parses as a double whatever the machine
            // locale.
            if (underlying == typeof(int)) return int.Parse(raw, System.Globalization.CultureInfo.InvariantCulture);
            if (underlying == typeof(long)) return long.Parse(raw, System.Globalization.CultureInfo.InvariantCulture);
            if (underlying == typeof(double)) return double.Parse(raw, System.Globalization.CultureInfo.InvariantCulture);
            if (underlying.IsEnum) return Enum.Parse(underlying, raw, ignoreCase: true);
            if (underlying == typeof(string[])) return SplitCsv(raw);
            if (underlying == typeof(List<string>)) return new List<string>(SplitCsv(raw));
        }
        catch (Exception ex) when (ex is FormatException or OverflowException or ArgumentException)
        {
            throw new PluginInputException($"Invalid value for --{optionName}: '{raw}' is not a valid {TypeLabel(type)}.");
        }
        throw new PluginInputException($"Unsupported option type {underlying.Name} for --{optionName}.");
    }

    /// <summary>
    /// Only public instance properties that carry CliOptionAttribute and have a setter are bound or
    /// listed in help.
    /// </summary>
    private static (PropertyInfo Prop, CliOptionAttribute Attr)[] GetBindable(
        [DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicProperties)] Type type)
        => type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Select(p => (Prop: p, Attr: p.GetCustomAttribute<CliOptionAttribute>()))
            .Where(x => x.Attr is not null && x.Prop.CanWrite)
            .Select(x => (x.Prop, x.Attr!))
            .ToArray();

    private static string OptionName(PropertyInfo prop, CliOptionAttribute opt)
        => string.IsNullOrEmpty(opt.Name) ? ToKebab(prop.Name) : opt.Name;

    private static string[] SplitCsv(string raw)
        => raw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// Puts a dash before each uppercase letter after the first and lowercases everything:
    /// "OutputDir" becomes "output-dir", and "PDFFile" becomes "p-d-f-file".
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
    /// Lists show as csv, enums as their names joined by |, and other types as the lowercased CLR
    /// name, so int shows as int32.
    /// </summary>
    private static string TypeLabel(Type type)
    {
        var u = Nullable.GetUnderlyingType(type) ?? type;
        if (u == typeof(string[]) || u == typeof(List<string>)) return "csv";
        if (u.IsEnum) return string.Join("|", Enum.GetNames(u));
        return u.Name.ToLowerInvariant();
    }

    private static string NewId() => Guid.NewGuid().ToString();
}

public enum PluginInputKind
{
    CommandLine,
    Base64,
    Help,
}

public sealed class PluginInputResult<T>
{
    public required PluginInputKind Kind { get; init; }
    public T? Options { get; init; }
    public string TaskId { get; init; } = "";
}

[AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
public sealed class CliOptionAttribute : Attribute
{
    /// <summary>
    /// A null name makes OptionName derive the option name from the property name in kebab case.
    /// </summary>
    public CliOptionAttribute(string? name = null) => Name = name;
    public string? Name { get; }
    public string? Alias { get; set; }
    public bool Required { get; set; }
    public string? Help { get; set; }
}

public sealed class PluginInputException : Exception
{
    /// <summary>
    /// PluginHost maps this exception to exit code 2 in single-run mode.
    /// </summary>
    public PluginInputException(string message) : base(message) { }
}
