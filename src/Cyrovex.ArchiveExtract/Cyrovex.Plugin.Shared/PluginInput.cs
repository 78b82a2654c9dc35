/*
 * Turns plugin arguments into a typed options object and a task id. Bind takes one of three
 * routes: a help flag prints generated help; a first argument without a leading dash is decoded as
 * base64 UTF-8 JSON and deserialized whole; otherwise dash-prefixed tokens are matched against
 * properties marked with CliOptionAttribute. Parsing and help share GetBindable, OptionName and
 * TypeLabel, so both list the same flags. Input problems are raised as PluginInputException.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.ComponentModel.DataAnnotations;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Cyrovex.Plugin.Shared;

/// <summary>
/// Marks an options property bindable from the plugin command line. The option
/// name auto-derives from the property name (kebab-case); Name overrides, Alias
/// adds a synonym.
/// </summary>
[AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
public sealed class CliOptionAttribute : Attribute
{
    /// <summary>
    /// A null or empty name falls back to the kebab-case property name in OptionName.
    /// </summary>
    public CliOptionAttribute(string? name = null)
    {
        Name = name;
    }

    public string? Name { get; }

    /// <summary>
    /// Written without dashes: Alias "p" matches "-p" or "--p".
    /// </summary>
    public string? Alias { get; set; }

    /// <summary>
    /// Checked only on the command-line route; base64 task JSON is not tested for required options.
    /// </summary>
    public bool Required { get; set; }

    public string? Help { get; set; }
}

public enum PluginInputKind
{
    /// <summary>First argument was --option / -option: command-line options.</summary>
    CommandLine,

    /// <summary>First argument was base64 JSON of the full task.</summary>
    Base64,

    /// <summary>--help / -h / -?: already printed to stdout; caller should exit 0.</summary>
    Help,
}

/// <summary>
/// Result of binding plugin input. Help means the help text was already printed
/// to stdout; callers should exit 0. Options is null for Help.
/// </summary>
public sealed class PluginInputResult<T>
{
    public required PluginInputKind Kind { get; init; }

    public string TaskId { get; init; } = "";

    public T? Options { get; init; }
}

/// <summary>
/// Thrown by <see cref="PluginInput.Bind{T}"/> for invalid input (bad `--flag`
/// name, or numeric/enum conversion failure). <see cref="PluginHost.RunAsync"/>
/// catches this separately from generic exceptions and exits 2 instead of 1.
/// </summary>
public sealed class PluginInputException : Exception
{
    public PluginInputException(string message)
        : base(message)
    {
    }
}

/// <summary>
/// General plugin input parser. A plugin declares a [CliOption] options class
/// (PascalCase properties auto-derive kebab-case flags) and gets command-line
/// parsing; a single base64 argument carries the task JSON (the `ID` property
/// carries the task id).
/// </summary>
public static class PluginInput
{
    private const DynamicallyAccessedMemberTypes Bindable =
        DynamicallyAccessedMemberTypes.PublicParameterlessConstructor | DynamicallyAccessedMemberTypes.PublicProperties;

    public static PluginInputResult<T> Bind<[DynamicallyAccessedMembers(Bindable)] T>(string[] args)
        where T : new()
    {
        // Help wins wherever it appears, even after other options or a base64 argument, and stops
        // all further parsing.
        if (args.Any(a => a is "--help" or "-h" or "-?"))
        {
            Console.WriteLine(GenerateHelp<T>());
            return new PluginInputResult<T> { Kind = PluginInputKind.Help };
        }

        // Only the first argument decides the route. Once it is base64, later arguments are
        // ignored, and an empty array falls through to option parsing.
        if (args.Length >= 1 && !args[0].StartsWith("--", StringComparison.Ordinal) && !args[0].StartsWith('-'))
        {
            return BindFromBase64<T>(args[0]);
        }

        return BindFromArgs<T>(args);
    }

    private static PluginInputResult<T> BindFromArgs<[DynamicallyAccessedMembers(Bindable)] T>(string[] args)
        where T : new()
    {
        // Tokens whose name matches no option or alias are ignored.
        var bindable = GetBindable(typeof(T));
        var tokens = ParseTokens(args, out var taskIdFromTokens);

        var target = new T();
        var missingRequired = new List<string>();

        foreach (var (prop, opt) in bindable)
        {
            var name = OptionName(prop, opt);
            string? raw;
            // Lookup is case-insensitive through the token dictionary. The primary name is tried
            // before the alias, so when both are given, the primary name's value wins.
            var found = tokens.TryGetValue(name, out raw);
            if (!found && !string.IsNullOrEmpty(opt.Alias))
            {
                found = tokens.TryGetValue(opt.Alias!, out raw);
            }

            if (!found)
            {
                // Missing required options are collected rather than thrown one at a time, so a
                // single error lists them all, e.g. "Missing required option(s): --a, --b".
                if (opt.Required) missingRequired.Add("--" + name);
                continue;
            }

            var propType = Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType;
            // A null value means the flag had neither "=" nor a following value token, as with a
            // trailing "--verbose".
            if (raw == null)
            {
                // present without value: a bool flag switch, otherwise require a value
                if (propType == typeof(bool))
                {
                    prop.SetValue(target, true);
                }
                else
                {
                    throw new PluginInputException($"Option --{name} requires a value.");
                }

                continue;
            }

            prop.SetValue(target, ConvertValue(raw, prop.PropertyType, name));
        }

        if (missingRequired.Count > 0)
        {
            throw new PluginInputException("Missing required option(s): " + string.Join(", ", missingRequired));
        }

        return new PluginInputResult<T>
        {
            Kind = PluginInputKind.CommandLine,
            Options = target,
            TaskId = taskIdFromTokens ?? NewId(),
        };
    }

    private static PluginInputResult<T> BindFromBase64<[DynamicallyAccessedMembers(Bindable)] T>(string base64)
    {
        string json;
        try
        {
            // Invalid base64 is reported as "neither option nor base64", since any argument
            // without a leading dash lands here.
            json = Encoding.UTF8.GetString(Convert.FromBase64String(base64));
        }
        catch (FormatException)
        {
            throw new PluginInputException("Argument is neither a --option nor valid base64 JSON.");
        }

        // The id stays a new GUID unless the root is an object with a string "ID" property; an ID
        // of any other JSON type is ignored.
        var taskId = NewId();
        try
        {
            // Parsing here only reads ID and rejects malformed JSON. DeserializeTask parses the
            // same text again into T.
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("ID", out var idEl) && idEl.ValueKind == JsonValueKind.String)
            {
                taskId = idEl.GetString() ?? taskId;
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
            TaskId = taskId,
        };
    }

    /// <summary>
    /// Reads the options straight from the incoming task JSON (property names
    /// matched case-insensitively).
    /// </summary>
    [UnconditionalSuppressMessage("Trimming", "IL2026", Justification = "The options type keeps its public properties through DynamicallyAccessedMembers.")]
    [UnconditionalSuppressMessage("AOT", "IL3050", Justification = "The options type keeps its public properties through DynamicallyAccessedMembers.")]
    private static T DeserializeTask<[DynamicallyAccessedMembers(Bindable)] T>(string json)
    {
        var opts = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
        };
        // enums may arrive by name, not only as integers
        opts.Converters.Add(new JsonStringEnumConverter());
        T? value;
        try
        {
            // Unmapped JSON properties are skipped by default, so extra task fields need no
            // matching option.
            value = JsonSerializer.Deserialize<T>(json, opts);
        }
        catch (JsonException ex)
        {
            throw new PluginInputException("Base64 task JSON does not match the options: " + ex.Message);
        }

        // A JSON literal null deserializes to null and is rejected here.
        if (value is null)
        {
            throw new PluginInputException("Base64 task JSON deserialized to null.");
        }

        return value;
    }

    public static string GenerateHelp<[DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicProperties)] T>()
    {
        var sb = new StringBuilder();
        sb.AppendLine("Options (or pass a single base64-encoded task JSON instead):");
        foreach (var (prop, opt) in GetBindable(typeof(T)))
        {
            var name = OptionName(prop, opt);
            // Example: option "page-size" with alias "ps" prints "  --page-size | --ps", padded to
            // 34 characters.
            var flag = "  --" + name + (string.IsNullOrEmpty(opt.Alias) ? "" : " | --" + opt.Alias);
            // Enum types list their names, e.g. "<A|B|C>". Nullable types use the underlying
            // type's name, so int? shows as "<int32>".
            var type = "<" + TypeLabel(prop.PropertyType) + ">" + (opt.Required ? " (required)" : "");
            // fixed column width keeps help output greppable/diffable
            sb.AppendLine($"{flag,-34} {type}  {opt.Help}");
        }

        // The task-id line is fixed text because ParseTokens handles those names itself, not
        // through an options property.
        sb.AppendLine("  --task-id | --id                 <string>  Task GUID (default: new GUID)");
        return sb.ToString();
    }

    private static Dictionary<string, string?> ParseTokens(string[] args, out string? taskId)
    {
        taskId = null;
        var tokens = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < args.Length; i++)
        {
            var arg = args[i];
            // Bare tokens not consumed as a value are skipped.
            if (!arg.StartsWith('-'))
            {
                continue;
            }

            // One or two leading dashes are stripped, so "-password" and "--password" name the
            // same option.
            var name = arg.StartsWith("--", StringComparison.Ordinal) ? arg[2..] : arg[1..];
            string? value = null;
            var eq = name.IndexOf('=');
            // An inline "=" takes precedence: "--name=a=b" gives name "name" and value "a=b", and
            // "--flag=" gives an empty string, which ConvertValue reads as true for bools.
            if (eq >= 0)
            {
                value = name[(eq + 1)..];
                name = name[..eq];
            }
            else if (i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal))
            {
                // value follows as the next token; negative numbers count as values
                value = args[++i];
            }
            // else: no value follows — a valueless switch (e.g. --words); stored as null

            if (name is "task-id" or "id")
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

    private static object? ConvertValue(string raw, Type type, string optionName)
    {
        var under = Nullable.GetUnderlyingType(type) ?? type;
        try
        {
            if (under == typeof(string))
            {
                return raw;
            }

            // bool.Parse accepts only "true" or "false" in any case; "yes" or "1" end in the
            // invalid-value error below.
            if (under == typeof(bool))
            {
                // empty value counts as a switch: true
                return raw.Length == 0 || bool.Parse(raw);
            }

            if (under == typeof(int))
            {
                return int.Parse(raw, CultureInfo.InvariantCulture);
            }

            if (under == typeof(long))
            {
                return long.Parse(raw, CultureInfo.InvariantCulture);
            }

            // Invariant culture makes "." the decimal separator whatever the machine locale.
            if (under == typeof(double))
            {
                return double.Parse(raw, CultureInfo.InvariantCulture);
            }

            if (under.IsEnum)
            {
                // Names match case-insensitively. Enum.Parse also accepts numeric strings such as
                // "2".
                return Enum.Parse(under, raw, ignoreCase: true);
            }

            if (under == typeof(string[]))
            {
                // Example: " a, ,b " becomes ["a", "b"], because entries are trimmed and empty
                // ones dropped.
                return SplitCsv(raw);
            }

            if (under == typeof(List<string>))
            {
                return new List<string>(SplitCsv(raw));
            }
        }
        catch (Exception ex) when (ex is FormatException or OverflowException or ArgumentException)
        {
            throw new PluginInputException($"Invalid value for --{optionName}: '{raw}' is not a valid {TypeLabel(type)}.");
        }

        // Reached only when the type matches no branch, for example a decimal or DateTime
        // property.
        throw new PluginInputException($"Unsupported option type {under.Name} for --{optionName}.");
    }

    private static (PropertyInfo Prop, CliOptionAttribute Opt)[] GetBindable([DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicProperties)] Type type)
    {
        // Properties without CliOptionAttribute or without a setter are left out of command-line
        // binding and help. The base64 route does not use this list.
        return type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Select(p => (Prop: p, Opt: p.GetCustomAttribute<CliOptionAttribute>()!))
            .Where(x => x.Opt != null && x.Prop.CanWrite)
            .ToArray();
    }

    private static string OptionName(PropertyInfo prop, CliOptionAttribute opt) =>
        string.IsNullOrEmpty(opt.Name) ? ToKebab(prop.Name) : opt.Name!;

    private static string[] SplitCsv(string raw) =>
        raw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    private static string ToKebab(string pascal)
    {
        var sb = new StringBuilder(pascal.Length + 4);
        for (var i = 0; i < pascal.Length; i++)
        {
            var c = pascal[i];
            // Example: "PageSize" becomes "page-size". Each capital after the first adds a dash,
            // so "HTTPPort" becomes "h-t-t-p-port".
            if (char.IsUpper(c) && i > 0)
            {
                sb.Append('-');
            }

            sb.Append(char.ToLowerInvariant(c));
        }

        return sb.ToString();
    }

    private static string TypeLabel(Type type)
    {
        var under = Nullable.GetUnderlyingType(type) ?? type;
        if (under == typeof(string[]) || under == typeof(List<string>))
        {
            return "csv";
        }

        if (under.IsEnum)
        {
            return string.Join("|", Enum.GetNames(under));
        }

        return under.Name.ToLowerInvariant();
    }

    private static string NewId() => Guid.NewGuid().ToString();
}
