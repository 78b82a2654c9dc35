using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Cyrovex.Plugin.Shared;

/// <summary>
/// Marks a public instance property of a task options type as a plugin input CLI option.
/// By default the CLI name is the PascalCase property name converted to kebab-case
/// (e.g. <c>AdjustTextBoxSize</c> -> <c>adjust-text-box-size</c>). Supply <see cref="Name"/>
/// to override it, or <see cref="Alias"/> to add a second name.
/// </summary>
[AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
public sealed class CliOptionAttribute : Attribute
{
    public CliOptionAttribute(string? name = null)
    {
        Name = name;
    }

    /// <summary>Explicit CLI name (without the leading <c>--</c>). Null/empty = derive from property name.</summary>
    public string? Name { get; }

    /// <summary>Optional second CLI name for the same option.</summary>
    public string? Alias { get; set; }

    /// <summary>Whether the option must be supplied; a missing required option is a bind error.</summary>
    public bool Required { get; set; }

    /// <summary>Help text shown by <see cref="PluginInput.GenerateHelp{T}"/>.</summary>
    public string? Help { get; set; }
}

/// <summary>Result of binding plugin input.</summary>
public sealed class PluginInputResult<T>
{
    /// <summary>How the input was supplied.</summary>
    public required PluginInputKind Kind { get; init; }

    /// <summary>The bound task options. Null when <see cref="Kind"/> is <see cref="PluginInputKind.Help"/>.</summary>
    public T? Options { get; init; }

    /// <summary>Task identifier; generated as a GUID when none was supplied.</summary>
    public string TaskId { get; init; } = "";
}

/// <summary>
/// Binds plugin task options from either CLI options or a single base64-encoded JSON argument.
/// "--task-id"/"--id" is a reserved option for the task id; in the base64 form the JSON's
/// "ID" member serves the same purpose.
/// Contract: CLI tokens are <c>--option value</c>, <c>--option=value</c>, or a bare boolean
/// <c>--flag</c>; a first argument NOT starting with <c>-</c> is treated as base64 JSON.
/// </summary>
public static class PluginInput
{
    /// <summary>
    /// T's public properties and parameterless constructor are used only through reflection, so
    /// trimming must keep them.
    /// </summary>
    const DynamicallyAccessedMemberTypes Bindable =
        DynamicallyAccessedMemberTypes.PublicParameterlessConstructor |
        DynamicallyAccessedMemberTypes.PublicProperties;

    /// <summary>
    /// Binds <typeparamref name="T"/> from the given command-line arguments.
    /// </summary>
    public static PluginInputResult<T> Bind<[DynamicallyAccessedMembers(Bindable)] T>(string[] args)
        where T : new()
    {
        // A help token anywhere wins, even after options or a base64 argument.
        if (args.Any(a => a == "--help" || a == "-h" || a == "-?"))
        {
            Console.WriteLine(GenerateHelp<T>());
            return new PluginInputResult<T> { Kind = PluginInputKind.Help };
        }

        // Only args[0] is checked, and in the base64 form later arguments are ignored. An empty
        // args array binds defaults here.
        if (args.Length >= 1 && !args[0].StartsWith("--", StringComparison.Ordinal) && !args[0].StartsWith('-'))
        {
            return BindFromBase64<T>(args[0]);
        }

        return BindFromArgs<T>(args);
    }

    static PluginInputResult<T> BindFromArgs<[DynamicallyAccessedMembers(Bindable)] T>(string[] args)
        where T : new()
    {
        // Properties without CliOption keep their defaults here, though base64 JSON can still set
        // them.
        var properties = GetBindable(typeof(T));
        var tokens = ParseTokens(args, out var explicitTaskId);

        var options = new T();
        var missingRequired = new List<string>();

        foreach (var (prop, attr) in properties)
        {
            var cliName = OptionName(prop, attr);
            string? raw = null;
            // The primary name wins, so when both it and the alias are given, the alias value is
            // dropped.
            bool found = tokens.TryGetValue(cliName, out raw);
            if (!found && !string.IsNullOrEmpty(attr.Alias))
            {
                found = tokens.TryGetValue(attr.Alias, out raw);
            }

            if (!found)
            {
                if (attr.Required)
                {
                    // Every missing required option is gathered so that one error names them all.
                    missingRequired.Add("--" + cliName);
                }
                continue;
            }

            var type = Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType;

            // a bare flag for a bool means true
            if (raw == null)
            {
                if (type == typeof(bool))
                {
                    prop.SetValue(options, true);
                    continue;
                }
                // A non-bool flag needs a value, and "--name file" takes the next argument as that
                // value.
                throw new PluginInputException($"Option --{cliName} requires a value.");
            }

            prop.SetValue(options, ConvertValue(raw, prop.PropertyType, cliName));
        }

        if (missingRequired.Count > 0)
        {
            throw new PluginInputException($"Missing required option(s): {string.Join(", ", missingRequired)}");
        }

        return new PluginInputResult<T>
        {
            Kind = PluginInputKind.CommandLine,
            Options = options,
            TaskId = explicitTaskId ?? NewId()
        };
    }

    /// <summary>
    /// Required options are not enforced on this path. JSON members that are absent keep T's
    /// initializer defaults.
    /// </summary>
    static PluginInputResult<T> BindFromBase64<[DynamicallyAccessedMembers(Bindable)] T>(string base64)
        where T : new()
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

        // The task id may travel in the JSON's "ID" member; otherwise a GUID is used.
        string taskId = NewId();
        try
        {
            // This parse only reads ID, and the options are deserialized separately afterwards.
            using (var doc = JsonDocument.Parse(json))
            {
                // Only a string ID counts; a number or a missing ID keeps the GUID.
                if (doc.RootElement.TryGetProperty("ID", out var idElement)
                    && idElement.ValueKind == JsonValueKind.String)
                {
                    taskId = idElement.GetString() ?? taskId;
                }
            }
        }
        catch (JsonException)
        {
            throw new PluginInputException("Base64 argument did not contain valid JSON.");
        }

        var options = DeserializeTask<T>(json);
        return new PluginInputResult<T>
        {
            Kind = PluginInputKind.Base64,
            Options = options,
            TaskId = taskId
        };
    }

    [UnconditionalSuppressMessage("Trimming", "IL2026", Justification = "The options type keeps its public properties through DynamicallyAccessedMembers.")]
    [UnconditionalSuppressMessage("AOT", "IL3050", Justification = "The options type keeps its public properties through DynamicallyAccessedMembers.")]
    static T DeserializeTask<[DynamicallyAccessedMembers(Bindable)] T>(string json)
        where T : new()
    {
        // Names match case-insensitively, and enum values may be written as names.
        var serializerOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        serializerOptions.Converters.Add(new JsonStringEnumConverter());
        var deserialized = JsonSerializer.Deserialize<T>(json, serializerOptions);
        // A literal JSON null lands here. Type mismatches throw JsonException from the call above
        // instead.
        if (deserialized == null)
        {
            throw new PluginInputException("Base64 task JSON deserialized to null.");
        }
        return deserialized;
    }

    /// <summary>Generates usage/help text for <typeparamref name="T"/>'s bindable options.</summary>
    public static string GenerateHelp<[DynamicallyAccessedMembers(Bindable)] T>()
    {
        var sb = new StringBuilder();
        sb.AppendLine("Options (or pass a single base64-encoded task JSON instead):");
        foreach (var (prop, attr) in GetBindable(typeof(T)))
        {
            var cliName = OptionName(prop, attr);
            var flag = "  --" + cliName + (string.IsNullOrEmpty(attr.Alias) ? "" : " | --" + attr.Alias);
            var type = "<" + TypeLabel(prop.PropertyType) + ">" + (attr.Required ? " (required)" : "");
            // The flag column is padded to 34 characters to align the type column.
            sb.AppendLine($"{flag,-34} {type}  {attr.Help}");
        }
        // task-id has no backing property, so this line is written by hand.
        sb.AppendLine("  --task-id | --id                 <string>  Task GUID (default: new GUID)");
        return sb.ToString();
    }

    // Raw token map: explicit CLI name (no "--") -> value (null = bare flag). Task-id names are
    // reserved for the host and surface via out, never as binding candidates.
    static Dictionary<string, string?> ParseTokens(string[] args, out string? taskId)
    {
        taskId = null;
        // Names are case-insensitive, and when an option repeats, the last value wins.
        var tokens = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);

        for (int i = 0; i < args.Length; i++)
        {
            var arg = args[i];
            // Single-dash and bare tokens are skipped unless an earlier option took them as its
            // value.
            if (!arg.StartsWith("--", StringComparison.Ordinal))
            {
                continue;
            }

            var name = arg.Substring(2);
            string? value = null;

            int eq = name.IndexOf('=');
            if (eq >= 0)
            {
                value = name.Substring(eq + 1);
                name = name.Substring(0, eq);
            }
            else if (i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal))
            {
                // Anything not starting with "--" is taken as the value, so "--count -5" binds -5.
                value = args[++i];
            }

            // Compared case-sensitively, so --Task-Id falls through to the option map.
            if (name == "task-id" || name == "id")
            {
                taskId = value;
            }
            else
            {
                tokens[name] = value;
            }
        }

        return tokens;
    }

    static object ConvertValue(string raw, Type type, string optionName)
    {
        var underlying = Nullable.GetUnderlyingType(type) ?? type;
        try
        {
            if (underlying == typeof(string)) return raw;
            // "--flag=" gives an empty value, which means true. Other text must read true or false
            // in any case.
            if (underlying == typeof(bool)) return raw.Length == 0 || bool.Parse(raw);
            // Invariant culture: "2.5" is a valid double on any machine, while "1,000" fails as an
            // int.
            if (underlying == typeof(int)) return int.Parse(raw, CultureInfo.InvariantCulture);
            if (underlying == typeof(long)) return long.Parse(raw, CultureInfo.InvariantCulture);
            if (underlying == typeof(double)) return double.Parse(raw, CultureInfo.InvariantCulture);
            // Numeric text is accepted too, even for values the enum does not define.
            if (underlying.IsEnum) return Enum.Parse(underlying, raw, ignoreCase: true);
            // Entries are trimmed and blanks dropped, so "x, ,y" gives ["x", "y"].
            if (underlying == typeof(string[])) return SplitCsv(raw);
            if (underlying == typeof(List<string>)) return new List<string>(SplitCsv(raw));
        }
        catch (Exception ex) when (ex is FormatException or OverflowException or ArgumentException)
        {
            throw new PluginInputException($"Invalid value for --{optionName}: '{raw}' is not a valid {TypeLabel(type)}.");
        }
        // Reached for any property type that the branches above do not cover.
        throw new PluginInputException($"Unsupported option type {underlying.Name} for --{optionName}.");
    }

    static (PropertyInfo Prop, CliOptionAttribute Attr)[] GetBindable(
        [DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicProperties)] Type type)
    {
        return type.GetProperties(BindingFlags.Instance | BindingFlags.Public)
            .Select(p => (Prop: p, Attr: p.GetCustomAttribute<CliOptionAttribute>()))
            .Where(x => x.Attr != null && x.Prop.CanWrite)
            .ToArray()!;
    }

    static string OptionName(PropertyInfo prop, CliOptionAttribute opt)
    {
        return string.IsNullOrEmpty(opt.Name) ? ToKebab(prop.Name) : opt.Name!;
    }

    static string[] SplitCsv(string raw) => raw.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// Adds a hyphen before every capital but the first: ExtractOcrSublayerOnly gives
    /// extract-ocr-sublayer-only, and PDFPath gives p-d-f-path.
    /// </summary>
    static string ToKebab(string pascal)
    {
        var sb = new StringBuilder(pascal.Length + 4);
        for (int i = 0; i < pascal.Length; i++)
        {
            var c = pascal[i];
            if (char.IsUpper(c) && i > 0)
            {
                sb.Append('-');
            }
            sb.Append(char.ToLowerInvariant(c));
        }
        return sb.ToString();
    }

    static string TypeLabel(Type type)
    {
        var underlying = Nullable.GetUnderlyingType(type) ?? type;
        if (underlying == typeof(string[]) || underlying == typeof(List<string>)) return "csv";
        // Enum options list their member names joined by "|".
        if (underlying.IsEnum) return string.Join("|", Enum.GetNames(underlying));
        return underlying.Name.ToLowerInvariant();
    }

    static string NewId() => Guid.NewGuid().ToString();
}

/// <summary>Thrown when plugin input cannot be bound (bad CLI/base64 args).</summary>
public sealed class PluginInputException : Exception
{
    public PluginInputException(string message) : base(message)
    {
    }
}
