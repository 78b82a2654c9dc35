/*
 * Builds an AfterActionParams record for one of three outcomes (one result file, several files, or
 * an error) and funnels all three through WriteAsync. WriteAsync serializes it to
 * {outputDir}/{taskId}.json, overwriting any earlier record for the task.
 */
using Cyrovex.Entities.Tasks;
using System.Text.Json;

namespace Cyrovex.Plugin.Shared;

/// <summary>Writes the AfterAction record that also serves as the completion marker for a task.</summary>
public static class AfterActionWriter
{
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
    /// An empty array gives an empty ResultFileName, and ResultFilePath stays null, so readers take
    /// paths from FileNamesForZip joined with OutputFolder.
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
        // Creating the folder first lets the write succeed for a task whose output folder does not
        // exist yet.
        Directory.CreateDirectory(outputDir);
        // Default serializer options keep the declared PascalCase property names that readers look
        // up.
        var json = JsonSerializer.Serialize(aap);
        await File.WriteAllTextAsync(Path.Combine(outputDir, taskId + ".json"), json); // this write IS the .done marker
    }
}
