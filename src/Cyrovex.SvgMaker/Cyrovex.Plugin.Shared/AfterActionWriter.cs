/*
 * Each public helper fills an AfterActionParams for one outcome and hands it to WriteAsync, which
 * serializes it to <taskId>.json. Every call replaces that file, so the last write wins. Success
 * sets both the result name and its full path. Multi-file sets FileNamesForZip and uses the first
 * name as ResultFileName. Error sets only the flag and the message.
 */
using System;
using System.IO;
using System.Text.Json;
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

    /// <summary>
    /// An empty array gives an empty ResultFileName rather than an exception. ResultFilePath is
    /// never set on this path.
    /// </summary>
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
        // The prefix ends in a separator so that a sibling such as /out/task2 cannot pass as
        // inside /out/task. For example, taskId '../x' resolves to /out/x.json, outside
        // /out/task/, and throws before anything is written.
        var prefix = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
        // The comparison is ordinal, so it is case-sensitive even on a file system that is not.
        if (!Path.GetFullPath(file).StartsWith(prefix, StringComparison.Ordinal))
            throw new ArgumentException($"Task id '{taskId}' does not resolve to a file inside the output folder.", nameof(taskId));
        await File.WriteAllTextAsync(file, JsonSerializer.Serialize(aap));
    }
}
