/*
 * Binds a plugin's argument array to an options object plus a task id, reporting every input
 * problem as PluginInputException. The route is fixed by the first argument alone. The flag path
 * turns the arguments into a case-insensitive name-to-value map and converts one token per
 * [CliOption] property. The base64 path parses the decoded JSON twice: once to read the task id
 * and once to deserialize the whole object.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Cyrovex.Plugin.Shared;

// PluginInput — command-line options OR a base64 task, bound to the job's options POCO.
//
//   PluginInputKind  = which channel the argument came from.
//   PluginInputResult<T> = { Kind, Options, TaskId }.
//   --task-id | --id     sets the task id on the command-line path.
//   -h | --help | -?      prints GenerateHelp<T>() and returns Kind=Help; caller exits 0.
//   Non-option first argument -> base64 task JSON.
//   --option flags bind via [CliOption] attributes on the target's public
//   settable instance properties.


/// <summary>How the runner obtained the task on this invocation.</summary>
public enum PluginInputKind
{
    /// <summary>--option flags bound through [CliOption] attributes.</summary>
    CommandLine,

    /// <summary>Base64-encoded JSON of the target type.</summary>
    Base64,

    /// <summary>--help requested; caller should print help and exit 0.</summary>
    Help,
}

/// <summary>Bound options plus the detected task id.</summary>
public sealed class PluginInputResult<T>
{
    /// <summary>
    /// Every result must state its Kind. Help results leave Options null and TaskId empty.
    /// </summary>
    public required PluginInputKind Kind { get; init; }
    public T? Options { get; init; }
    public string TaskId { get; init; } = "";
}

/// <summary>Provides a composite command-line/base64 argument binder for plugin tasks.</summary>
public static class PluginInput
{
    private const DynamicallyAccessedMemberTypes Bindable =
        DynamicallyAccessedMemberTypes.PublicParameterlessConstructor
        | DynamicallyAccessedMemberTypes.PublicProperties;

    /// <summary>Binds command-line options or a base64 task argument to the supplied options type.</summary>
    /// <returns>The binding result, including the detected task id.</returns>
    /// <exception cref="PluginInputException">Thrown when arguments are missing, conversion fails, or JSON is invalid.</exception>
    public static PluginInputResult<T> Bind<[DynamicallyAccessedMembers(Bindable)] T>(string[] args)
        where T : new()
    {
        // --help is special-cased here and takes precedence over every other argument.
        if (args.Any(a => a == "--help" || a == "-h" || a == "-?"))
        {
            // Help goes to stdout with nothing bound, so a Help result is returned even when other
            // arguments are invalid.
            Console.WriteLine(GenerateHelp<T>());
            return new PluginInputResult<T>{ Kind = PluginInputKind.Help };
        }

        // Only args[0] decides the route, and on the base64 path the remaining arguments are
        // ignored. A first argument such as "-x" goes to the flag path, where single-dash tokens
        // are skipped.
        if (args.Length >= 1 && !args[0].StartsWith("--", StringComparison.Ordinal) && !args[0].StartsWith('-'))
            return BindFromBase64<T>(args[0]);

        return BindFromArgs<T>(args);
    }

    private static PluginInputResult<T> BindFromArgs<[DynamicallyAccessedMembers(Bindable)] T>(string[] args)
        where T : new()
    {
        var bindable = GetBindable(typeof(T));
        var tokens = ParseTokens(args, out var taskId);

        var options = new T();
        var missing = new List<string>();

        foreach (var (prop, opt) in bindable)
        {
            var name = OptionName(prop, opt);
            // Token keys compare case-insensitively, so "--Output-Dir" matches the name
            // "output-dir".
            bool found = tokens.TryGetValue(name, out string? raw);
            if (!found && !string.IsNullOrEmpty(opt.Alias))
            {
                // The alias is consulted only when the primary name is absent, so when both are
                // given the primary value wins.
                found = tokens.TryGetValue(opt.Alias, out raw);
            }

            if (!found)
            {
                // Missing required options are collected rather than thrown at once, so one
                // message lists them all, e.g. "Missing required option(s): --input, --mode".
                if (opt.Required)
                    missing.Add("--" + name);
                continue;
            }

            var unwrapped = Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType;

            // A bare flag ("--force") with no value: legal only for bool properties.
            if (raw == null)
            {
                // raw is null when the flag came last or was followed by another "--" argument, so
                // "--force --out x" sets Force to true. "--force false" instead consumes "false"
                // as the value, which ConvertValue then parses.
                if (unwrapped == typeof(bool))
                    prop.SetValue(options, true);
                else
                    throw new PluginInputException($"Option --{name} requires a value.");
                continue;
            }

            prop.SetValue(options, ConvertValue(raw, prop.PropertyType, name));
        }

        if (missing.Count > 0)
            throw new PluginInputException("Missing required option(s): " + string.Join(", ", missing));

        return new PluginInputResult<T>
        {
            Kind = PluginInputKind.CommandLine,
            Options = options,
            TaskId = taskId ?? NewId(),
        };
    }

    private static PluginInputResult<T> BindFromBase64<[DynamicallyAccessedMembers(Bindable)] T>(string base64)
    {
        string json;
        try
        {
            // Invalid base64 raises FormatException and becomes a user-facing error. Bytes that
            // are not valid UTF-8 decode with replacement characters and are left to the JSON
            // checks below.
            json = Encoding.UTF8.GetString(Convert.FromBase64String(base64));
        }
        catch (FormatException)
        {
            throw new PluginInputException("Argument is neither a --option nor valid base64 JSON.");
        }

        // The task id stays this new GUID unless the root is an object with a string property
        // named exactly "ID". The lookup is case-sensitive, so "id" or a numeric ID is ignored.
        var taskId = NewId();
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("ID", out var id)
                && id.ValueKind == JsonValueKind.String)
            {
                taskId = id.GetString() ?? taskId;
            }
        }
        catch (JsonException)
        {
            // Parsing here first gives malformed JSON its own message before DeserializeTask
            // parses the same text again.
            throw new PluginInputException("Base64 argument did not contain valid JSON.");
        }

        // The whole object, ID included, is deserialized, and properties the options type lacks
        // are skipped by System.Text.Json's default handling.
        var options = DeserializeTask<T>(json);
        return new PluginInputResult<T>
        {
            Kind = PluginInputKind.Base64,
            Options = options,
            TaskId = taskId,
        };
    }

    // JsonStringEnumConverter accepts payloads that spell enums as strings;
    // plain JsonSerializer.Deserialize rejects that.
    [UnconditionalSuppressMessage(
        "Trimming",
        "IL2026",
        Justification = "The options type keeps its public properties through DynamicallyAccessedMembers.")]
    [UnconditionalSuppressMessage(
        "AOT",
        "IL3050",
        Justification = "The options type keeps its public properties through DynamicallyAccessedMembers.")]
    private static T DeserializeTask<[DynamicallyAccessedMembers(Bindable)] T>(string json)
    {
        // Names match case-insensitively, so "outputDir" and "OUTPUTDIR" both bind OutputDir. A
        // new serializer options object is built on every call.
        var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        opts.Converters.Add(new JsonStringEnumConverter());
        try
        {
            return JsonSerializer.Deserialize<T>(json, opts)
                ?? throw new PluginInputException("Base64 task JSON deserialized to null.");
        }
        catch (JsonException ex)
        {
            throw new PluginInputException("Base64 task JSON does not match the options: " + ex.Message);
        }
    }

    // ----------------------------------------------------------------- help

    /// <summary>Produces indented help text from the bindable properties of T.</summary>
    public static string GenerateHelp<[DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicProperties)] T>()
    {
        var sb = new StringBuilder();
        sb.AppendLine("Options (or pass a single base64-encoded task JSON instead):");
        foreach (var (prop, opt) in GetBindable(typeof(T)))
        {
            var name = OptionName(prop, opt);
            // Example: a required string property OutputDir with alias "o" gives "  --output-dir |
            // --o" padded to 34 columns, then "<string> (required)" and its help text.
            var flag = "  --" + name + (string.IsNullOrEmpty(opt.Alias) ? "" : " | --" + opt.Alias);
            var type = "<" + TypeLabel(prop.PropertyType) + ">" + (opt.Required ? " (required)" : "");
            sb.AppendLine($"{flag,-34} {type}  {opt.Help}");
        }
        sb.AppendLine("  --task-id | --id                 <string>  Task GUID (default: new GUID)");
        return sb.ToString();
    }

    // ----------------------------------------------------------- token parse

    private static Dictionary<string, string?> ParseTokens(string[] args, out string? taskId)
    {
        // A later occurrence overwrites an earlier one, both for the task id and for every token
        // key.
        taskId = null;
        var tokens = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < args.Length; i++)
        {
            var arg = args[i];
            // Anything not starting with "--" is dropped, including single-dash flags and stray
            // words.
            if (!arg.StartsWith("--", StringComparison.Ordinal))
                continue; // no positional binder here

            var body = arg[2..];
            string? value = null;
            // The "=" form splits at the first '='. "--tags=a,b" gives key "tags" and value "a,b",
            // and "--force=" gives an empty string, not null.
            int eq = body.IndexOf('=');
            if (eq >= 0)
            {
                value = body[(eq + 1)..];
                body = body[..eq];
            }
            else if (i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal))
            {
                value = args[++i];
            }

            // Matched case-sensitively, so "--ID" is stored as an ordinary token instead of
            // setting the task id.
            if (body is "task-id" or "id")
                taskId = value;
            else
                tokens[body] = value;
        }
        return tokens;
    }

    // -------------------------------------------------------------- convert

    private static object? ConvertValue(string raw, Type type, string optionName)
    {
        var unwrapped = Nullable.GetUnderlyingType(type) ?? type;
        try
        {
            if (unwrapped == typeof(string))
                return raw;
            // An empty value, as from "--flag=", means true. Otherwise bool.Parse accepts only
            // true or false, case-insensitively, so "yes" is rejected.
            if (unwrapped == typeof(bool))
                return raw.Length == 0 || bool.Parse(raw);
            // Invariant culture makes the number format independent of the machine locale.
            // "3000000000" overflows int and is reported as an invalid value.
            if (unwrapped == typeof(int))
                return int.Parse(raw, CultureInfo.InvariantCulture);
            if (unwrapped == typeof(long))
                return long.Parse(raw, CultureInfo.InvariantCulture);
            if (unwrapped == typeof(double))
                return double.Parse(raw, CultureInfo.InvariantCulture);
            // Enum names match case-insensitively, and Enum.Parse also accepts numeric strings
            // such as "2".
            if (unwrapped.IsEnum)
                return Enum.Parse(unwrapped, raw, ignoreCase: true);
            if (unwrapped == typeof(string[]))
                return SplitCsv(raw);
            if (unwrapped == typeof(List<string>))
                return new List<string>(SplitCsv(raw));
        }
        catch (Exception ex) when (ex is FormatException or OverflowException or ArgumentException)
        {
            throw new PluginInputException(
                $"Invalid value for --{optionName}: '{raw}' is not a valid {TypeLabel(type)}.");
        }
        // Reached for types not listed above, such as decimal or DateTime. It is thrown outside
        // the try, so it is not relabelled as an invalid value.
        throw new PluginInputException($"Unsupported option type {unwrapped.Name} for --{optionName}.");
    }

    private static (PropertyInfo Prop, CliOptionAttribute Opt)[] GetBindable(
        [DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicProperties)] Type type)
    {
        // Only public instance properties that carry [CliOption] and have a setter take part, both
        // in binding and in help text.
        return type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Select(p => (Prop: p, Opt: p.GetCustomAttribute<CliOptionAttribute>()))
            .Where(x => x.Opt != null && x.Prop.CanWrite)
            .ToArray()!;
    }

    /// <summary>
    /// An explicit attribute name is used verbatim; otherwise the property name is converted, e.g.
    /// OutputDir becomes output-dir.
    /// </summary>
    private static string OptionName(PropertyInfo prop, CliOptionAttribute opt) =>
        string.IsNullOrEmpty(opt.Name) ? ToKebab(prop.Name) : opt.Name;

    /// <summary>
    /// Entries are trimmed and empty ones dropped: " a, ,b " yields ["a", "b"], and an empty value
    /// yields an empty array.
    /// </summary>
    private static string[] SplitCsv(string raw) =>
        raw.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);

    private static string ToKebab(string pascal)
    {
        var sb = new StringBuilder(pascal.Length + 4);
        for (int i = 0; i < pascal.Length; i++)
        {
            char c = pascal[i];
            // Every uppercase letter after the first gets a hyphen, so acronyms split letter by
            // letter: PDFPath becomes p-d-f-path, and Page2Size becomes page2-size.
            if (char.IsUpper(c) && i > 0) sb.Append('-');
            sb.Append(char.ToLowerInvariant(c));
        }
        return sb.ToString();
    }

    /// <summary>
    /// List types show as csv and enums as their names joined by '|', e.g. Fast|Slow. Other types
    /// use the lowercased type name, such as int32 or boolean.
    /// </summary>
    private static string TypeLabel(Type type)
    {
        var unwrapped = Nullable.GetUnderlyingType(type) ?? type;
        if (unwrapped == typeof(string[]) || unwrapped == typeof(List<string>)) return "csv";
        if (unwrapped.IsEnum) return string.Join("|", Enum.GetNames(unwrapped));
        return unwrapped.Name.ToLowerInvariant();
    }

    private static string NewId() => Guid.NewGuid().ToString();
}

/// <summary>User-facing argument error: message is printed as-is, not a stack trace.</summary>
public sealed class PluginInputException : Exception
{
    public PluginInputException(string message) : base(message) { }
}
