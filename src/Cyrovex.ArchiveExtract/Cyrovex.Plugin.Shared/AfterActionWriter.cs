/*
 * Builds an AfterActionParams for one of three outcomes (one result file, several result files, or
 * an error) and serializes it to "<taskId>.json" in the output directory. An earlier sidecar for
 * the same task is replaced. Each variant sets the task id as FolderName and the output directory
 * as OutputFolder.
 */
using System.Text.Json;
using Cyrovex.Entities.Tasks;

namespace Cyrovex.Plugin.Shared;

/// <summary>
/// Writes the after-action sidecar (JSON) for a task into its output directory.
/// </summary>
public static class AfterActionWriter
{
    public static Task WriteSuccessAsync(string taskId, string outputDir, string resultFileName)
    {
        // Example: outputDir "/out/t1" with "a/b.txt" gives ResultFilePath "/out/t1/a/b.txt".
        var aap = new AfterActionParams
        {
            FolderName = taskId,
            OutputFolder = outputDir,
            ResultFileName = resultFileName,
            ResultFilePath = Path.Combine(outputDir, resultFileName),
            MultipleDownloads = false,
            IsError = false,
        };
        return WriteAsync(taskId, outputDir, aap);
    }

    public static Task WriteMultipleAsync(string taskId, string outputDir, string[] fileNames)
    {
        var aap = new AfterActionParams
        {
            FolderName = taskId,
            OutputFolder = outputDir,
            // keep ResultFileName non-null for multi-file jobs: first file, or empty
            ResultFileName = fileNames.Length > 0 ? fileNames[0] : string.Empty,
            MultipleDownloads = true,
            FileNamesForZip = fileNames,
            IsError = false,
        };
        return WriteAsync(taskId, outputDir, aap);
    }

    public static Task WriteErrorAsync(string taskId, string outputDir, string errorMessage)
    {
        // Error sidecars leave the result fields null and MultipleDownloads false.
        var aap = new AfterActionParams
        {
            FolderName = taskId,
            OutputFolder = outputDir,
            IsError = true,
            ErrorMessage = errorMessage,
        };
        return WriteAsync(taskId, outputDir, aap);
    }

    private static async Task WriteAsync(string taskId, string outputDir, AfterActionParams aap)
    {
        // Creating the directory here lets any writer be called before other code has made it.
        Directory.CreateDirectory(outputDir);
        var json = JsonSerializer.Serialize(aap);
        await File.WriteAllTextAsync(Path.Combine(outputDir, taskId + ".json"), json);
    }
}
