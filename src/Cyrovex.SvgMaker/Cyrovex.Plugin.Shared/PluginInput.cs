using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace Cyrovex.Plugin.Shared;

/// <summary>
/// Описание CLI-опции свойства класса параметров плагина.
/// </summary>
[AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
public sealed class CliOptionAttribute : Attribute
{
    public CliOptionAttribute(string? name = null) => Name = name;

    /// <summary>Имя CLI-опции. По умолчанию — kebab-case имени свойства: OutputFile -> --output-file.</summary>
    public string? Name { get; }

    /// <summary>Короткий алиас, например "o" для --output.</summary>
    public string? Alias { get; set; }

    /// <summary>Обязательна ли опция. Для bool опция без значения означает true.</summary>
    public bool Required { get; set; }

    /// <summary>Текст справки, печатается в --help.</summary>
    public string? Help { get; set; }
}

/// <summary>Источник входных параметров плагина.</summary>
public enum PluginInputKind
{
    /// <summary>Базовый способ: один позиционный аргумент — base64 объекта задачи Cyrovex.</summary>
    Base64,
    /// <summary>CLI-опции, например --file-name x --encoding 1.</summary>
    CommandLine,
    /// <summary>Пользователь попросил справку; процесс должен завершиться с кодом 0.</summary>
    Help
}

/// <summary>Результат разбора входа плагина.</summary>
public sealed class PluginInputResult<T>
{
    public required PluginInputKind Kind { get; init; }

    /// <summary>Входные параметры. Null только при Kind == Help.</summary>
    public T? Options { get; init; }

    /// <summary>
    /// Идентификатор задачи: поле ID объекта задачи (base64) либо --id / --task-id; иначе — новый GUID.
    /// </summary>
    public string TaskId { get; init; } = "";
}

/// <summary>
/// Разбор входных параметров плагина.
/// Базовый способ — один позиционный аргумент, base64 объекта задачи:
///   dotnet lib.dll eJzz34EBAA...
/// Дополнительно поддерживаются CLI-опции:
///   dotnet lib.dll --file-name x --encoding 1 --system-id y
/// Опции выводятся рефлексией по свойствам с [CliOption].
/// </summary>
public static class PluginInput
{
    // Контракт рефлексии: публичный конструктор без параметров и свойства не вырезаются ILLink на publish.
    private const DynamicallyAccessedMemberTypes Bindable =
        DynamicallyAccessedMemberTypes.PublicParameterlessConstructor | DynamicallyAccessedMemberTypes.PublicProperties;

    /// <summary>
    /// Разбирает массив аргументов. Бросает PluginInputException при нарушении контракта; вывод --help
    /// печатает в stdout, а вызывающий код завершает процесс кодом 0.
    /// </summary>
    public static PluginInputResult<T> Bind<[DynamicallyAccessedMembers(Bindable)] T>(string[] args) where T : new()
    {
        // Checked first, so a help flag anywhere, even after a base64 argument, prints help and
        // returns.
        if (args.Any(a => a is "--help" or "-h" or "-?"))
        {
            Console.WriteLine(GenerateHelp<T>());
            return new PluginInputResult<T> { Kind = PluginInputKind.Help };
        }

        // Первый аргумент без дефиса считается base64 объекта задачи; остальные аргументы при этом игнорируются.
        if (args.Length >= 1 && !args[0].StartsWith("--", StringComparison.Ordinal) && !args[0].StartsWith('-'))
            return BindFromBase64<T>(args[0]);

        return BindFromArgs<T>(args);
    }

    private static PluginInputResult<T> BindFromArgs<[DynamicallyAccessedMembers(Bindable)] T>(string[] args) where T : new()
    {
        // Only [CliOption] properties are bound; options that match none are ignored.
        var props = GetBindable(typeof(T));
        var options = ParseTokens(args, out var taskId);

        var result = new T();
        var missing = new List<string>();
        foreach (var (prop, attr) in props)
        {
            var name = OptionName(prop, attr);
            var found = options.TryGetValue(name, out var raw);
            // ParseTokens keeps only "--" tokens, so an alias must be typed as "--o", not "-o".
            if (!found && !string.IsNullOrEmpty(attr.Alias))
                found = options.TryGetValue(attr.Alias, out raw);

            // Missing required options are collected so that one error lists them all.
            if (!found)
            {
                if (attr.Required) missing.Add("--" + name);
                continue;
            }

            var type = Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType;
            // A valueless option counts as a flag: true for bool, an error for any other type.
            if (raw is null)
            {
                if (type == typeof(bool)) prop.SetValue(result, true);
                else throw new PluginInputException($"Option --{name} requires a value.");
                continue;
            }

            // Одно предсказуемое исключение вместо сырых исключений конвертера свойства класса параметров.
            prop.SetValue(result, ConvertValue(raw, prop.PropertyType, name));
        }

        if (missing.Count > 0)
            throw new PluginInputException("Missing required option(s): " + string.Join(", ", missing));

        return new PluginInputResult<T>
        {
            Kind = PluginInputKind.CommandLine,
            Options = result,
            // --id и --task-id не поля класса параметров.
            TaskId = taskId ?? NewId(),
        };
    }

    private static PluginInputResult<T> BindFromBase64<[DynamicallyAccessedMembers(Bindable)] T>(string base64)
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

        // Starts as a new GUID and is replaced only by a string "ID" at the root of the JSON
        // object. The key match is case-sensitive.
        var taskId = NewId();
        try
        {
            // Parsed on its own first, so malformed JSON is reported as an input error before
            // binding.
            using (var doc = JsonDocument.Parse(json))
            {
                if (doc.RootElement.ValueKind == JsonValueKind.Object
                    && doc.RootElement.TryGetProperty("ID", out var idElement)
                    && idElement.ValueKind == JsonValueKind.String)
                    taskId = idElement.GetString() ?? taskId;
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

    [UnconditionalSuppressMessage("Trimming", "IL2026", Justification = "The options type keeps its public properties through DynamicallyAccessedMembers.")]
    [UnconditionalSuppressMessage("AOT", "IL3050", Justification = "The options type keeps its public properties through DynamicallyAccessedMembers.")]
    private static T DeserializeTask<[DynamicallyAccessedMembers(Bindable)] T>(string json)
    {
        // Property names match case-insensitively, and enums accept their names as strings.
        var jsonOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        jsonOptions.Converters.Add(new JsonStringEnumConverter());
        try
        {
            // A JSON literal null deserializes to null, which is reported as an input error.
            return JsonSerializer.Deserialize<T>(json, jsonOptions)
                ?? throw new PluginInputException("Base64 task JSON deserialized to null.");
        }
        catch (JsonException ex)
        {
            throw new PluginInputException("Base64 task JSON does not match the options: " + ex.Message);
        }
    }

    /// <summary>Справка для --help, генерится из [CliOption]-атрибутов T.</summary>
    public static string GenerateHelp<[DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicProperties)] T>()
    {
        var sb = new StringBuilder();
        sb.AppendLine("Options (or pass a single base64-encoded task JSON instead):");
        foreach (var (prop, attr) in GetBindable(typeof(T)))
        {
            var name = OptionName(prop, attr);
            var optLabel = "  --" + name + (string.IsNullOrEmpty(attr.Alias) ? "" : " | --" + attr.Alias);
            var valueLabel = "<" + TypeLabel(prop.PropertyType) + ">" + (attr.Required ? " (required)" : "");
            // The option column is left-aligned and padded to 34 characters.
            sb.AppendLine($"{optLabel,-34} {valueLabel}  {attr.Help}");
        }
        // The task id is not a property of T, so its help line is fixed text.
        sb.AppendLine("  --task-id | --id                 <string>  Task GUID (default: new GUID)");
        return sb.ToString();
    }

    // Grammar: --name value, --name=value, --flag. A bool flag is the only option allowed to be valueless
    // (the next token is the next option or is absent). Short alias is resolved in BindFromArgs.
    private static Dictionary<string, string?> ParseTokens(string[] args, out string? taskId)
    {
        // Example: ["--encoding","1","--verbose","--name=x"] gives encoding=1, verbose=null,
        // name=x.
        taskId = null;
        var options = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < args.Length; i++)
        {
            var token = args[i];
            // Bare tokens not consumed as a value are skipped.
            if (!token.StartsWith("--", StringComparison.Ordinal)) continue;

            var name = token[2..];
            string? value = null;

            var eq = name.IndexOf('=');
            // With "=", the value may be empty or start with "--"; this is the only way to pass
            // such a value.
            if (eq >= 0)
            {
                value = name[(eq + 1)..];
                name = name[..eq];
            }
            else if (i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal))
            {
                // A following "-5" is taken as a value, since only "--" marks the next option.
                value = args[++i];
            }

            // Compared case-sensitively, unlike option names. The last --id or --task-id wins, and
            // one without a value leaves the id null so that a GUID is generated.
            if (name == "task-id" || name == "id")
                taskId = value;
            else
                options[name] = value; // последнее вхождение побеждает
        }
        return options;
    }

    private static object? ConvertValue(string raw, Type type, string optionName)
    {
        var inner = Nullable.GetUnderlyingType(type) ?? type;
        try
        {
            if (inner == typeof(string)) return raw;
            // An empty value, as from "--flag=", counts as true. Any other text must be "true" or
            // "false", in any letter case.
            if (inner == typeof(bool)) return raw.Length == 0 || bool.Parse(raw);
            // Invariant culture, so "1.5" and "1000" parse the same under every machine locale.
            if (inner == typeof(int)) return int.Parse(raw, CultureInfo.InvariantCulture);
            if (inner == typeof(long)) return long.Parse(raw, CultureInfo.InvariantCulture);
            if (inner == typeof(double)) return double.Parse(raw, CultureInfo.InvariantCulture);
            // Enum.Parse also accepts numeric text. It rejects unknown names with
            // ArgumentException, which is caught below.
            if (inner.IsEnum) return Enum.Parse(inner, raw, ignoreCase: true);
            if (inner == typeof(string[])) return SplitCsv(raw);
            if (inner == typeof(List<string>)) return new List<string>(SplitCsv(raw));
        }
        catch (Exception ex) when (ex is FormatException or OverflowException or ArgumentException)
        {
            throw new PluginInputException($"Invalid value for --{optionName}: '{raw}' is not a valid {TypeLabel(type)}.");
        }
        // Reached only for types that none of the branches handle.
        throw new PluginInputException($"Unsupported option type {inner.Name} for --{optionName}.");
    }

    /// <summary>
    /// Only public, writable instance properties carrying the attribute become options.
    /// </summary>
    private static (PropertyInfo Prop, CliOptionAttribute Attr)[] GetBindable(
        [DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicProperties)] Type type)
        => type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Select(p => (Prop: p, Attr: p.GetCustomAttribute<CliOptionAttribute>()))
            .Where(x => x.Attr is not null && x.Prop.CanWrite)
            .ToArray()!;

    private static string OptionName(PropertyInfo prop, CliOptionAttribute attr)
        => string.IsNullOrEmpty(attr.Name) ? ToKebab(prop.Name) : attr.Name;

    private static string[] SplitCsv(string raw)
        => raw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// Every uppercase letter after the first gets a dash: "OutputFile" gives "output-file", and
    /// "PDFPath" gives "p-d-f-path".
    /// </summary>
    private static string ToKebab(string pascal)
    {
        var sb = new StringBuilder(pascal.Length + 4);
        for (int i = 0; i < pascal.Length; i++)
        {
            var c = pascal[i];
            if (char.IsUpper(c) && i > 0) sb.Append('-');
            sb.Append(char.ToLowerInvariant(c));
        }
        return sb.ToString();
    }

    private static string TypeLabel(Type type)
    {
        var inner = Nullable.GetUnderlyingType(type) ?? type;
        if (inner == typeof(string[]) || inner == typeof(List<string>)) return "csv";
        if (inner.IsEnum) return string.Join("|", Enum.GetNames(inner));
        // Other types show the lowercased CLR name, for example Int32 as "int32".
        return inner.Name.ToLowerInvariant();
    }

    private static string NewId() => Guid.NewGuid().ToString();
}

