using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Cyrovex.Plugin.Shared;

/// <summary>Marks an options-model property as a command-line option.</summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class CliOptionAttribute(string? name = null) : Attribute
{
    /// <summary>Long option name; when null/empty the property name is kebab-cased (SchemaVersion -> schema-version).</summary>
    public string? Name { get; } = name;
    public string? Alias { get; set; }
    public bool Required { get; set; }
    public string? Help { get; set; }
}

/// <summary>Outcome of binding a plugin input argument set.</summary>
public sealed class PluginInputResult<T>
{
    /// <summary>How the input was supplied.</summary>
    public required PluginInputKind Kind { get; init; }
    /// <summary>The bound options model.</summary>
    public T? Options { get; init; }
    /// <summary>Task GUID — supplied explicitly (--task-id/--id), pulled from a base64 "ID", else a new GUID.</summary>
    public string TaskId { get; init; } = "";
}

/// <summary>
/// Binds command-line options to a plugin options model. Two input forms are accepted:
/// --option arguments bound to the model's [CliOption] properties, or one base64-encoded
/// model-shaped JSON blob holding that model's properties.
/// </summary>
public static class PluginInput
{
    /// <summary>
    /// Both members must survive trimming: the parameterless constructor for new T() and the public
    /// properties that reflection and the JSON serializer set.
    /// </summary>
    private const DynamicallyAccessedMemberTypes Bindable =
        DynamicallyAccessedMemberTypes.PublicParameterlessConstructor | DynamicallyAccessedMemberTypes.PublicProperties;

    /// <summary>
    /// Resolves args (commandline form or base64) into a bound model. Prints generated help and
    /// returns Kind = Help for --help/-h/-? (the caller exits 0); throws <see cref="PluginInputException"/>
    /// on malformed input (the caller maps that to exit code 2 — failure to invoke).
    /// </summary>
    public static PluginInputResult<T> Bind<[DynamicallyAccessedMembers(Bindable)] T>(string[] args) where T : new()
    {
        // Help is checked across every argument before any binding, so "--level abc --help" prints
        // help instead of failing on the bad value.
        if (args.Any(a => a is "--help" or "-h" or "-?"))
        {
            Console.WriteLine(GenerateHelp<T>());
            return new PluginInputResult<T> { Kind = PluginInputKind.Help };
        }

        // Standard base64 never begins with '-', so a leading dash reliably marks the option form.
        // In base64 form only the first argument is read and any further arguments are ignored.
        return args is [{ } first, ..]
            && !first.StartsWith("--", StringComparison.Ordinal)
            && !first.StartsWith('-')
            ? BindFromBase64<T>(first)
            : BindFromArgs<T>(args);
    }

