/*
 * Builds an options object of type T from plugin arguments, either from --flag tokens matched to
 * properties marked with CliOptionAttribute or from one base64 argument holding task JSON. Bind
 * picks the path: a help flag anywhere prints generated help, a first argument without a leading
 * dash goes to the base64 path, and everything else is parsed as flags. Input problems surface as
 * PluginInputException, and every bind result carries a task id, which is a new GUID when none is
 * given.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;

namespace Cyrovex.Plugin.Shared;

/// <summary>Flag metadata for CLI options. Only properties carrying this attribute are bound.</summary>
[AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
public sealed class CliOptionAttribute(string? name = null) : Attribute
{
    /// <summary>Explicit long flag name, e.g. "temperature" → --temperature. Defaults to kebab-case property name.</summary>
    public string? Name { get; } = name;
    /// <summary>Optional short alias, e.g. "-t".</summary>
    public string? Alias { get; set; }
    /// <summary>
    /// Checked only by BindFromArgs; the base64 path never enforces it.
    /// </summary>
    public bool Required { get; set; }
    public string? Help { get; set; }
}

/// <summary>What <see cref="PluginInput.Bind{T}"/> resolved: a flag bind, a base64 bind (worker pool), or a help request.</summary>
public enum PluginInputKind { CommandLine, Base64, Help }

/// <summary>Resolved plugin invocation. When <see cref="Kind"/> is <see cref="PluginInputKind.Help"/> the caller should exit 0.</summary>
public sealed class PluginInputResult<T>
{
    /// <summary>
    /// Help results carry no options and an empty task id.
    /// </summary>
    public required PluginInputKind Kind { get; init; }
    /// <summary>Job GUID. Generated when not supplied.</summary>
    public string TaskId { get; init; } = "";
    public T? Options { get; init; }
}

/// <summary>Thrown for user-facing input errors (bad/missing flags) with a clear message.</summary>
public sealed class PluginInputException(string message) : Exception(message);

/// <summary>
/// Binds a plugin's option object from either the preferred CLI flags or the legacy single base64 JSON argument.
/// The option type T is declared with [DynamicallyAccessedMembers] so a trimmed/AOT build retains its constructor and properties.
/// </summary>
public static class PluginInput
{
    private const DynamicallyAccessedMemberTypes Bindable = DynamicallyAccessedMemberTypes.PublicParameterlessConstructor | DynamicallyAccessedMemberTypes.PublicProperties;

    public static PluginInputResult<T> Bind<[DynamicallyAccessedMembers(Bindable)] T>(string[] args) where T : new()
    {
        // A help flag anywhere wins over both binding paths, even next to a base64 argument.
        if (args.Any(a => a is "--help" or "-h" or "-?"))
        {
            Console.WriteLine(GenerateHelp<T>());
            return new PluginInputResult<T> { Kind = PluginInputKind.Help };
        }

        // Legacy base64 path: a single non-flag argument is treated as base64 task JSON.
        if (args.Length >= 1 && !args[0].StartsWith("--", StringComparison.Ordinal) && !args[0].StartsWith('-'))
        {
            // Only the first argument is decoded; further arguments are ignored on this path.
            return BindFromBase64<T>(args[0]);
        }

        // Reached with no arguments or when the first argument starts with a dash. A single-dash
        // token such as "-x" is then skipped by ParseTokens.
        return BindFromArgs<T>(args);
    }

    private static PluginInputResult<T> BindFromArgs<[DynamicallyAccessedMembers(Bindable)] T>(string[] args) where T : new()
    {
        // Only public, writable instance properties carrying CliOptionAttribute take part; all
        // others keep their constructor values.
        var bindable = GetBindable(typeof(T));
        var tokens = ParseTokens(args, out var taskId);
        var options = new T();
        var missing = new List<string>();

        foreach (var (prop, attr) in bindable)
        {
            var name = OptionName(prop, attr);
            string? raw = null;
            // Lookup is case-insensitive through the token map. The alias is tried only when the
            // long name is absent, and it must appear as --alias.
            bool present = tokens.TryGetValue(name, out raw);
            if (!present && !string.IsNullOrEmpty(attr.Alias))
                present = tokens.TryGetValue(attr.Alias!, out raw);

            if (!present)
            {
                // Missing required options are collected instead of thrown one by one, so a single
                // error lists them all, e.g. "Missing required option(s): --a, --b".
                if (attr.Required)
                    missing.Add("--" + name);
                continue; // property keeps its constructor-initialised default
            }

            // Unwrapping Nullable lets a bool? property also act as a bare switch.
            var type = Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType;
            // Raw is null only when the flag had no "=" and the next argument was absent or began
            // with "--".
            if (raw is null)
            {
                // Flag present without a value: only meaningful for bool switches.
                if (type == typeof(bool))
                    prop.SetValue(options, true);
                else
                    throw new PluginInputException($"Option --{name} requires a value.");
                continue;
            }

            prop.SetValue(options, ConvertValue(raw, prop.PropertyType, name));
        }

        if (missing.Count > 0)
            throw new PluginInputException("Missing required option(s): " + string.Join(", ", missing));

        // A bare --id with no value leaves taskId null, so a new GUID is used.
        return new PluginInputResult<T> { Kind = PluginInputKind.CommandLine, Options = options, TaskId = taskId ?? NewId() };
    }

    private static PluginInputResult<T> BindFromBase64<[DynamicallyAccessedMembers(Bindable)] T>(string base64)
    {
        string json;
        try
        {
            // Invalid base64 throws FormatException, which becomes an input error; the bytes are
            // decoded as UTF-8.
            json = Encoding.UTF8.GetString(Convert.FromBase64String(base64));
        }
        catch (FormatException)
        {
            throw new PluginInputException("Argument is neither a --option nor valid base64 JSON.");
        }

        // The default id is made first so that a missing or non-string ID keeps it.
        var taskId = NewId();
        try
        {
            using var doc = JsonDocument.Parse(json);
            // Only a top-level string "ID", matched case-sensitively, supplies the id:
            // {"ID":"abc"} gives "abc", while {"ID":5} keeps the new GUID.
            if (doc.RootElement.TryGetProperty("ID", out var idEl) && idEl.ValueKind == JsonValueKind.String)
                taskId = idEl.GetString() ?? taskId;
        }
        catch (JsonException)
        {
            throw new PluginInputException("Base64 argument did not contain valid JSON.");
        }

        // The JSON is parsed a second time into T; properties absent from it keep T's defaults.
        var options = DeserializeTask<T>(json);
        return new PluginInputResult<T> { Kind = PluginInputKind.Base64, Options = options, TaskId = taskId };
    }

    [UnconditionalSuppressMessage("Trimming", "IL2026", Justification = "The options type keeps its public properties through DynamicallyAccessedMembers.")]
    [UnconditionalSuppressMessage("AOT", "IL3050", Justification = "The options type keeps its public properties through DynamicallyAccessedMembers.")]
    private static T DeserializeTask<[DynamicallyAccessedMembers(Bindable)] T>(string json)
    {
        // PropertyNameCaseInsensitive accepts PascalCase DTO property keys.
        var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        // Enum DTO properties may arrive as JSON strings; the converter maps them by enum name.
        opts.Converters.Add(new System.Text.Json.Serialization.JsonStringEnumConverter());
        // A literal JSON null deserializes to null and is reported as an input error.
        return JsonSerializer.Deserialize<T>(json, opts) ?? throw new PluginInputException("Base64 task JSON deserialized to null.");
    }

    public static string GenerateHelp<[DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicProperties)] T>()
    {
        var sb = new StringBuilder();
        sb.AppendLine("Options (or pass a single base64-encoded task JSON instead):");
        foreach (var (prop, attr) in GetBindable(typeof(T)))
        {
            // E.g. "--output-mode", plus " | --t" when an alias "t" is set.
            var flag = "--" + OptionName(prop, attr) + (string.IsNullOrEmpty(attr.Alias) ? "" : " | --" + attr.Alias);
            var type = TypeLabel(prop.PropertyType);
            var req = attr.Required ? " (required)" : "";
            // The flag column is left-aligned and padded to 32 characters; longer flags push the
            // rest of the line right.
            sb.AppendLine($"  {flag,-32} <{type}>{req}  {attr.Help}");
        }
        // The task id is consumed by ParseTokens rather than bound to a property, so it is listed
        // by hand.
        sb.AppendLine("  --task-id | --id                 <string>  Task GUID (default: new GUID)");
        return sb.ToString();
    }

    // --- parsing helpers ----------------------------------------------------------------

    /// <summary>Collects --flag values into a case-insensitive dictionary; supports --key value, --key=value and bare switches.</summary>
    private static Dictionary<string, string?> ParseTokens(string[] args, out string? taskId)
    {
        taskId = null;
        // Because the map ignores case, a repeated flag overwrites its earlier value.
        var map = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < args.Length; i++)
        {
            var a = args[i];
            // Stray values and single-dash tokens are skipped here.
            if (!a.StartsWith("--", StringComparison.Ordinal)) continue;
            var key = a[2..];
            string? value = null;
            var eq = key.IndexOf('=');
            // "--output-mode=txt" gives key "output-mode" and value "txt". "--language deu"
            // consumes "deu". "--x=" gives an empty value, and "--a --b" leaves a with null.
            if (eq >= 0) { value = key[(eq + 1)..]; key = key[..eq]; }
            else if (i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal)) { value = args[++i]; }

            // This comparison is ordinal and case-sensitive, so "--ID" lands in the map instead of
            // setting taskId.
            if (key == "task-id" || key == "id")
                taskId = value;
            else
                map[key] = value;
        }
        return map;
    }

    /// <summary>Converts a raw string into the target property type (string/bool/int/long/double/enum/string[] CSV).</summary>
    private static object? ConvertValue(string raw, Type type, string optionName)
    {
        var t = Nullable.GetUnderlyingType(type) ?? type;
        try
        {
            if (t == typeof(string)) return raw;
            // An empty value such as "--flag=" counts as true; otherwise bool.Parse accepts "true"
            // or "false" in any case.
            if (t == typeof(bool)) return raw.Length == 0 || bool.Parse(raw);
            if (t == typeof(int)) return int.Parse(raw, CultureInfo.InvariantCulture);
            if (t == typeof(long)) return long.Parse(raw, CultureInfo.InvariantCulture);
            if (t == typeof(double)) return double.Parse(raw, CultureInfo.InvariantCulture);
            if (t.IsEnum) return Enum.Parse(t, raw, ignoreCase: true);
            // " a, ,b " splits into ["a","b"]: entries are trimmed and empty ones dropped.
            if (t == typeof(string[])) return SplitCsv(raw);
            if (t == typeof(List<string>)) return new List<string>(SplitCsv(raw));
        }
        catch (Exception ex) when (ex is FormatException or OverflowException or ArgumentException)
        {
            // Parse and overflow failures become one input error naming the flag and the expected
            // type label.
            throw new PluginInputException($"Invalid value for --{optionName}: '{raw}' is not a valid {TypeLabel(type)}.");
        }
        // Reached for any type not listed above, e.g. float or DateTime.
        throw new PluginInputException($"Unsupported option type {t.Name} for --{optionName}.");
    }

    private static (PropertyInfo prop, CliOptionAttribute attr)[] GetBindable([DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicProperties)] Type type)
        => type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
               .Select(p => (prop: p, attr: p.GetCustomAttribute<CliOptionAttribute>()))
               .Where(x => x.attr is not null && x.prop.CanWrite)!
               .ToArray<(PropertyInfo prop, CliOptionAttribute attr)>();

    /// <summary>
    /// An explicit attribute name wins; otherwise the property name is converted to kebab-case.
    /// </summary>
    private static string OptionName(PropertyInfo prop, CliOptionAttribute opt)
        => string.IsNullOrEmpty(opt.Name) ? ToKebab(prop.Name) : opt.Name!;

    private static string[] SplitCsv(string raw)
        => raw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    private static string ToKebab(string pascal)
    {
        var sb = new StringBuilder(pascal.Length + 4);
        for (var i = 0; i < pascal.Length; i++)
        {
            var c = pascal[i];
            // Each capital after the first character gets a dash, so "OutputMode" becomes
            // "output-mode" and "OCRMode" becomes "o-c-r-mode".
            if (char.IsUpper(c) && i > 0) sb.Append('-');
            sb.Append(char.ToLowerInvariant(c));
        }
        return sb.ToString();
    }

    private static string TypeLabel(Type type)
    {
        var t = Nullable.GetUnderlyingType(type) ?? type;
        if (t == typeof(string[]) || t == typeof(List<string>)) return "csv";
        // An enum lists its names, e.g. "A|B"; other types use the lower-cased CLR name, so int
        // shows as "int32".
        if (t.IsEnum) return string.Join("|", Enum.GetNames(t));
        return t.Name.ToLowerInvariant();
    }

    /// <summary>
    /// Produces the hyphenated 36-character GUID form.
    /// </summary>
    private static string NewId() => Guid.NewGuid().ToString();
}
