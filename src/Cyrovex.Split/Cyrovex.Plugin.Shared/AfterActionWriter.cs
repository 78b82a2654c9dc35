/*
 * Builds an AfterActionParams record for one of three outcomes (a single result file, several
 * result files, or an error) and writes it as JSON to {taskId}.json inside the output directory.
 * All three public methods funnel into WriteAsync, which creates the directory, checks that the
 * target path stays inside it, then overwrites any earlier file of that name.
 */
using System.Text.Json;
using Cyrovex.Entities.Tasks;
using Cyrovex.OptionsShared.Models.Response;

namespace Cyrovex.Plugin.Shared;

/// <summary>
/// Writes the canonical <c>{taskId}.json</c> AfterAction file to the task output directory.
/// </summary>
public static class AfterActionWriter
{
    public static Task WriteSuccessAsync(string taskId, string outputDir, string resultFileName)
    {
        var aap = new AfterActionParams
        {
            FolderName       = taskId,
            OutputFolder     = outputDir,
            ResultFileName   = resultFileName,
            ResultFilePath   = Path.Combine(outputDir, resultFileName),
            MultipleDownloads = false,
            IsError          = false,
        };
        return WriteAsync(taskId, outputDir, aap);
    }

    public static Task WriteMultipleAsync(string taskId, string outputDir, string[] fileNames)
    {
        var aap = new AfterActionParams
        {
            FolderName        = taskId,
            OutputFolder      = outputDir,
            ResultFileName    = fileNames.Length > 0 ? fileNames[0] : string.Empty,
            MultipleDownloads = true,
            FileNamesForZip   = fileNames,
            IsError           = false,
        };
        return WriteAsync(taskId, outputDir, aap);
    }

    public static Task WriteErrorAsync(string taskId, string outputDir, string errorMessage)
    {
        var aap = new AfterActionParams
        {
            FolderName  = taskId,
            OutputFolder = outputDir,
            IsError     = true,
            ErrorMessage = errorMessage,
        };
        return WriteAsync(taskId, outputDir, aap);
    }

    private static async Task WriteAsync(string taskId, string outputDir, AfterActionParams aap)
    {
        // This runs before the path check, so the directory exists even when the check then
        // throws.
        Directory.CreateDirectory(outputDir);
        var path = Path.Combine(outputDir, $"{taskId}.json");
        // An empty outputDir is treated as the current directory, because GetFullPath throws on an
        // empty string.
        var dirFull = Path.GetFullPath(string.IsNullOrEmpty(outputDir) ? "." : outputDir);
        if (!Path.EndsInDirectorySeparator(dirFull))
            dirFull += Path.DirectorySeparatorChar;
        // Rejects a task id whose combined path resolves outside the output directory, for example
        // one containing '..' segments. The separator appended above stops a sibling folder such
        // as 'out2' from matching the prefix 'out'.
        if (!Path.GetFullPath(path).StartsWith(dirFull, StringComparison.Ordinal))
            throw new ArgumentException($"Task id '{taskId}' does not name a file under '{outputDir}'.", nameof(taskId));
        var json = JsonSerializer.Serialize(aap);
        await File.WriteAllTextAsync(path, json);
    }
}