    private static PluginInputResult<T> BindFromArgs<[DynamicallyAccessedMembers(Bindable)] T>(string[] args)
        where T : new()
    {
        var bindable = GetBindable(typeof(T));
        var supplied = ParseTokens(args, out var taskId);
        var options = new T();
        var missing = new List<string>();

        foreach (var (prop, opt) in bindable)
        {
            var name = OptionName(prop, opt);
            // The long name is tried first and the alias only when the long name is absent, so if
            // both are given the long name wins.
            if (!supplied.TryGetValue(name, out var raw)
                && !(!string.IsNullOrEmpty(opt.Alias) && supplied.TryGetValue(opt.Alias, out raw)))
            {
                // Missing required options are collected so one error lists them all. An invalid
                // value on any option still throws immediately, before this list is reported.
                if (opt.Required)
                    missing.Add("--" + name);
                continue;
            }

            // Unwrapping Nullable lets a bool? property act as a switch too.
            var type = Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType;
            if (raw is null)
            {
                // valueless token: a bool flag switch (present/absent), anything else is an error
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

        return new PluginInputResult<T> { Kind = PluginInputKind.CommandLine, Options = options, TaskId = taskId ?? NewId() };
    }

    private static PluginInputResult<T> BindFromBase64<[DynamicallyAccessedMembers(Bindable)] T>(string base64)
        where T : new()
    {
        string json;
        try
        {
            // Invalid UTF-8 bytes do not throw here. They decode to replacement characters and
            // surface as a JSON error below.
            json = Encoding.UTF8.GetString(Convert.FromBase64String(base64));
        }
        catch (FormatException)
        {
            throw new PluginInputException("Argument is neither a --option nor valid base64 JSON.");
        }

        var taskId = NewId();
        try
        {
            using var doc = JsonDocument.Parse(json);
            // "ID" is matched case-sensitively here, unlike the case-insensitive deserialization
            // below. A missing or non-string ID, or a non-object root, keeps the fresh GUID.
            if (doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("ID", out var idElement)
                && idElement.ValueKind == JsonValueKind.String)
                taskId = idElement.GetString() ?? taskId;
        }
        catch (JsonException)
        {
            throw new PluginInputException("Base64 argument did not contain valid JSON.");
        }

        // The model is filled by property name. [CliOption] names, aliases and Required are not
        // applied on this path.
        var options = DeserializeTask<T>(json);
        return new PluginInputResult<T> { Kind = PluginInputKind.Base64, Options = options, TaskId = taskId };
    }

    [UnconditionalSuppressMessage("Trimming", "IL2026",
        Justification = "The options type keeps its public properties through DynamicallyAccessedMembers.")]
    [UnconditionalSuppressMessage("AOT", "IL3050",
        Justification = "The options type keeps its public properties through DynamicallyAccessedMembers.")]
    private static T DeserializeTask<[DynamicallyAccessedMembers(Bindable)] T>(string json)
    {
        var serializerOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        // Enums may be given by name, and integer values are still accepted by the converter's
        // defaults.
        serializerOptions.Converters.Add(new JsonStringEnumConverter());
        try
        {
            return JsonSerializer.Deserialize<T>(json, serializerOptions)
                 ?? throw new PluginInputException("Base64 task JSON deserialized to null.");
        }
        catch (JsonException ex)
        {
            throw new PluginInputException("Base64 task JSON does not match the options: " + ex.Message);
        }
    }

    /// <summary>Help text generated from an options model's [CliOption] metadata.</summary>
    public static string GenerateHelp<[DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicProperties)] T>()
    {
        var sb = new StringBuilder();
        sb.AppendLine("Options (or pass a single base64-encoded task JSON instead):");
        foreach (var (prop, opt) in GetBindable(typeof(T)))
        {
            // Names are padded to 34 columns, and the fixed task-id line below uses the same
            // alignment. Longer names are not truncated; they push the usage column right.
            var names  = "  --" + OptionName(prop, opt) + (string.IsNullOrEmpty(opt.Alias) ? "" : " | --" + opt.Alias);
            var usage  = "<" + TypeLabel(prop.PropertyType) + ">" + (opt.Required ? " (required)" : "");
            sb.AppendLine($"{names,-34} {usage}  {opt.Help}");
        }
        sb.AppendLine("  --task-id | --id                 <string>  Task GUID (default: new GUID)");
        return sb.ToString();
    }

    /// <summary>Extracts --task-id/--id and returns the remaining tokens as option-name → raw value (raw null = valueless switch).</summary>
    private static Dictionary<string, string?> ParseTokens(string[] args, out string? taskId)
    {
        taskId = null;
        var tokens = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < args.Length; i++)
        {
            var token = args[i];
            // Tokens without "--" that were not consumed as a value are skipped silently,
            // including single-dash forms like "-v".
            if (!token.StartsWith("--", StringComparison.Ordinal))
                continue;
            var body = token[2..];
            string? value = null;
            var eq = body.IndexOf('=');
            if (eq >= 0)
            {
                // "--name=" yields an empty string, which a bool reads as true and a number
                // rejects.
                value = body[(eq + 1)..];
                body  = body[..eq];
            }
            else if (i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal))
            {
                // The next token is taken as the value unless it starts with "--", so "--offset
                // -5" works. A bool switch directly before such a token swallows it: "--verbose x"
                // binds "x" and then fails bool parsing.
                value = args[++i];
            }

            // Only the exact lower-case spellings count as the task id. A repeated option or task
            // id keeps its last value, and a valueless "--task-id" leaves the id null, so a new
            // GUID is used.
            if (body is "task-id" or "id")
                taskId = value;
            else
                tokens[body] = value;
        }

