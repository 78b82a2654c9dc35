using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Cyrovex.Entities.Tasks;

namespace Cyrovex.Plugin.Shared;

/// <summary>
/// Контракт файлов plugin-worker'а:
///  - output/&lt;id&gt;/status.json  — прогресс для UI;
///  - output/&lt;id&gt;/&lt;id&gt;.json — терминальный маркер успеха/ошибки: AfterActionParams
///    (имена файлов результата, признак и текст ошибки).
/// </summary>
public static class AfterActionWriter
{
    /// <summary>Успешное завершение задачи с одним файлом результата.</summary>
    public static Task WriteSuccessAsync(string taskId, string outputDir, string resultFileName)
        => WriteAsync(taskId, outputDir, new AfterActionParams
        {
            FolderName = taskId,
            OutputFolder = outputDir,
            ResultFileName = resultFileName,
            ResultFilePath = Path.Combine(outputDir, resultFileName),
            MultipleDownloads = false,
            IsError = false
        });

    public static Task WriteMultipleAsync(string taskId, string outputDir, string[] fileNames)
        => WriteAsync(taskId, outputDir, new AfterActionParams
        {
            FolderName = taskId,
            OutputFolder = outputDir,
            ResultFileName = fileNames.Length > 0 ? fileNames[0] : string.Empty,
            MultipleDownloads = true,
            FileNamesForZip = fileNames,
            IsError = false
        });

    public static Task WriteErrorAsync(string taskId, string outputDir, string errorMessage)
        => WriteAsync(taskId, outputDir, new AfterActionParams
        {
            FolderName = taskId,
            OutputFolder = outputDir,
            IsError = true,
            ErrorMessage = errorMessage
        });

    private static async Task WriteAsync(string taskId, string outputDir, AfterActionParams aap)
    {
        Directory.CreateDirectory(outputDir);
        var file = Path.Combine(outputDir, $"{taskId}.json");
        var root = Path.GetFullPath(outputDir);
        var prefix = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
        if (!Path.GetFullPath(file).StartsWith(prefix, StringComparison.Ordinal))
            throw new ArgumentException($"Task id '{taskId}' does not resolve to a file inside the output folder.", nameof(taskId));
        await File.WriteAllTextAsync(file, JsonSerializer.Serialize(aap));
    }
}

/// <summary>Каталоги входа/выхода, общие с Cyrovex.exe (env PLUGIN_INPUT_DIR / PLUGIN_OUTPUT_DIR).</summary>
public static class PluginEnvironment
{
    public static string InputDirectory =>
        Environment.GetEnvironmentVariable("PLUGIN_INPUT_DIR")
        ?? Path.Combine(Path.GetTempPath(), "cyrovex", "input");

    public static string OutputDirectory =>
        Environment.GetEnvironmentVariable("PLUGIN_OUTPUT_DIR")
        ?? Path.Combine(Path.GetTempPath(), "cyrovex", "output");

    public static string TaskInputDir(string taskId) => TaskDir(InputDirectory, taskId);
    public static string TaskOutputDir(string taskId) => TaskDir(OutputDirectory, taskId);

    private static string TaskDir(string baseDir, string taskId)
    {
        var root = Path.GetFullPath(baseDir);
        var prefix = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(Path.Combine(root, taskId));
        if (!full.StartsWith(prefix, StringComparison.Ordinal))
            throw new ArgumentException($"Task id '{taskId}' does not resolve to a folder inside '{baseDir}'.", nameof(taskId));
        return Path.Combine(baseDir, taskId);
    }
}

/// <summary>
/// Режим воркера-пула. Процесс живёт долго и обрабатывает задачи по одной со stdin: строки
/// «&lt;taskId&gt; &lt;base64 JSON&gt;»; на каждую задачу в stdout ровно одна строка:
/// «DONE:&lt;taskId&gt;» либо «FAIL:&lt;taskId&gt;:&lt;reason&gt;» (переводы строк в reason заменяются
/// пробелами, двоеточия — подчёркиваниями). После старта в stdout — одна строка «READY». Исключения задач
/// не роняют процесс; работа завершается с закрытием stdin или отменой.
/// </summary>
public static class PoolRunner
{
    /// <param name="processAsync">
    /// Делегат задачи: (taskId, сырой base64-JSON, токен отмены). Исключение превращается
    /// в «FAIL:&lt;taskId&gt;:&lt;reason&gt;» и не останавливает воркер.
    /// </param>
    public static async Task RunAsync(Func<string, string, CancellationToken, Task> processAsync, CancellationToken ct = default)
    {
        // Пул-маркер готовности; последующие строки в stdout — ответы на задачи.
        Console.WriteLine("READY");
        await Console.Out.FlushAsync(ct);
        while (!ct.IsCancellationRequested)
        {
            string? line;
            try
            {
                line = await Console.In.ReadLineAsync(ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            if (line is null) break; // stdin закрыт — тихий выход

            // Разделитель — первый пробел: base64 сам пробелов не содержит.
            var sep = line.IndexOf(' ');
            if (sep < 1)
            {
                Console.Error.WriteLine($"[pool] malformed line (no space): {line}");
                continue;
            }
            var taskId = line.Substring(0, sep);
            var arg = line.Substring(sep + 1);

            try
            {
                await processAsync(taskId, arg, ct);
                Console.WriteLine($"DONE:{taskId}");
            }
            catch (Exception ex)
            {
                // Ответ строчный: переводы строк и двоеточия внутри reason заменяются. Полный текст — stderr.
                var oneLine = ex.Message.Replace('\n', ' ').Replace('\r', ' ').Replace(':', '_');
                Console.WriteLine($"FAIL:{taskId}:{oneLine}");
                Console.Error.WriteLine($"[pool] task {taskId} FAILED: {ex}");
            }
            await Console.Out.FlushAsync(ct);
        }
    }
}

/// <summary>
/// Прогресс-репортинг наружу воркера: запись <c>output/&lt;taskId&gt;/status.json</c>.
/// </summary>
public static class StatusReporter
{
    /// <param name="error">Человекочитаемая причина terminal-fail (message исключения); пишется в status.json.</param>
    public static void Report(string taskId, double progressPercent, string step,
        bool isComplete = false, bool isError = false, string? error = null)
    {
        try
        {
            var dir = PluginEnvironment.TaskOutputDir(taskId);
            Directory.CreateDirectory(dir);
            var status = new
            {
                taskId,
                step,
                progressPercent,
                isComplete,
                isError,
                error,
                timestampUtc = DateTime.UtcNow
            };
            var file = Path.Combine(dir, "status.json");
            File.WriteAllText(file, JsonSerializer.Serialize(status));
        }
        catch
        {
            // прогресс — best-effort, сбой репорта не должен ронять задачу
        }
    }
}
