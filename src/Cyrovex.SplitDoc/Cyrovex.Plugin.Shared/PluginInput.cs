/*
 * Turns a plugin EXE's command line into a filled options object and runs the plugin's handler.
 * PluginHost.RunAsync picks the mode: --pool hands each streamed task to PoolRunner; otherwise
 * PluginInput.Bind chooses between help, a single base64 task JSON argument, and --flag parsing.
 * Flag parsing reflects over the options type's writable properties marked with
 * CliOptionAttribute, matches them against a case-insensitive token map, and converts each raw
 * string to the property's type. Bad input is raised as PluginInputException, which the host turns
 * into exit code 2, apart from handler failures (exit code 1).
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Cyrovex.Plugin.Shared;

/// <summary>
/// Property-level CLI option binding for standalone plugin EXEs.
/// Each public property of a plugin's options class becomes a <c>--kebab-case</c> flag
/// (override via <see cref="CliOptionAttribute.Name"/>). String[] / List&lt;string&gt;
/// use csv form (<c>--files a.pdf,b.pdf</c>), not repeated flags.
/// </summary>
[AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
public sealed class CliOptionAttribute : Attribute
{
    /// <summary>
    /// A null or empty Name means the flag comes from the property name in kebab case, so a
    /// property SplitType becomes --split-type.
    /// </summary>
    public CliOptionAttribute(string? name = null) => Name = name;
    public string? Name { get; }
    public string? Alias { get; set; }
    /// <summary>
    /// Missing required options are collected and reported together after binding. The base64 JSON
    /// path does not check this.
    /// </summary>
    public bool Required { get; set; }
    public string? Help { get; set; }
}

public sealed class PluginInputResult<T>
{
    public required PluginInputKind Kind { get; init; }
    public T? Options { get; init; }
    public string TaskId { get; init; } = "";
}

/// <summary>
/// Binds CLI args (via property attributes) or a single base64-encoded task JSON into a
/// plugin's options instance.
/// </summary>
public static class PluginInput
{
    private const DynamicallyAccessedMemberTypes Bindable =
        DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.PublicParameterlessConstructor;

    /// <summary>
    /// Modes are tried in order: a help token anywhere, then a first argument with no leading dash
    /// as base64, then flags. An argument such as -x falls to flag parsing, which skips tokens
    /// without --, so it is ignored.
    /// </summary>
    public static PluginInputResult<T> Bind<[DynamicallyAccessedMembers(Bindable)] T>(string[] args)
        where T : new()
    {
        // Help always wins, regardless of position.
        if (args.Any(a => a is "--help" or "-h" or "-?"))
        {
            Console.WriteLine(GenerateHelp<T>());
            return new PluginInputResult<T> { Kind = PluginInputKind.Help };
        }

        // A first argument that doesn't look like a flag is treated as base64 task JSON.
        if (args.Length >= 1 && !args[0].StartsWith("--", StringComparison.Ordinal) && !args[0].StartsWith('-'))
            return BindFromBase64<T>(args[0]);

        return BindFromArgs<T>(args);
    }

    private static PluginInputResult<T> BindFromArgs<[DynamicallyAccessedMembers(Bindable)] T>(string[] args)
        where T : new()
    {
        var bindable = GetBindable(typeof(T));
        var tokens = ParseTokens(args, out string? taskIdFromTokens);

        var instance = new T();
        var missing = new List<string>();

        foreach (var (prop, opt) in bindable)
        {
            string name = OptionName(prop, opt);
            string? raw = null;
            bool present = tokens.TryGetValue(name, out raw);

            if (!present && !string.IsNullOrEmpty(opt.Alias))
                present = tokens.TryGetValue(opt.Alias!, out raw);

            if (!present)
            {
                if (opt.Required) missing.Add($"--{name}");
                continue;
            }

            var propType = Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType;
            // A flag with no value binds true for a bool and is an error for any other type. Forms
            // such as --verbose=false or --verbose false still go through ConvertValue.
            if (raw is null)
            {
                if (propType == typeof(bool)) { prop.SetValue(instance, true); continue; }
                throw new PluginInputException($"Option --{name} requires a value.");
            }

            // A conversion error throws at once, before the missing-required check, so one bad
            // value hides any missing options.
            prop.SetValue(instance, ConvertValue(raw, prop.PropertyType, name));
        }

        if (missing.Count > 0)
            throw new PluginInputException("Missing required option(s): " + string.Join(", ", missing));

        return new PluginInputResult<T>
        {
            Kind = PluginInputKind.CommandLine,
            Options = instance,
            TaskId = taskIdFromTokens ?? NewId(),
        };
    }

    /// <summary>
    /// The JSON is parsed twice. The first pass only reads a root string property named exactly ID,
    /// since TryGetProperty is case-sensitive. The second pass binds T. A non-object root or a
    /// non-string ID keeps the generated GUID.
    /// </summary>
    private static PluginInputResult<T> BindFromBase64<[DynamicallyAccessedMembers(Bindable)] T>(string base64)
        where T : new()
    {
        string json;
        try { json = Encoding.UTF8.GetString(Convert.FromBase64String(base64)); }
        catch (FormatException) { throw new PluginInputException("Argument is neither a --option nor valid base64 JSON."); }

        // Task ID comes from the envelope's ID when present; otherwise a new one is generated.
        string taskId = NewId();
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("ID", out var idEl) && idEl.ValueKind == JsonValueKind.String)
                taskId = idEl.GetString() ?? taskId;
        }
        catch (JsonException) { throw new PluginInputException("Base64 argument did not contain valid JSON."); }

        var instance = DeserializeTask<T>(json);
        return new PluginInputResult<T> { Kind = PluginInputKind.Base64, Options = instance, TaskId = taskId };
    }

    /// <summary>
    /// Reflection-based Deserialize&lt;T&gt; is flagged for trimming and native AOT. These warnings
    /// are suppressed on the ground that T's public properties and constructor are kept by the
    /// DynamicallyAccessedMembers annotation.
    /// </summary>
    [UnconditionalSuppressMessage("Trimming", "IL2026", Justification = "The options type keeps its public properties through DynamicallyAccessedMembers.")]
    [UnconditionalSuppressMessage("AOT", "IL3050", Justification = "The options type keeps its public properties through DynamicallyAccessedMembers.")]
    private static T DeserializeTask<[DynamicallyAccessedMembers(Bindable)] T>(string json)
        where T : new()
    {
        // Keys match property names case-insensitively and enums may be given by name. Every
        // public settable property can be filled, whether or not it has CliOptionAttribute.
        var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        opts.Converters.Add(new JsonStringEnumConverter());
        T? result;
        try { result = JsonSerializer.Deserialize<T>(json, opts); }
        catch (JsonException ex) { throw new PluginInputException("Base64 task JSON does not match the options: " + ex.Message); }
        // JSON null literal is a hard error distinct from "no envelope and no flags".
        if (result is null) throw new PluginInputException("Base64 task JSON deserialized to null.");
        return result;
    }

    /// <summary>
    /// The flag column is padded to 34 characters. For example, a required int property Count
    /// prints as --count followed by &lt;int32&gt; (required).
    /// </summary>
    public static string GenerateHelp<[DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicProperties)] T>()
    {
        var sb = new StringBuilder();
        sb.AppendLine("Options (or pass a single base64-encoded task JSON instead):");
        foreach (var (prop, opt) in GetBindable(typeof(T)))
        {
            string name = OptionName(prop, opt);
            string flags = "  --" + name + (string.IsNullOrEmpty(opt.Alias) ? "" : " | --" + opt.Alias);
            string type = "<" + TypeLabel(prop.PropertyType) + ">" + (opt.Required ? " (required)" : "");
            sb.AppendLine($"{flags,-34} {type}  {opt.Help}");
        }
        sb.AppendLine("  --task-id | --id                 <string>  Task GUID (default: new GUID)");
        return sb.ToString();
    }

    /// <summary>
    /// Accepts both --key=value and --key value. The next argument becomes the value unless it
    /// starts with --, so --offset -5 yields -5, and a bool flag placed just before a bare word
    /// takes that word and then fails bool parsing. Keys are case-insensitive and a repeated key
    /// keeps its last value. --task-id and --id go to taskId, not the map, so they never bind to a
    /// property.
    /// </summary>
    private static Dictionary<string, string?> ParseTokens(string[] args, out string? taskId)
    {
        taskId = null;
        var map = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < args.Length; i++)
        {
            string a = args[i];
            if (!a.StartsWith("--", StringComparison.Ordinal)) continue;

            string key = a[2..];
            string? val = null;
            int eq = key.IndexOf('=');
            // With the = form, --flag= gives an empty string rather than null, which ConvertValue
            // turns into true for a bool.
            if (eq >= 0) { val = key[(eq + 1)..]; key = key[..eq]; }
            else if (i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal))
                val = args[++i];

            if (key.ToLowerInvariant() is "task-id" or "id") taskId = val!;
            else map[key] = val!;
        }
        return map;
    }

    /// <summary>
    /// Nullable types are unwrapped, numbers parse with the invariant culture, and enum names
    /// ignore case. Parse failures of the caught kinds become a message naming the option. A type
    /// matched by no branch falls through to the unsupported-type error.
    /// </summary>
    private static object? ConvertValue(string raw, Type type, string optionName)
    {
        var t = Nullable.GetUnderlyingType(type) ?? type;
        try
        {
            if (t == typeof(string)) return raw;
            if (t == typeof(bool)) return raw.Length == 0 || bool.Parse(raw);
            if (t == typeof(int)) return int.Parse(raw, CultureInfo.InvariantCulture);
            if (t == typeof(long)) return long.Parse(raw, CultureInfo.InvariantCulture);
            if (t == typeof(double)) return double.Parse(raw, CultureInfo.InvariantCulture);
            if (t.IsEnum) return Enum.Parse(t, raw, ignoreCase: true);
            if (t == typeof(string[])) return SplitCsv(raw);
            if (t == typeof(List<string>)) return new List<string>(SplitCsv(raw));
        }
        catch (Exception ex) when (ex is FormatException or OverflowException or ArgumentException)
        {
            throw new PluginInputException($"Invalid value for --{optionName}: '{raw}' is not a valid {TypeLabel(type)}.");
        }
        throw new PluginInputException($"Unsupported option type {t.Name} for --{optionName}.");
    }

    /// <summary>
    /// Only public instance properties with CliOptionAttribute and a setter take part in flags and
    /// help.
    /// </summary>
    private static (PropertyInfo Prop, CliOptionAttribute Opt)[] GetBindable(
        [DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicProperties)] Type type)
        => type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
               .Select(p => (Prop: p, Opt: p.GetCustomAttribute<CliOptionAttribute>()))
               .Where(x => x.Opt is not null && x.Prop.CanWrite)
               .ToArray()!;

    private static string OptionName(PropertyInfo prop, CliOptionAttribute opt)
        => string.IsNullOrEmpty(opt.Name) ? ToKebab(prop.Name) : opt.Name!;

    /// <summary>
    /// Entries are trimmed and blanks dropped, so "a.pdf, ,b.pdf" gives two items and an empty
    /// string gives an empty array.
    /// </summary>
    private static string[] SplitCsv(string raw)
        => raw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// A dash goes before every uppercase letter after the first. SplitType becomes split-type, and
    /// PDFPath becomes p-d-f-path.
    /// </summary>
    private static string ToKebab(string pascal)
    {
        var sb = new StringBuilder(pascal.Length + 4);
        for (int i = 0; i < pascal.Length; i++)
        {
            char c = pascal[i];
            if (char.IsUpper(c) && i > 0) sb.Append('-');
            sb.Append(char.ToLowerInvariant(c));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Both string list types show as csv, an enum lists its names joined by |, and any other type
    /// shows its lowercased CLR name, such as int32 or boolean.
    /// </summary>
    private static string TypeLabel(Type type)
    {
        var t = Nullable.GetUnderlyingType(type) ?? type;
        if (t == typeof(string[]) || t == typeof(List<string>)) return "csv";
        if (t.IsEnum) return string.Join("|", Enum.GetNames(t));
        return t.Name.ToLowerInvariant();
    }

    private static string NewId()
    {
        return Guid.NewGuid().ToString();
    }
}

public sealed class PluginInputException : Exception
{
    public PluginInputException(string message) : base(message) { }
}

/// <summary>
/// Standard main() scaffolding for a plugin EXE: resolves a single base64 task JSON OR
/// property-level <c>--option</c> CLI args into T, then invokes the handler and exits 0 on
/// success, non-zero on failure. Prints usage to stderr with exit code 2 on bad input.
/// </summary>
public static class PluginHost
{
    private const DynamicallyAccessedMemberTypes Bindable =
        DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.PublicParameterlessConstructor;

    /// <param name="handler">taskId + options + ct → task outputs written to TaskOutputDir(taskId).</param>
    public static async Task<int> RunAsync<[DynamicallyAccessedMembers(Bindable)] T>(
        string[] args,
        string name,
        Func<string, T, CancellationToken, Task> handler)
        where T : new()
    {
        // Long-running pool mode: one resident process, tasks streamed over stdin.
        if (args.Length == 1 && args[0] == "--pool")
        {
            // Pool mode needs --pool as the only argument. The handler gets the taskId from the
            // wire line, not the one Bind reads from the JSON. Binding and handler exceptions
            // propagate to PoolRunner, which reports FAIL for that task and keeps reading.
            await PoolRunner.RunAsync(async (taskId, base64, ct) =>
            {
                var r = PluginInput.Bind<T>(new[] { base64 });
                await handler(taskId, r.Options!, ct);
            });
            return 0;
        }

        // With no arguments, usage and the option list go to stderr and the exit code is 2.
        if (args.Length == 0)
        {
            Console.Error.WriteLine($"Usage: {name} [--options] | <base64-task-json> | --pool");
            Console.Error.WriteLine(PluginInput.GenerateHelp<T>());
            return 2;
        }

        try
        {
            var r = PluginInput.Bind<T>(args);
            // Bind has already printed help to stdout, so the host exits 0 without running the
            // handler.
            if (r.Kind == PluginInputKind.Help) return 0;
            await handler(r.TaskId, r.Options!, CancellationToken.None);
            return 0;
        }
        catch (PluginInputException ex)
        {
            await Console.Error.WriteLineAsync($"[{name}] {ex.Message}");
            return 2;
        }
        catch (Exception ex)
        {
            // Any other exception exits 1 and prints the whole exception, including its stack
            // trace.
            await Console.Error.WriteLineAsync($"[{name}] task failed: {ex}");
            return 1;
        }
    }
}