        return tokens;
    }

    private static object? ConvertValue(string raw, Type type, string optionName)
    {
        var underlying = Nullable.GetUnderlyingType(type) ?? type;
        try
        {
            if (underlying == typeof(string))
                return raw;
            // bool.Parse accepts only "true"/"false" in any case, so "1" or "yes" are reported as
            // invalid.
            if (underlying == typeof(bool))
                return raw.Length == 0 || bool.Parse(raw);
            if (underlying == typeof(int))
                return int.Parse(raw, System.Globalization.CultureInfo.InvariantCulture);
            if (underlying == typeof(long))
                return long.Parse(raw, System.Globalization.CultureInfo.InvariantCulture);
            // The default float style allows thousands separators, so "1,000.5" parses as 1000.5.
            if (underlying == typeof(double))
                return double.Parse(raw, System.Globalization.CultureInfo.InvariantCulture);
            // Enum.Parse normalizes casing ('pdf' -> Pdf) and throws ArgumentException for unknown names
            if (underlying.IsEnum)
                return Enum.Parse(underlying, raw, ignoreCase: true);
            if (underlying == typeof(string[]))
                return SplitCsv(raw);
            if (underlying == typeof(List<string>))
                return new List<string>(SplitCsv(raw));
        }
        catch (Exception ex) when (ex is FormatException or OverflowException or ArgumentException)
        {
            throw new PluginInputException($"Invalid value for --{optionName}: '{raw}' is not a valid {TypeLabel(type)}.");
        }

        // Reached only when no branch matched, e.g. a DateTime property. Only supplied options are
        // converted, so such a property fails only when someone passes it.
        throw new PluginInputException($"Unsupported option type {underlying.Name} for --{optionName}.");
    }

    private static (PropertyInfo Property, CliOptionAttribute Option)[] GetBindable(
        [DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicProperties)] Type type)
    {
        // Properties without a setter are skipped even when marked. Reflection does not guarantee
        // property order, and that order also fixes the order of help lines.
        return type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Select(p => (Property: p, Option: p.GetCustomAttribute<CliOptionAttribute>()))
            .Where(x => x.Option is not null && x.Property.CanWrite)
            .ToArray()!;
    }

    private static string OptionName(PropertyInfo prop, CliOptionAttribute opt)
    {
        return string.IsNullOrEmpty(opt.Name) ? ToKebab(prop.Name) : opt.Name!;
    }

    /// <summary>Multi-value CSV: comma-separated, whitespace-trimmed, empty segments dropped.</summary>
    private static string[] SplitCsv(string raw) =>
        raw.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);

    /// <summary>SchemaVersion -> schema-version; OutputPath -> output-path.</summary>
    private static string ToKebab(string pascal)
    {
        var sb = new StringBuilder(pascal.Length + 4);
        for (var i = 0; i < pascal.Length; i++)
        {
            var c = pascal[i];
            // Every capital starts a new segment, so consecutive capitals split apart: "PDFPath"
            // -> "p-d-f-path".
            if (char.IsUpper(c) && i > 0)
                sb.Append('-');
            sb.Append(char.ToLowerInvariant(c));
        }

        return sb.ToString();
    }

    private static string TypeLabel(Type type)
    {
        var underlying = Nullable.GetUnderlyingType(type) ?? type;
        if (underlying == typeof(string[]) || underlying == typeof(List<string>))
            return "csv";
        if (underlying.IsEnum)
            return string.Join("|", Enum.GetNames(underlying));
        // Other types show their CLR name: int -> "int32", long -> "int64", bool -> "boolean".
        return underlying.Name.ToLowerInvariant();
    }

    /// <summary>A fresh task GUID.</summary>
    private static string NewId() => Guid.NewGuid().ToString();
}

/// <summary>Input-binding failure — argument shape is invalid; the caller owns the exit code (2).</summary>
public sealed class PluginInputException(string message) : Exception(message);