/// <summary>Ошибка разбора входных параметров плагина (Kind != Help).</summary>
public sealed class PluginInputException : Exception
{
    public PluginInputException(string message) : base(message) { }
}

/// <summary>
/// Стандартный хост входа плагина: пул-режим, разбор входа (base64 или CLI-опции), перехват ошибок.
/// </summary>
public static class PluginHost
{
    private const DynamicallyAccessedMemberTypes Bindable =
        DynamicallyAccessedMemberTypes.PublicParameterlessConstructor | DynamicallyAccessedMemberTypes.PublicProperties;

    /// <returns>Код выхода процесса: 0 — успех (включая --help), 1 — ошибка задачи, 2 — ошибка входа.</returns>
    public static async Task<int> RunAsync<[DynamicallyAccessedMembers(Bindable)] T>(
        string[] args, string name, Func<string, T, CancellationToken, Task> handler)
        where T : new()
    {
        // Пул-режим: задачи приходят строками на stdin.
        if (args.Length == 1 && args[0] == "--pool")
        {
            // PoolRunner передаёт taskId и base64-JSON задачи.
            await PoolRunner.RunAsync(async (taskId, base64, ct) =>
            {
                // Exceptions from binding or the handler propagate to PoolRunner, become a FAIL
                // line, and the worker keeps running.
                var bound = PluginInput.Bind<T>(new[] { base64 });
                // The task id from the pool line is used, not the ID inside the JSON.
                await handler(taskId, bound.Options!, ct);
            }, CancellationToken.None);
            // Reached once stdin closes.
            return 0;
        }

        // Running with no arguments at all is an input error with exit code 2.
        if (args.Length == 0)
        {
            Console.Error.WriteLine($"Usage: {name} [--options] | <base64-task-json> | --pool");
            Console.Error.WriteLine(PluginInput.GenerateHelp<T>());
            return 2;
        }

        try
        {
            var bound = PluginInput.Bind<T>(args);
            if (bound.Kind == PluginInputKind.Help)
                return 0;
            await handler(bound.TaskId, bound.Options!, CancellationToken.None);
            return 0;
        }
        catch (PluginInputException ex)
        {
            // Input errors print only the message; task failures below print the full exception.
            Console.Error.WriteLine($"[{name}] {ex.Message}");
            return 2;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[{name}] task failed: {ex}");
            return 1;
        }
    }
}
