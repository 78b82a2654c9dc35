using Cyrovex.Entities.Tasks;
using System.Text.Json;

namespace Cyrovex.Plugin.Shared;

/// <summary>
/// Writes task.json after a plugin task completes so the coordinator can
/// detect completion and proceed with cloud upload / cleanup / webhook.
/// </summary>
public static class AfterActionWriter
{
    /// <summary>
    /// Writes a single-result task.json.
    /// </summary>
    public static Task WriteSuccessAsync(string taskId, string outputDir, string resultFileName)
    {
        // ResultFilePath is the output folder plus the name, e.g. "out/abc" and "a.pdf" give
        // "out/abc/a.pdf".
        return WriteAsync(taskId, outputDir, new AfterActionParams
        {
            FolderName = taskId,
            OutputFolder = outputDir,
            ResultFileName = resultFileName,
            ResultFilePath = Path.Combine(outputDir, resultFileName),
            MultipleDownloads = false,
            IsError = false,
        });
    }

    /// <summary>
    /// Writes a multi-file task.json (coordinator will zip the output).
    /// </summary>
    public static Task WriteMultipleAsync(string taskId, string outputDir, string[] fileNames)
    {
        // An empty array yields an empty ResultFileName instead of throwing. ResultFilePath stays
        // null in multi-file mode.
        return WriteAsync(taskId, outputDir, new AfterActionParams
        {
            FolderName = taskId,
            OutputFolder = outputDir,
            ResultFileName = fileNames.Length > 0 ? fileNames[0] : string.Empty,
            MultipleDownloads = true,
            FileNamesForZip = fileNames,
            IsError = false,
        });
    }

    /// <summary>
    /// Writes an error task.json.
    /// </summary>
    public static Task WriteErrorAsync(string taskId, string outputDir, string errorMessage)
    {
        // Only the error fields are set. The result names and FileNamesForZip stay null.
        return WriteAsync(taskId, outputDir, new AfterActionParams
        {
            FolderName = taskId,
            OutputFolder = outputDir,
            IsError = true,
            ErrorMessage = errorMessage,
        });
    }

    private static async Task WriteAsync(string taskId, string outputDir, AfterActionParams aap)
    {
        // Creates the folder so the write cannot fail on a missing directory; this does nothing if
        // it already exists.
        Directory.CreateDirectory(outputDir);
        string json = JsonSerializer.Serialize(aap);
        // The file is named after the task, e.g. "abc" gives "abc.json", and any earlier file of
        // that name is overwritten.
        await File.WriteAllTextAsync(Path.Combine(outputDir, taskId + ".json"), json);
    }
}
