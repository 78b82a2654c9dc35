using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Cyrovex.Plugin.Shared;

/// <summary>Selects an argument automatically: a --option stream binds flags, a bare positional binds a base64 task JSON.</summary>
public enum PluginInputKind
{
    CommandLine,
    Base64,
    /// <summary>
    /// Help means usage was printed; Options stays null and TaskId stays empty.
    /// </summary>
    Help
}

/// <summary>
/// CLI / JSON / base64 input detection for plugin JobOptions.
/// </summary>
public sealed class PluginInputResult<T>
{
    public required PluginInputKind Kind { get; init; }
    public T? Options { get; init; }
    public string TaskId { get; init; } = "";
}

/// <summary>
/// Automatic CLI / JSON detection. Pass the options as flags, or pass a single
/// base64-encoded task JSON document (typically the same documented JSON contract
/// the plugin's original REST endpoint accepted).
/// </summary>
public static class PluginInput
{
    /// <summary>
    /// T's public properties and parameterless constructor are reached only by reflection, so they
    /// must survive trimming.
    /// </summary>
    private const DynamicallyAccessedMemberTypes Bindable =
        DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.PublicParameterlessConstructor;

    /// <summary>
    /// Detect and bind: a first argument beginning with "--" selects command-line mode;
    /// otherwise the argument is decoded as base64 JSON.
    /// </summary>
    public static PluginInputResult<T> Bind<[DynamicallyAccessedMembers(Bindable)] T>(string[] args) where T : new()
    {
        // A help token anywhere wins, even after other options or a base64 argument.
        if (args.Any(a => a is "--help" or "-h" or "-?"))
        {
            Console.WriteLine(GenerateHelp<T>());
            return new PluginInputResult<T> { Kind = PluginInputKind.Help };
        }

        // Only args[0] decides the mode, and in the base64 form every later argument is ignored.
        // No arguments at all take the command-line path and bind defaults.
        return args.Length >= 1 && !args[0].StartsWith("--", StringComparison.Ordinal) && !args[0].StartsWith('-')
            ? BindFromBase64<T>(args[0])
            : BindFromArgs<T>(args);
    }

    private static PluginInputResult<T> BindFromArgs<[DynamicallyAccessedMembers(Bindable)] T>(string[] args) where T : new()
    {
        var bindable = GetBindable(typeof(T));
        // The task id comes back only through out, so --task-id and --id never reach the option
        // map.
        var raw = ParseTokens(args, out var taskId);
        var opts = new T();
        var missingRequired = new List<string>();

        foreach (var (prop, opt) in bindable)
        {
            var name = OptionName(prop, opt);
            // The primary name is tried first, so when both it and the alias are given, the alias
            // value is ignored.
            if (!raw.TryGetValue(name, out var value)
                && (string.IsNullOrEmpty(opt.Alias) || !raw.TryGetValue(opt.Alias!, out value)))
            {
                // Missing required options are collected so that one error lists them all. A bad
                // value still throws at once.
                if (opt.Required) missingRequired.Add("--" + name);
                continue;
            }

            var type = Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType;
            if (value is null)
            {
                // A bare flag sets a bool to true, and any other type needs a value.
                if (type == typeof(bool))
                {
                    prop.SetValue(opts, true);
                }
                else
                {
                    throw new PluginInputException($"Option --{name} requires a value.");
                }
            }
            else
            {
                prop.SetValue(opts, ConvertValue(value, prop.PropertyType, name));
            }
        }

        if (missingRequired.Count > 0)
        {
            throw new PluginInputException("Missing required option(s): " + string.Join(", ", missingRequired));
        }

        // A bare --task-id leaves taskId null, which falls back to a fresh GUID.
        return new PluginInputResult<T> { Kind = PluginInputKind.CommandLine, Options = opts, TaskId = taskId ?? NewId() };
    }

    /// <summary>
    /// Required options are not checked on this path. JSON members that are absent keep the
    /// defaults from T's initializers.
    /// </summary>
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

        var taskId = NewId();
        try
        {
            // The JSON is parsed here only to read ID, and the options are deserialized separately
            // below.
            using var doc = JsonDocument.Parse(json);
            // Only a string ID is used; a numeric or missing ID keeps the generated GUID.
            if (doc.RootElement.TryGetProperty("ID", out var idEl) && idEl.ValueKind == JsonValueKind.String)
            {
                taskId = idEl.GetString() ?? taskId;
            }
        }
        catch (JsonException)
        {
            throw new PluginInputException("Base64 argument did not contain valid JSON.");
        }

