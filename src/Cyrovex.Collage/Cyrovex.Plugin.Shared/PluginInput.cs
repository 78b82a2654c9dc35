/*
 * Turns plugin arguments into a typed options object. Bind checks first for a help flag, then
 * treats a lone non-dash first argument as base64 task JSON, and otherwise parses --name value
 * pairs. The option path binds public writable properties marked with CliOptionAttribute; the JSON
 * path deserializes matching properties. In both paths, properties not given keep their
 * initializer defaults. Bad input surfaces as PluginInputException, and the task id comes from the
 * input or is a new GUID.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Cyrovex.Plugin.Shared;

/// <summary>
/// Marks a public settable property of a plugin options class as a CLI option.
/// <paramref name="Name"/> is the kebab-case long name; when null it is derived
/// from the property name ("PdfFactor" -> "--pdf-factor"). <paramref name="Alias"/> is an optional alias.
/// </summary>
[AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
public sealed class CliOptionAttribute : Attribute
{
    /// <summary>
    /// A null name makes OptionName derive the option name from the property name through ToKebab.
    /// </summary>
    public CliOptionAttribute(string? name = null) { Name = name; }

    public string? Name { get; }
    /// <summary>
    /// Tried only when the main name is absent, and written without the leading dashes.
    /// </summary>
    public string? Alias { get; set; }
    /// <summary>
    /// Enforced only by BindFromArgs; the base64 JSON path ignores it.
    /// </summary>
    public bool Required { get; set; }
    public string? Help { get; set; }
}

/// <summary>Outcome of a parse: invocation shape + typed options + resolved task id.</summary>
public sealed class PluginInputResult<T>
{
    public required PluginInputKind Kind { get; init; }
    public T? Options { get; init; }
    public string TaskId { get; init; } = "";
}

/// <summary>
/// Reads a plugin task in one of two shapes:
///   1. CLI options: --&lt;kebab-name&gt; value, one per CliOption property.
///      --help/-h/-? prints the generated help and returns Help.
///   2. Single base64-encoded task JSON as the lone argument -- decoded and
///      case-insensitively deserialized into the same options type.
/// Defaulted properties act as the config defaults; --option always overrides. The task id comes
/// from --task-id/--id (or the JSON's ID) and is generated when absent.
/// </summary>
public static class PluginInput
{
    private const DynamicallyAccessedMemberTypes Bindable =
        DynamicallyAccessedMemberTypes.PublicParameterlessConstructor
        | DynamicallyAccessedMemberTypes.PublicProperties;

    public static PluginInputResult<T> Bind<[DynamicallyAccessedMembers(Bindable)] T>(string[] args) where T : new()
    {
        // A help flag anywhere wins over every other argument, including a base64 payload, and
        // nothing is bound.
        if (args.Any(a => a is "--help" or "-h" or "-?"))
        {
            Console.WriteLine(GenerateHelp<T>());
            return new PluginInputResult<T> { Kind = PluginInputKind.Help };
        }

        // Legacy shape: one positional argument that is not an option flag.
        if (args.Length >= 1 && !args[0].StartsWith("--", StringComparison.Ordinal) && !args[0].StartsWith('-'))
            return BindFromBase64<T>(args[0]);

        // Also reached with no arguments, which gives all defaults unless some option is required.
        return BindFromArgs<T>(args);
    }

    private static PluginInputResult<T> BindFromArgs<[DynamicallyAccessedMembers(Bindable)] T>(string[] args) where T : new()
    {
        var bindable = GetBindable(typeof(T));
        var tokens = ParseTokens(args, out var taskId);
        var options = new T();
        var missing = new List<string>();

        foreach (var (prop, opt) in bindable)
        {
            var name = OptionName(prop, opt);
            // Lookup ignores case because the token dictionary does; the alias is tried only when
            // the main name is missing.
            if (!tokens.TryGetValue(name, out var raw) &&
                !(opt.Alias is { Length: > 0 } a && tokens.TryGetValue(a, out raw)))
            {
                // Missing required options are collected and reported together after the loop,
                // though a bad value on a later option throws first.
                if (opt.Required) missing.Add("--" + name);
                continue;
            }

            var propType = Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType;
            // A null value means the option was given without a value: that is true for bool and
            // an error for anything else. "--title=" yields an empty string instead, which is
            // bound normally.
            if (raw is null)                       // bare option: flag (bool, or present-but-empty)
            {
                if (propType == typeof(bool)) prop.SetValue(options, true);
                else throw new PluginInputException($"Option --{name} requires a value.");
                continue;
            }

            // ConvertValue receives the declared type, so nullable properties are unwrapped there
            // as well.
            prop.SetValue(options, ConvertValue(raw, prop.PropertyType, name));
        }

        if (missing.Count > 0)
            throw new PluginInputException("Missing required option(s): " + string.Join(", ", missing));

        return new PluginInputResult<T> { Kind = PluginInputKind.CommandLine, Options = options, TaskId = taskId ?? NewId() };
    }

    private static PluginInputResult<T> BindFromBase64<[DynamicallyAccessedMembers(Bindable)] T>(string base64)
    {
        byte[] bytes;
        // Bad base64 becomes a usage error instead of a raw FormatException.
        try { bytes = Convert.FromBase64String(base64); }
        catch (FormatException) { throw new PluginInputException("Argument is neither a --option nor valid base64 JSON."); }
        var json = Encoding.UTF8.GetString(bytes);
        // The id falls back to a fresh GUID unless the JSON root has an exact-case "ID" string
        // property; this parse serves only the id and the validity check.
        var id = NewId();
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.TryGetProperty("ID", out var idEl) && idEl.ValueKind == JsonValueKind.String)
                id = idEl.GetString() ?? id;
        }
        catch (JsonException) { throw new PluginInputException("Base64 argument did not contain valid JSON."); }

        var options = DeserializeTask<T>(json);
        return new PluginInputResult<T> { Kind = PluginInputKind.Base64, Options = options, TaskId = id };
    }

    [UnconditionalSuppressMessage("Trimming", "IL2026", Justification = "The options type keeps its public properties through DynamicallyAccessedMembers.")]
    [UnconditionalSuppressMessage("AOT", "IL3050", Justification = "The options type keeps its public properties through DynamicallyAccessedMembers.")]
    private static T DeserializeTask<[DynamicallyAccessedMembers(Bindable)] T>(string json)
    {
        // Property names match without regard to case, and enums may be given by name through
        // JsonStringEnumConverter; a literal null JSON yields a usage error.
        var jsonOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        jsonOptions.Converters.Add(new JsonStringEnumConverter());
        var obj = JsonSerializer.Deserialize<T>(json, jsonOptions);
        return obj ?? throw new PluginInputException("Base64 task JSON deserialized to null.");
    }

    /// <summary>Generates the --help listing from typed options metadata.</summary>
    public static string GenerateHelp<[DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicProperties)] T>()
    {
        var sb = new StringBuilder();
        sb.AppendLine("Options (or pass a single base64-encoded task JSON instead):");
        foreach (var (prop, opt) in GetBindable(typeof(T)))
        {
            var name = OptionName(prop, opt);
            var flags = "  --" + name + (string.IsNullOrEmpty(opt.Alias) ? "" : " | --" + opt.Alias);
            var meta = "<" + TypeLabel(prop.PropertyType) + ">" + (opt.Required ? " (required)" : "");
            // Option and alias text are padded to 34 characters so type labels and help text line
            // up.
            sb.AppendLine($"{flags,-34} {meta}  {opt.Help}");
        }
        // Task id options are pulled out separately by ParseTokens, so they are listed by hand.
        sb.AppendLine("  --task-id | --id                 <string>  Task GUID (default: new GUID)");
        return sb.ToString();
    }

    /// <summary>
    /// Builds a case-insensitive map from option name to raw value and pulls task-id or id out
    /// separately. For example, "--title Trip --max-images-per-page=4 --task-id 7" gives
    /// title=Trip, max-images-per-page=4 and task id 7.
    /// </summary>
    private static Dictionary<string, string?> ParseTokens(string[] args, out string? taskId)
    {
        taskId = null;
        var tokens = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < args.Length; i++)
        {
            var tok = args[i];
            if (!tok.StartsWith("--", StringComparison.Ordinal)) continue;   // stray positional (e.g. a task id / verb) is ignored
            var name = tok[2..];
            string? value = null;
            var eq = name.IndexOf('=');
            // An equals sign splits name and value. Otherwise the next argument is the value
            // unless it begins with "--", so a single-dash value like "-3" is still taken.
            if (eq >= 0) { value = name[(eq + 1)..]; name = name[..eq]; }
            else if (i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal))
                value = args[++i];
            // Task id names match with exact case, unlike other option names.
            if (name is "task-id" or "id") taskId = value;
            else tokens[name] = value;                                      // null = bare flag; last occurrence wins
        }
        return tokens;
    }

    private static object? ConvertValue(string raw, Type type, string optionName)
    {
        var t = Nullable.GetUnderlyingType(type) ?? type;
        try
        {
            if (t == typeof(string)) return raw;
            // An empty value counts as true; any other text must be "true" or "false" in any case,
            // or it is reported as invalid.
            if (t == typeof(bool)) return raw.Length == 0 || bool.Parse(raw);
            // Numbers use invariant culture, so "1.5" parses the same under any locale; an
            // out-of-range int raises OverflowException, which maps to the invalid-value error.
            if (t == typeof(int)) return int.Parse(raw, CultureInfo.InvariantCulture);
            if (t == typeof(long)) return long.Parse(raw, CultureInfo.InvariantCulture);
            if (t == typeof(double)) return double.Parse(raw, CultureInfo.InvariantCulture);
            // Enum names match ignoring case; Enum.Parse also accepts numeric text.
            if (t.IsEnum) return Enum.Parse(t, raw, ignoreCase: true);
            // Lists split on commas, with entries trimmed and blanks dropped: " a, ,b" gives ["a",
            // "b"].
            if (t == typeof(string[])) return SplitCsv(raw);
            if (t == typeof(List<string>)) return new List<string>(SplitCsv(raw));
        }
        catch (Exception ex) when (ex is FormatException or OverflowException or ArgumentException)
        {
            throw new PluginInputException($"Invalid value for --{optionName}: '{raw}' is not a valid {TypeLabel(type)}.");
        }
        throw new PluginInputException($"Unsupported option type {t.Name} for --{optionName}.");
    }

    private static (PropertyInfo Prop, CliOptionAttribute Opt)[] GetBindable(
        [DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicProperties)] Type type)
    {
        // Properties without CliOptionAttribute or without a setter are skipped, so they can
        // neither be set from the command line nor shown in help.
        return type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Select(p => (Prop: p, Opt: p.GetCustomAttribute<CliOptionAttribute>()))
            .Where(x => x.Opt is not null && x.Prop.CanWrite)
            .ToArray()!;
    }

    private static string OptionName(PropertyInfo prop, CliOptionAttribute opt) =>
        string.IsNullOrEmpty(opt.Name) ? ToKebab(prop.Name) : opt.Name!;

    private static string[] SplitCsv(string raw) =>
        raw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// Inserts a dash before every uppercase letter after the first and lowercases all of them:
    /// "MaxImagesPerPage" gives "max-images-per-page", while "PDFSize" gives "p-d-f-size".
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
    /// Uses the CLR type name, so int shows as "int32" and bool as "boolean"; enums list their
    /// names separated by bars, and string lists show "csv".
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

/// <summary>Which task shape was parsed; lets the host decide whether the id was supplied.</summary>
public enum PluginInputKind
{
    CommandLine,
    Base64,
    Help,
}

/// <summary>Argument/option validation failure; PluginHost maps this to a clean usage exit (code 2).</summary>
public sealed class PluginInputException : Exception
{
    public PluginInputException(string message) : base(message) { }
}
