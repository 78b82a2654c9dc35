/*
 * Turns a plugin's arguments into a populated options object plus a task id. Bind picks the mode:
 * any help flag prints GenerateHelp and stops; a first argument not starting with '-' is read as
 * base64 task JSON; otherwise the "--" arguments are tokenized by ParseTokens and matched to
 * properties carrying CliOptionAttribute. Input problems are raised as PluginInputException, and
 * when no task id is supplied a new GUID string is used.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Cyrovex.Plugin.Shared;

/// <summary>
/// How a plugin's arguments arrived. Use this to skip work the right way per mode
/// (see PluginInputResult&lt;T&gt;.Kind).
/// </summary>
public enum PluginInputKind
{
    /// <summary>Options were parsed from command-line flags (--input-dir x).</summary>
    CommandLine,

    /// <summary>Options were deserialized from a single base64-encoded task JSON blob.</summary>
    Base64,

    /// <summary>--help was requested and printed; plugin should exit cleanly.</summary>
    Help,
}

/// <summary>
/// Result of Bind; for Help, Options stays default and TaskId stays empty.
/// </summary>
public sealed class PluginInputResult<T>
{
    public required PluginInputKind Kind { get; init; }
    public T? Options { get; init; }
    public string TaskId { get; init; } = "";
}

public static class PluginInput
{
    // Members the binder reflects over on the option type.
    private const DynamicallyAccessedMemberTypes Bindable =
        DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.PublicParameterlessConstructor;

    // ------------------------------------------------------------------
    // Entry
    // ------------------------------------------------------------------

    public static PluginInputResult<T> Bind<[DynamicallyAccessedMembers(Bindable)] T>(string[] args)
        where T : new()
    {
        // Help flags are found at any position and win over every other argument.
        if (args.Any(a => a is "--help" or "-h" or "-?"))
        {
            Console.WriteLine(GenerateHelp<T>());
            return new PluginInputResult<T> { Kind = PluginInputKind.Help };
        }

        // A single non---flag argument is the base64 task JSON (orchestrator mode).
        if (args.Length >= 1 && !args[0].StartsWith("--", StringComparison.Ordinal) && !args[0].StartsWith('-'))
            return BindFromBase64<T>(args[0]);

        // Reached for zero arguments and whenever the first argument starts with '-'; in base64
        // mode any arguments after the first are ignored.
        return BindFromArgs<T>(args);
    }

    // ------------------------------------------------------------------
    // Command-line mode
    // ------------------------------------------------------------------

    private static PluginInputResult<T> BindFromArgs<[DynamicallyAccessedMembers(Bindable)] T>(string[] args)
        where T : new()
    {
        var props = GetBindable(typeof(T));
        // Task id flags are pulled out here and never matched to properties.
        var tokens = ParseTokens(args, out var taskId);
        var options = new T();

        var missing = new List<string>();
        // Tokens that match no bindable property are ignored without error.
        foreach (var (prop, attr) in props)
        {
            var optName = OptionName(prop, attr);
            string? raw = null;
            var found = tokens.TryGetValue(optName, out raw);
            // The alias is tried only when the primary name is absent; both lookups ignore case
            // through the token dictionary's comparer.
            if (!found && !string.IsNullOrEmpty(attr.Alias))
                found = tokens.TryGetValue(attr.Alias, out raw);

            if (!found)
            {
                // Missing required options are collected so one message lists all of them, but
                // that message is thrown only after the loop, so a bad value on another option is
                // reported first.
                if (attr.Required) missing.Add("--" + optName);
                continue;
            }

            var targetType = Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType;
            // Null means the flag had no value, as with "--verbose" at the end or before another
            // "--" flag; "--verbose=" gives an empty string instead and goes through ConvertValue.
            if (raw == null)
            {
                // bool flag with no value → true
                if (targetType == typeof(bool)) prop.SetValue(options, true);
                else throw new PluginInputException($"Option --{optName} requires a value.");
                continue;
            }

            prop.SetValue(options, ConvertValue(raw, prop.PropertyType, optName));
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

    // ------------------------------------------------------------------
    // Base64 task-JSON mode
    // ------------------------------------------------------------------

    private static PluginInputResult<T> BindFromBase64<[DynamicallyAccessedMembers(Bindable)] T>(string base64)
    {
        string jsonFull;
        try
        {
            // UTF-8 decoding does not fail on invalid byte sequences; only malformed base64 is
            // rejected here.
            jsonFull = Encoding.UTF8.GetString(Convert.FromBase64String(base64));
        }
        catch (FormatException)
        {
            throw new PluginInputException("Argument is neither a --option nor valid base64 JSON.");
        }

        // Only peek ID for the id; let the DTO bind its own members.
        var id = NewId();
        try
        {
            using var dom = JsonDocument.Parse(jsonFull);
            // Only a string ID property, matched with exact case, replaces the generated GUID; a
            // numeric or missing ID keeps it.
            if (dom.RootElement.TryGetProperty("ID", out var idEl) && idEl.ValueKind == JsonValueKind.String)
                id = idEl.GetString() ?? id;
        }
        catch (JsonException) { throw new PluginInputException("Base64 argument did not contain valid JSON."); }

        // The JSON is parsed a second time for binding, so a document that parsed above but does
        // not fit T fails inside the serializer with its own exception, not PluginInputException.
        var options = DeserializeTask<T>(jsonFull);
        return new PluginInputResult<T> { Kind = PluginInputKind.Base64, Options = options, TaskId = id };
    }

    [UnconditionalSuppressMessage("Trimming", "IL2026",
        Justification = "The options type keeps its public properties through DynamicallyAccessedMembers.")]
    [UnconditionalSuppressMessage("AOT", "IL3050",
        Justification = "The options type keeps its public properties through DynamicallyAccessedMembers.")]
    private static T DeserializeTask<[DynamicallyAccessedMembers(Bindable)] T>(string json)
    {
        // Property names match regardless of case, e.g. {"outputformat":"docx"} fills
        // OutputFormat, and enums may be given by name.
        var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        opts.Converters.Add(new JsonStringEnumConverter());
        var result = JsonSerializer.Deserialize<T>(json, opts);
        // A literal JSON null yields null for a reference-type T and is rejected here.
        if (result == null)
            throw new PluginInputException("Base64 task JSON deserialized to null.");
        return result;
    }

    // ------------------------------------------------------------------
    // Help / parsing / binding
    // ------------------------------------------------------------------

    public static string GenerateHelp<[DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicProperties)] T>()
    {
        var sb = new StringBuilder();
        sb.AppendLine("Options (or pass a single base64-encoded task JSON instead):");
        foreach (var (prop, attr) in GetBindable(typeof(T)))
        {
            var name = OptionName(prop, attr);
            var namePart = "  --" + name + (string.IsNullOrEmpty(attr.Alias) ? "" : " | --" + attr.Alias);
            var type = "<" + TypeLabel(prop.PropertyType) + ">" + (attr.Required ? " (required)" : "");
            // Pads the name column to 34 characters so types and help text line up.
            sb.AppendLine($"{namePart,-34} {type}  {attr.Help}");
        }
        // Task id flags are handled by ParseTokens rather than by a property, so their line is
        // appended by hand.
        sb.AppendLine("  --task-id | --id                 <string>  Task GUID (default: new GUID)");
        return sb.ToString();
    }

    /// <summary>
    /// Builds a case-insensitive map from option name to value. Example: ["--output-format",
    /// "docx", "--Verbose", "--id=t1"] gives {output-format: docx, Verbose: null} and taskId t1.
    /// </summary>
    private static Dictionary<string, string?> ParseTokens(string[] args, out string? taskId)
    {
        taskId = null;
        var tokens = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < args.Length; i++)
        {
            var t = args[i];
            // Arguments not starting with "--" are skipped unless consumed as the previous
            // option's value.
            if (!t.StartsWith("--", StringComparison.Ordinal)) continue;
            var body = t[2..];
            string? val = null;
            var eq = body.IndexOf('=');
            // An '=' splits at its first occurrence; otherwise the next argument becomes the value
            // unless it starts with "--", so "-5" can be a value.
            if (eq >= 0) { val = body[(eq + 1)..]; body = body[..eq]; }
            else if (i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal))
                val = args[++i]; // consumed

            // A bare "--id" leaves taskId null, which later means a new GUID; a repeated option
            // keeps its last value.
            if (body is "task-id" or "id") { taskId = val; continue; }
            tokens[body] = val;
        }

        return tokens;
    }

    private static object ConvertValue(string raw, Type type, string optionName)
    {
        var t = Nullable.GetUnderlyingType(type) ?? type;
        try
        {
            if (t == typeof(string)) return raw;
            // An empty value means true; other text goes to bool.Parse, which accepts true or
            // false in any case.
            if (t == typeof(bool)) return raw.Length == 0 || bool.Parse(raw);
            if (t == typeof(int)) return int.Parse(raw, System.Globalization.CultureInfo.InvariantCulture);
            if (t == typeof(long)) return long.Parse(raw, System.Globalization.CultureInfo.InvariantCulture);
            if (t == typeof(double)) return double.Parse(raw, System.Globalization.CultureInfo.InvariantCulture);
            if (t.IsEnum) return Enum.Parse(t, raw, ignoreCase: true);
            // Lists split on commas, trimming entries and dropping empty ones: "a, b,,c" becomes
            // [a, b, c].
            if (t == typeof(string[])) return SplitCsv(raw);
            if (t == typeof(List<string>)) return new List<string>(SplitCsv(raw));
        }
        catch (Exception ex) when (ex is FormatException or OverflowException or ArgumentException)
        {
            throw new PluginInputException($"Invalid value for --{optionName}: '{raw}' is not a valid {TypeLabel(type)}.");
        }

        // Any other property type fails here, even with a well-formed value.
        throw new PluginInputException($"Unsupported option type {t.Name} for --{optionName}.");
    }

    /// <summary>
    /// Only public instance properties that carry CliOptionAttribute and have a setter take part in
    /// binding and help.
    /// </summary>
    private static (PropertyInfo Prop, CliOptionAttribute Attr)[] GetBindable(
        [DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicProperties)] Type type) =>
        type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Select(p => (p, attr: p.GetCustomAttribute<CliOptionAttribute>()))
            .Where(x => x.attr != null && x.p.CanWrite)
            .ToArray();

    private static string OptionName(PropertyInfo prop, CliOptionAttribute opt)
        => string.IsNullOrEmpty(opt.Name) ? ToKebab(prop.Name) : opt.Name!;

    private static string[] SplitCsv(string raw) =>
        raw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// Inserts '-' before each uppercase letter except the first and lowercases all: "OutputFormat"
    /// becomes "output-format", "InputURL" becomes "input-u-r-l".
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
        var t = Nullable.GetUnderlyingType(type) ?? type;
        if (t == typeof(string[]) || t == typeof(List<string>)) return "csv";
        if (t.IsEnum) return string.Join("|", Enum.GetNames(t));
        // Other types show their lowercased framework name, so both int and int? appear as int32.
        return t.Name.ToLowerInvariant();
    }

    private static string NewId() => Guid.NewGuid().ToString();
}

/// <summary>Thrown on unrecoverable plugin input / parse errors (exit 2).</summary>
public sealed class PluginInputException : Exception
{
    public PluginInputException(string message) : base(message) { }
}