        var opts = DeserializeTask<T>(json);
        return new PluginInputResult<T> { Kind = PluginInputKind.Base64, Options = opts, TaskId = taskId };
    }

    /// <summary>
    /// Deserializes the task JSON into the options type by reflection.
    /// </summary>
    [UnconditionalSuppressMessage("Trimming", "IL2026", Justification = "The options type keeps its public properties through DynamicallyAccessedMembers.")]
    [UnconditionalSuppressMessage("AOT", "IL3050", Justification = "The options type keeps its public properties through DynamicallyAccessedMembers.")]
    private static T DeserializeTask<[DynamicallyAccessedMembers(Bindable)] T>(string json)
    {
        // Member names match case-insensitively, and enum values may be given by name.
        var jsonOpts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        jsonOpts.Converters.Add(new JsonStringEnumConverter());

        var result = JsonSerializer.Deserialize<T>(json, jsonOpts);

        // A literal JSON null becomes a bind error. Type mismatches surface as JsonException
        // instead.
        return result ?? throw new PluginInputException("Base64 task JSON deserialized to null.");
    }

    public static string GenerateHelp<[DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicProperties)] T>()
    {
        var sb = new StringBuilder();
        sb.AppendLine("Options (or pass a single base64-encoded task JSON instead):");
        foreach (var (prop, opt) in GetBindable(typeof(T)))
        {
            var name = OptionName(prop, opt);
            var flag = "  --" + name + (string.IsNullOrEmpty(opt.Alias) ? "" : " | --" + opt.Alias);
            var suffix = "<" + TypeLabel(prop.PropertyType) + ">" + (opt.Required ? " (required)" : "");
            // The flag column is padded to 34 characters so the type column lines up.
            sb.AppendLine($"{flag,-34} {suffix}  {opt.Help}");
        }
        // task-id is not a property, so its help line is written by hand.
        sb.AppendLine("  --task-id | --id                 <string>  Task GUID (default: new GUID)");
        return sb.ToString();
    }

    private static Dictionary<string, string?> ParseTokens(string[] args, out string? taskId)
    {
        taskId = null;
        // Names match case-insensitively, and a repeated option keeps its last value.
        var values = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);

        for (var i = 0; i < args.Length; i++)
        {
            var token = args[i];
            // Tokens without a leading "--", single-dash ones included, are skipped unless they
            // were taken as a value.
            if (!token.StartsWith("--", StringComparison.Ordinal)) continue;

            var name = token[2..];
            string? value = null;
            var eq = name.IndexOf('=');
            if (eq >= 0)
            {
                value = name[(eq + 1)..];
                name = name[..eq];
            }
            else if (i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal))
            {
                // The next argument is the value unless it starts with "--". So "--count -5" gives
                // -5, and "--verbose in.pdf" gives verbose the value "in.pdf".
                value = args[++i];
            }

            // This check is case-sensitive, so --Task-Id stays an ordinary option.
            if (name is "task-id" or "id")
            {
                taskId = value;
                continue;
            }

            values[name] = value;
        }

        return values;
    }

    private static object? ConvertValue(string raw, Type type, string optionName)
    {
        var under = Nullable.GetUnderlyingType(type) ?? type;
        try
        {
            if (under == typeof(string)) return raw;
            // An empty value such as "--flag=" means true. Any other text must read true or false,
            // in any case.
            if (under == typeof(bool)) return raw.Length == 0 || bool.Parse(raw);
            // Numbers use the invariant culture: "1.5" is a valid double everywhere, while "1,000"
            // fails as an int.
            if (under == typeof(int)) return int.Parse(raw, CultureInfo.InvariantCulture);
            if (under == typeof(long)) return long.Parse(raw, CultureInfo.InvariantCulture);
            if (under == typeof(double)) return double.Parse(raw, CultureInfo.InvariantCulture);
            // Enum.Parse also accepts numeric text, including numbers the enum does not define.
            if (under.IsEnum) return Enum.Parse(under, raw, ignoreCase: true);
            // Entries are trimmed and blanks are dropped, so " a, ,b" gives ["a", "b"].
            if (under == typeof(string[])) return SplitCsv(raw);
            if (under == typeof(List<string>)) return new List<string>(SplitCsv(raw));
        }
        catch (Exception ex) when (ex is FormatException or OverflowException or ArgumentException)
        {
            throw new PluginInputException($"Invalid value for --{optionName}: '{raw}' is not a valid {TypeLabel(type)}.");
        }

        // Reached for property types that none of the branches above handle.
        throw new PluginInputException($"Unsupported option type {under.Name} for --{optionName}.");
    }

    /// <summary>
    /// Only public instance properties carrying CliOption and a setter bind from the command line.
    /// </summary>
    private static (PropertyInfo Prop, CliOptionAttribute Opt)[] GetBindable([DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicProperties)] Type type) =>
        type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Select(p => (Prop: p, Opt: p.GetCustomAttribute<CliOptionAttribute>()))
            .Where(x => x.Opt is not null && x.Prop.CanWrite)
            .ToArray()!;

    private static string OptionName(PropertyInfo prop, CliOptionAttribute opt) =>
        string.IsNullOrEmpty(opt.Name) ? ToKebab(prop.Name) : opt.Name!;

    private static string[] SplitCsv(string raw) =>
        raw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// Adds a hyphen before every capital except the first: OutputToSingle gives output-to-single,
    /// and PDFPath gives p-d-f-path.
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

    private static string TypeLabel(Type type)
    {
        var under = Nullable.GetUnderlyingType(type) ?? type;
        if (under == typeof(string[]) || under == typeof(List<string>)) return "csv";
        if (under.IsEnum) return string.Join("|", Enum.GetNames(under));
        return under.Name.ToLowerInvariant();
    }

    private static string NewId() => Guid.NewGuid().ToString();
}

/// <summary>Thrown for malformed command-line or base64-task input.</summary>
public sealed class PluginInputException : Exception
{
    public PluginInputException(string message) : base(message) { }
}
