/*
 * Turns a plugin's command-line arguments into an instance of its options type, whose properties
 * are marked with CliOptionAttribute. Bind picks one of three routes: any help switch prints
 * generated help, a first argument without a leading dash is read as base64 task JSON, and
 * anything else is parsed as --name value or --name=value tokens. The CLI route maps tokens by
 * kebab-case name or alias, converts each raw string to the property type, and collects all
 * missing required options into one PluginInputException. The base64 route deserializes the whole
 * JSON case-insensitively. Both routes return a PluginInputResult with the route taken, the
 * options and a task id.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Cyrovex.Plugin.Shared
{
    /// <summary>Declares a property of a plugin task/options record as a CLI option.</summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public sealed class CliOptionAttribute : Attribute
    {
        /// <summary>Long option name, kebab-case by default (e.g. PageNumber -> "page-number").</summary>
        public string? Name { get; }
        /// <summary>Optional short alias (e.g. "p").</summary>
        public string? Alias { get; set; }
        /// <summary>When true, binding fails if the option is absent.</summary>
        public bool Required { get; set; }
        /// <summary>Help text shown by --help.</summary>
        public string? Help { get; set; }

        /// <summary>
        /// A null or empty name makes OptionName derive the name from the property name through
        /// ToKebab.
        /// </summary>
        public CliOptionAttribute(string? name = null) => Name = name;
    }

    public enum PluginInputKind { CommandLine, Base64, Help }

    /// <summary>
    /// For Help results, Options is left null and TaskId stays empty.
    /// </summary>
    public sealed class PluginInputResult<T>
    {
        public required PluginInputKind Kind { get; init; }
        public T? Options { get; init; }
        public string TaskId { get; init; } = "";
    }

    public sealed class PluginInputException : Exception
    {
        public PluginInputException(string message) : base(message) { }
    }

    /// <summary>
    /// Binds a plugin's per-task options from either the classic Base64 argument (trigger mode) or
    /// individual CLI options (single-worker mode), replacing duplicated Main() arg handling.
    ///
    /// Options are declared once per plugin as `[CliOption] public string InputFile {get;set;}` on a
    /// record (no JsonPropertyName attributes needed):
    ///   tool --input-file x.pdf --output-file y.pdf
    ///   tool --input-file=x.pdf
    ///   tool --id &lt;guid&gt; --input-file x.pdf              (optional shared per-task folder name)
    /// Kebab-case derived from property names; optional Alias; bool flags supported
    /// (presence = true, or --flag=false); enums parsed case-insensitively; lists via CSV
    /// ("--pages 1,2,3" -> new[]{"1","2","3"}).
    /// Task identity: --id is optional — use it when several tasks must share one folder; otherwise
    /// a generated GUID is returned (Base64 mode: the task JSON's "ID" field, else a generated GUID).
    /// Paths are native for the current OS.
    /// </summary>
    public static class PluginInput
    {
        // The record type is a path root; flag it (precise member kinds for trimming/AOT analysis)
        // so it survives trimming — parameterless ctor + mutable properties only.
        const DynamicallyAccessedMemberTypes Bindable =
            DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.PublicParameterlessConstructor;

        public static PluginInputResult<T> Bind<[DynamicallyAccessedMembers(Bindable)] T>(string[] args)
            where T : new()
        {
            // This check runs across all arguments before anything else, so a help switch wins
            // even next to a base64 payload or invalid options.
            if (args.Any(a => a is "--help" or "-h" or "-?"))
            {
                Console.WriteLine(GenerateHelp<T>());
                return new PluginInputResult<T> { Kind = PluginInputKind.Help };
            }

            // A single leading dash is enough to choose the CLI route, so "-x" goes to
            // BindFromArgs and is then skipped there. Any other first argument is decoded as
            // base64.
            if (args.Length >= 1 && !args[0].StartsWith("--", StringComparison.Ordinal) && !args[0].StartsWith('-'))
                return BindFromBase64<T>(args[0]);

            return BindFromArgs<T>(args);
        }

        // ---------- CLI/options path ----------

        static PluginInputResult<T> BindFromArgs<[DynamicallyAccessedMembers(Bindable)] T>(string[] args)
            where T : new()
        {
            // Only properties returned by GetBindable take part. Unmarked properties keep their
            // defaults from new T().
            var props = GetBindable(typeof(T)); // (property, attr) pairs
            var tokens = ParseTokens(args, out var idToken);

            var opts = new T();
            var missing = new List<string>();

            foreach (var (prop, attr) in props)
            {
                var name = OptionName(prop, attr);
                string? raw = null;
                // Token keys are case-insensitive, so --Query and --query both match. The alias is
                // looked up as another double-dash key ("--p"), because ParseTokens drops
                // single-dash tokens.
                bool found = tokens.TryGetValue(name, out raw);
                if (!found && !string.IsNullOrEmpty(attr.Alias))
                    found = tokens.TryGetValue(attr.Alias, out raw);

                if (!found)
                {
                    if (attr.Required) missing.Add("--" + name);
                    continue;
                }

                var effectiveType = Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType;
                // A null raw value means the option had no =value and the next argument began with
                // --. For example, "--use-as-regex --query x" sets the flag true, whereas
                // "--use-as-regex x" takes x as the value and fails bool parsing.
                if (raw is null)
                {
                    // flag presence without value
                    if (effectiveType == typeof(bool))
                        prop.SetValue(opts, true);
                    else
                        throw new PluginInputException($"Option --{name} requires a value.");
                    continue;
                }

                prop.SetValue(opts, ConvertValue(raw, prop.PropertyType, name));
            }

            // This check runs after the loop, so every absent required option is listed at once.
            if (missing.Count > 0)
                throw new PluginInputException("Missing required option(s): " + string.Join(", ", missing));

            // TaskId falls back to a new GUID when --id or --task-id was absent or given without a
            // value.
            return new PluginInputResult<T>
            {
                Kind = PluginInputKind.CommandLine,
                Options = opts,
                TaskId = idToken ?? NewId()
            };
        }

        // ---------- Base64 path (trigger) ----------

        static PluginInputResult<T> BindFromBase64<[DynamicallyAccessedMembers(Bindable)] T>(string base64)
            where T : new()
        {
            string json;
            // Malformed base64 becomes a PluginInputException, so PluginHost reports it with exit
            // code 2.
            try { json = Encoding.UTF8.GetString(Convert.FromBase64String(base64)); }
            catch (FormatException)
            {
                throw new PluginInputException("Argument is neither a --option nor valid base64 JSON.");
            }

            var taskId = NewId();
            // The JSON is parsed once only to read a top-level "ID" string, matched
            // case-sensitively. A missing or non-string ID keeps the generated GUID, and invalid
            // JSON is rejected before deserialization.
            try
            {
                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.TryGetProperty("ID", out var idEl) && idEl.ValueKind == JsonValueKind.String)
                    taskId = idEl.GetString() ?? taskId;
            }
            catch (JsonException)
            {
                throw new PluginInputException("Base64 argument did not contain valid JSON.");
            }

            // A second pass over the same text builds the options, separately from the ID lookup
            // above.
            var options = DeserializeTask<T>(json);
            return new PluginInputResult<T> { Kind = PluginInputKind.Base64, Options = options, TaskId = taskId };
        }

        [UnconditionalSuppressMessage("Trimming", "IL2026", Justification = "The options type keeps its public properties through DynamicallyAccessedMembers.")]
        [UnconditionalSuppressMessage("AOT", "IL3050", Justification = "The options type keeps its public properties through DynamicallyAccessedMembers.")]
        static T DeserializeTask<[DynamicallyAccessedMembers(Bindable)] T>(string json)
        {
            // Property names match regardless of case, and enum values may be given as names. For
            // example, {"query":"x","useAsRegex":true} binds Query and UseAsRegex.
            var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            opts.Converters.Add(new JsonStringEnumConverter());
            var task = JsonSerializer.Deserialize<T>(json, opts);
            // A literal JSON null deserializes to null and is rejected here.
            if (task is null) throw new PluginInputException("Base64 task JSON deserialized to null.");
            return task;
        }

        // ---------- --help generation ----------

        public static string GenerateHelp<[DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicProperties)] T>()
        {
            var sb = new StringBuilder();
            sb.AppendLine("Options (or pass a single base64-encoded task JSON instead):");

            foreach (var (prop, attr) in GetBindable(typeof(T)))
            {
                var name = OptionName(prop, attr);
                // The alias is shown with two dashes because that is the form ParseTokens accepts.
                var option = "  --" + name + (string.IsNullOrEmpty(attr.Alias) ? "" : " | --" + attr.Alias);
                var type = $"<{TypeLabel(prop.PropertyType)}>{(attr.Required ? " (required)" : "")}";
                // Left-aligns the option column to 34 characters so types and help text line up.
                sb.AppendLine($"{option,-34} {type}  {attr.Help}");
            }

            // Written out by hand because ParseTokens reads the task id directly; no property
            // holds it.
            sb.AppendLine("  --task-id | --id                 <string>  Task GUID (default: new GUID)");
            return sb.ToString();
        }

        // ---------- binding primitives ----------

        static Dictionary<string, string?> ParseTokens(string[] args, out string? taskId)
        {
            taskId = null;
            var map = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);

            for (int i = 0; i < args.Length; i++)
            {
                var tok = args[i];
                // Positional words and single-dash tokens that were not taken as a value are
                // skipped without an error.
                if (!tok.StartsWith("--", StringComparison.Ordinal)) continue;

                var body = tok[2..];
                string? value = null;
                // With '=', everything after the first '=' is the value, so "--filter=a=b" gives
                // the value "a=b". Without '=', the next argument is the value unless it starts
                // with --, so "--count -5" reads "-5".
                int eq = body.IndexOf('=');
                if (eq >= 0)
                {
                    value = body[(eq + 1)..];
                    body = body[..eq];
                }
                else if (i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal))
                    value = args[++i];

                // Both spellings are matched case-sensitively, unlike the option map. A repeated
                // option overwrites the earlier value in the map.
                if (body == "task-id" || body == "id") { taskId = value; continue; }
                map[body] = value;
            }

            return map;
        }

        static object? ConvertValue(string raw, Type type, string optionName)
        {
            var t = Nullable.GetUnderlyingType(type) ?? type;
            try
            {
                if (t == typeof(string)) return raw;
                // An empty value, as from "--flag=", counts as true. Otherwise bool.Parse accepts
                // true or false in any letter case.
                if (t == typeof(bool)) return raw.Length == 0 || bool.Parse(raw);
                // Numbers use the invariant culture, so "1.5" parses as a double whatever the
                // machine locale.
                if (t == typeof(int)) return int.Parse(raw, CultureInfo.InvariantCulture);
                if (t == typeof(long)) return long.Parse(raw, CultureInfo.InvariantCulture);
                if (t == typeof(double)) return double.Parse(raw, CultureInfo.InvariantCulture);
                if (t.IsEnum) return Enum.Parse(t, raw, ignoreCase: true);
                // Lists split on commas, with empty entries dropped and spaces trimmed, so "1,
                // 2,,3" gives ["1","2","3"].
                if (t == typeof(string[])) return SplitCsv(raw);
                if (t == typeof(List<string>)) return new List<string>(SplitCsv(raw));
            }
            catch (Exception ex) when (ex is FormatException or OverflowException or ArgumentException)
            {
                // Parse failures are rethrown with the option name and TypeLabel. For example,
                // "--count abc" for an int reports that 'abc' is not a valid int32.
                throw new PluginInputException($"Invalid value for --{optionName}: '{raw}' is not a valid {TypeLabel(type)}.");
            }

            // Reached only for a type that none of the branches handle, such as decimal or an int
            // array.
            throw new PluginInputException($"Unsupported option type {t.Name} for --{optionName}.");
        }

        /// <summary>
        /// Returns public instance properties that carry CliOptionAttribute and have a setter. The
        /// Where that follows removes the entries left null behind the null-forgiving operator.
        /// </summary>
        static (PropertyInfo Prop, CliOptionAttribute Attr)[] GetBindable(
            [DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicProperties)] Type type) =>
            type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Select(p => (Prop: p, Attr: p.GetCustomAttribute<CliOptionAttribute>()!))
                .Where(x => x.Attr is not null && x.Prop.CanWrite)
                .ToArray();

        static string OptionName(PropertyInfo prop, CliOptionAttribute opt) =>
            string.IsNullOrEmpty(opt.Name) ? ToKebab(prop.Name) : opt.Name!;

        static string[] SplitCsv(string raw) =>
            raw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        /// <summary>
        /// Puts a hyphen before every uppercase letter after the first, then lowercases each
        /// letter. "PageNumber" gives "page-number", and consecutive capitals split per letter, so
        /// "PDFFile" gives "p-d-f-file".
        /// </summary>
        static string ToKebab(string pascal)
        {
            var sb = new StringBuilder(pascal.Length + 4);
            for (int i = 0; i < pascal.Length; i++)
            {
                var ch = pascal[i];
                if (char.IsUpper(ch) && i > 0) sb.Append('-');
                sb.Append(char.ToLowerInvariant(ch));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Types that are neither lists nor enums show their lowercased CLR name, so int prints as
        /// int32 and bool as boolean. Enums list their names joined by |.
        /// </summary>
        static string TypeLabel(Type type)
        {
            var t = Nullable.GetUnderlyingType(type) ?? type;
            if (t == typeof(string[]) || t == typeof(List<string>)) return "csv";
            if (t.IsEnum) return string.Join("|", Enum.GetNames(t));
            return t.Name.ToLowerInvariant();
        }

        static string NewId() => Guid.NewGuid().ToString();
    }
}
