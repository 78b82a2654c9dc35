/*
 * Writes the task's after-action record as {taskId}.json in the output folder, building an
 * AfterActionParams for a single result, several results or an error and serializing it with
 * System.Text.Json.
 */
using Cyrovex.Entities.Tasks;

namespace Cyrovex.Plugin.Shared;

public static class AfterActionWriter
{
    public static async Task WriteSuccessAsync(string taskId, string outputDir, string resultFileName) =>
        await WriteAsync(taskId, outputDir, new AfterActionParams
        {
            FolderName = taskId,
            OutputFolder = outputDir,
            ResultFileName = resultFileName,
            ResultFilePath = Path.Combine(outputDir, resultFileName),
            MultipleDownloads = false,
            IsError = false
        });

    /// <summary>
    /// ResultFileName falls back to the empty string for an empty list, and ResultFilePath stays
    /// null, unlike in the single-result form.
    /// </summary>
    public static async Task WriteMultipleAsync(string taskId, string outputDir, string[] fileNames) =>
        await WriteAsync(taskId, outputDir, new AfterActionParams
        {
            FolderName = taskId,
            OutputFolder = outputDir,
            ResultFileName = fileNames.Length > 0 ? fileNames[0] : string.Empty,
            MultipleDownloads = true,
            FileNamesForZip = fileNames,
            IsError = false
        });

    public static async Task WriteErrorAsync(string taskId, string outputDir, string errorMessage) =>
        await WriteAsync(taskId, outputDir, new AfterActionParams
        {
            FolderName = taskId,
            OutputFolder = outputDir,
            IsError = true,
            ErrorMessage = errorMessage
        });

    /// <summary>
    /// Every call overwrites the same file, so for task "t1" the last write to
    /// "&lt;outputDir&gt;/t1.json" wins; the folder is created first in case the caller has not
    /// created it.
    /// </summary>
    private static async Task WriteAsync(string taskId, string outputDir, AfterActionParams aap)
    {
        Directory.CreateDirectory(outputDir);
        await File.WriteAllTextAsync(Path.Combine(outputDir, $"{taskId}.json"), System.Text.Json.JsonSerializer.Serialize(aap));
    }
}
