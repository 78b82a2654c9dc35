/*
 * Turns raw plugin args into a typed options object plus a task id. Bind checks for help flags
 * first, then sends a first argument that does not start with '-' down the Base64 JSON path and
 * everything else down the --option path. The option path reflects over attributed properties
 * (GetBindable, OptionName), tokenises args into a case-insensitive dictionary (ParseTokens) and
 * converts each string by property type (ConvertValue). The Base64 path decodes, reads a string
 * "ID" as task id and deserializes the JSON. GenerateHelp reuses GetBindable and OptionName, so
 * help text always matches what binding accepts; bad input surfaces as PluginInputException.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Cyrovex.Plugin.Shared;

/// <summary>
/// Binds plugin job options from either the frozen ABI (one Base64-encoded task JSON argument)
/// or a <c>--option value</c> command line. Driven by <see cref="CliOptionAttribute"/> on the
/// job options class, so there is no per-property parser code and help is generated.
///
/// Resolution order per call: handle <c>--help</c> first, treat the single remaining arg as Base64
/// when it doesn't look like an option, otherwise parse it as <c>--option</c> style. Plugin Main stays:
/// <c>await PluginHost.RunAsync(args, "name", Handler.ExecuteAsync);</c>
/// </summary>
public static class PluginInput
{
    /// <summary>
    /// Keeps the parameterless constructor and public properties through trimming, since binding
    /// calls new T() and reflects over those properties.
    /// </summary>
    private const DynamicallyAccessedMemberTypes Bindable =
        DynamicallyAccessedMemberTypes.PublicParameterlessConstructor |
        DynamicallyAccessedMemberTypes.PublicProperties;

    /// <summary>Binds <paramref name="args"/> into an instance of <typeparamref name="T"/>.</summary>
    public static PluginInputResult<T> Bind<[DynamicallyAccessedMembers(Bindable)] T>(string[] args)
        where T : new()
    {
        // Any token anywhere counts, so "--remove-range 1 --help" prints help and binds nothing,
        // even if other args are invalid.
        if (args.Any(a => a == "--help" || a == "-h" || a == "-?"))
        {
            Console.WriteLine(GenerateHelp<T>());
            return new PluginInputResult<T> { Kind = PluginInputKind.Help };
        }

        // Only the first argument is checked; in Base64 mode any further args are ignored. An
        // empty args array falls through to option parsing.
        if (args.Length >= 1 && !args[0].StartsWith("--", StringComparison.Ordinal) && !args[0].StartsWith('-'))
        {
            return BindFromBase64<T>(args[0]);
        }

        return BindFromArgs<T>(args);
    }

    /// <summary>
    /// Binds a args array into an instance of <typeparamref name="T"/> using <c>--option value</c> style arguments,
    /// driven by <see cref="CliOptionAttribute"/> on the properties of <typeparamref name="T"/>.
    /// </summary>
    private static PluginInputResult<T> BindFromArgs<[DynamicallyAccessedMembers(Bindable)] T>(string[] args)
        where T : new()
    {
        (PropertyInfo Prop, CliOptionAttribute Opt)[] bindable = GetBindable(typeof(T));

        Dictionary<string, string?> values = ParseTokens(args, out string? taskId);

        T options = new T();
        var missing = new List<string>();

        // An absent optional option is skipped, leaving the value the constructor gave the
        // property.
        foreach ((PropertyInfo prop, CliOptionAttribute opt) in bindable)
        {
            string name = OptionName(prop, opt);

            string? raw = null;
            // The dictionary compares keys case-insensitively, so "--Remove-Range" matches
            // "remove-range"; the alias is only tried when the primary name is absent.
            bool found = values.TryGetValue(name, out raw);
            if (!found && !string.IsNullOrEmpty(opt.Alias))
            {
                found = values.TryGetValue(opt.Alias, out raw);
            }

            if (!found)
            {
                if (opt.Required)
                {
                    // Missing options are collected rather than thrown one by one, so a single
                    // error lists all of them by their primary name.
                    missing.Add("--" + name);
                }

                continue;
            }

            Type t = Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType;
            // A null value means the option was followed by another "--" token or the end of args:
            // a bool becomes true (e.g. "--verbose --x 1"), any other type is an error.
            if (raw is null)
            {
                if (t == typeof(bool))
                {
                    prop.SetValue(options, true);
                    continue;
                }

                throw new PluginInputException("Option --" + name + " requires a value.");
            }

            prop.SetValue(options, ConvertValue(raw, prop.PropertyType, name));
        }

        if (missing.Count > 0)
        {
            throw new PluginInputException("Missing required option(s): " + string.Join(", ", missing));
        }

        // Without --task-id or --id (or with one that had no value) a fresh GUID is used.
        return new PluginInputResult<T>
        {
            Kind = PluginInputKind.CommandLine,
            Options = options,
            TaskId = taskId ?? NewId(),
        };
    }

    /// <summary>
    /// Reads base64-encoded task JSON (frozen ABI mode).
    /// </summary>
    /// <typeparam name="T">The job options type.</typeparam>
    /// <param name="base64">The base64-encoded task JSON.</param>
    /// <returns>A <see cref="PluginInputResult{T}"/> containing the parsed options and task id.</returns>
    private static PluginInputResult<T> BindFromBase64<[DynamicallyAccessedMembers(Bindable)] T>(string base64)
    {
        string json;
        try
        {
            // Invalid Base64 throws FormatException here, turned into a PluginInputException.
            byte[] bytes = Convert.FromBase64String(base64);
            json = Encoding.UTF8.GetString(bytes);
        }
        catch (FormatException)
        {
            throw new PluginInputException("Argument is neither a --option nor valid base64 JSON.");
        }

        // The GUID stays the task id unless the root JSON object has an "ID" property holding a
        // string.
        string taskId = NewId();
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            if (doc.RootElement.TryGetProperty("ID", out JsonElement idEl) && idEl.ValueKind == JsonValueKind.String)
            {
                taskId = idEl.GetString() ?? taskId;
            }
        }
        catch (JsonException)
        {
            // The JSON is parsed here only to validate it and read "ID"; DeserializeTask parses it
            // again into T.
            throw new PluginInputException("Base64 argument did not contain valid JSON.");
        }

        T options = DeserializeTask<T>(json);
        return new PluginInputResult<T>
        {
            Kind = PluginInputKind.Base64,
            Options = options,
            TaskId = taskId,
        };
    }

    /// <summary>
    /// These attributes silence trimming and AOT warnings raised by the reflection-based
    /// JsonSerializer.Deserialize call below.
    /// </summary>
    [UnconditionalSuppressMessage("Trimming", "IL2026",
        Justification = "The options type keeps its public properties through DynamicallyAccessedMembers.")]
    [UnconditionalSuppressMessage("AOT", "IL3050",
        Justification = "The options type keeps its public properties through DynamicallyAccessedMembers.")]
    /// <summary>
    /// Deserializes the task JSON into the job options type.
    /// </summary>
    /// <typeparam name="T">The job options type.</typeparam>
    /// <param name="json">The task JSON.</param>
    /// <returns>The deserialized options.</returns>
    private static T DeserializeTask<[DynamicallyAccessedMembers(Bindable)] T>(string json)
    {
        // Case-insensitive matching lets "removeRange" and "RemoveRange" both bind to the same
        // property.
        JsonSerializerOptions options = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
        };
        // Enum properties accept their names as JSON strings, not only numbers.
        options.Converters.Add(new JsonStringEnumConverter());
        T? result = JsonSerializer.Deserialize<T>(json, options);
        // A JSON literal null deserializes to null and is rejected here.
        return result ?? throw new PluginInputException("Base64 task JSON deserialized to null.");
    }

    /// <summary>
    /// Generates help text for the given job options type.
    /// </summary>
    /// <typeparam name="T">The job options type.</typeparam>
    /// <returns>The help text.</returns>
    public static string GenerateHelp<[DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicProperties)] T>()
    {
        var sb = new StringBuilder();
        sb.AppendLine("Options (or pass a single base64-encoded task JSON instead):");
        foreach ((PropertyInfo prop, CliOptionAttribute opt) in GetBindable(typeof(T)))
        {
            string name = OptionName(prop, opt);
            string flags = "  --" + name + (string.IsNullOrEmpty(opt.Alias) ? "" : " | --" + opt.Alias);
            string hint = "<" + TypeLabel(prop.PropertyType) + ">" + (opt.Required ? " (required)" : "");
            // Flags are left-aligned and padded to 34 characters so the type hints line up in a
            // column.
            sb.AppendLine($"{flags,-34} {hint}  {opt.Help}");
        }
        // Task id is handled by ParseTokens rather than by an attribute, so its help line is
        // written by hand.
        sb.AppendLine("  --task-id | --id                 <string>  Task GUID (default: new GUID)");
        return sb.ToString();
    }

    private static string TypeLabel(Type type)
    {
        // Examples: string[] gives "csv", an enum gives its names joined by "|", int gives "int32"
        // and bool gives "boolean" from the lowercased CLR type name.
        Type t = Nullable.GetUnderlyingType(type) ?? type;
        if (t == typeof(string[]) || t == typeof(List<string>))
        {
            return "csv";
        }

        if (t.IsEnum)
        {
            return string.Join("|", Enum.GetNames(t));
        }

        return t.Name.ToLowerInvariant();
    }

    private static Dictionary<string, string?> ParseTokens(string[] args, out string? taskId)
    {
        taskId = null;
        var values = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < args.Length; i++)
        {
            string token = args[i];
            // Tokens not starting with "--" are skipped unless consumed as a value, so "-x" is not
            // an option while "-5" after an option is its value.
            if (!token.StartsWith("--", StringComparison.Ordinal))
            {
                continue;
            }

            string key = token.Substring(2);
            string? value = null;
            // "--remove-range=5-7" splits at the first '='; "--remove-range 1,3" takes the next
            // token instead. Either way the key is "remove-range".
            int eq = key.IndexOf('=');
            if (eq >= 0)
            {
                value = key.Substring(eq + 1);
                key = key.Substring(0, eq);
            }
            else if (i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal))
            {
                value = args[++i];
            }

            // This comparison is case-sensitive, unlike the dictionary, so "--Task-Id" is stored
            // as an ordinary option.
            if (key == "task-id" || key == "id")
            {
                taskId = value;
                continue;
            }

            // A repeated option overwrites the earlier value.
            values[key] = value;
        }

        return values;
    }

    private static object ConvertValue(string raw, Type type, string optionName)
    {
        Type t = Nullable.GetUnderlyingType(type) ?? type;
        try
        {
            if (t == typeof(string))
            {
                return raw;
            }

            if (t == typeof(bool))
            {
                // An empty value such as "--flag=" counts as true; otherwise bool.Parse takes
                // "true" or "false" in any case.
                return raw.Length == 0 || bool.Parse(raw);
            }

            if (t == typeof(int))
            {
                // Invariant culture keeps number parsing independent of the machine's locale, e.g.
                // "1.5" for a double.
                return int.Parse(raw, CultureInfo.InvariantCulture);
            }

            if (t == typeof(long))
            {
                return long.Parse(raw, CultureInfo.InvariantCulture);
            }

            if (t == typeof(double))
            {
                return double.Parse(raw, CultureInfo.InvariantCulture);
            }

            if (t.IsEnum)
            {
                // Unknown names throw ArgumentException, which the catch below reports as an
                // invalid value.
                return Enum.Parse(t, raw, ignoreCase: true);
            }

            if (t == typeof(string[]))
            {
                return SplitCsv(raw);
            }

            if (t == typeof(List<string>))
            {
                return new List<string>(SplitCsv(raw));
            }
        }
        catch (Exception ex) when (ex is FormatException or OverflowException or ArgumentException)
        {
            throw new PluginInputException(
                $"Invalid value for --{optionName}: '{raw}' is not a valid {TypeLabel(type)}.");
        }

        // Reached for property types not listed above, such as decimal or DateTime.
        throw new PluginInputException($"Unsupported option type {t.Name} for --{optionName}.");
    }

    private static (PropertyInfo Prop, CliOptionAttribute Opt)[] GetBindable(
        [DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicProperties)] Type type)
    {
        // Only public instance properties that are writable and carry CliOptionAttribute are
        // bound, in the order reflection returns them.
        return type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Select(p => (Prop: p, Opt: p.GetCustomAttribute<CliOptionAttribute>()))
            .Where(x => x.Opt is not null && x.Prop.CanWrite)
            .Select(x => (x.Prop, x.Opt!))
            .ToArray();
    }

    private static string OptionName(PropertyInfo prop, CliOptionAttribute opt)
    {
        // An explicit attribute name wins, e.g. "remove-range", otherwise the property name is
        // kebab-cased.
        return string.IsNullOrEmpty(opt.Name) ? ToKebab(prop.Name) : opt.Name!;
    }

    private static string[] SplitCsv(string raw)
    {
        // Empty and whitespace-only entries are dropped, so " a, ,b " yields ["a", "b"].
        return raw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    private static string ToKebab(string pascal)
    {
        // Each uppercase letter after the first gets a dash before it: "RemoveRange" becomes
        // "remove-range", and "PDFPath" becomes "p-d-f-path".
        var sb = new StringBuilder(pascal.Length + 4);
        for (int i = 0; i < pascal.Length; i++)
        {
            char c = pascal[i];
            if (char.IsUpper(c) && i > 0)
            {
                sb.Append('-');
            }

            sb.Append(char.ToLowerInvariant(c));
        }

        return sb.ToString();
    }

    private static string NewId()
    {
        return System.Guid.NewGuid().ToString();
    }
}

/// <summary>
/// Thrown when plugin args cannot be bound (missing required option, bad value, etc.).
/// </summary>
public sealed class PluginInputException : System.Exception
{
    /// <summary>
    /// Initializes a new instance of the <see cref="PluginInputException"/> class.
    /// </summary>
    /// <param name="message">The exception message.</param>
    public PluginInputException(string message) : base(message)
    {
    }
}
