/*
 * Runs one collage task. It gathers image files from the task's input folder and has
 * CollageService render them into a PDF in the output folder. The outcome is recorded both as an
 * after-action JSON and as status.json progress (5, 20, then 100). If no images are found or
 * rendering throws, progress drops to 0 with an error flag.
 */
using Cyrovex.Plugin.Shared;
using Cyrovex;

namespace Cyrovex.Collage;

/// <summary>
/// Image collage generation handler.
/// Combines multiple images into a tiled/collage layout.
/// </summary>
public static class CollageHandler
{
    public static async Task ExecuteAsync(string taskId, CollageJobOptions opts, CancellationToken ct)
    {
        var inputDir = PluginEnvironment.TaskInputDir(taskId);
        var outputDir = PluginEnvironment.TaskOutputDir(taskId);
        Directory.CreateDirectory(outputDir);

        StatusReporter.Report(taskId, 5, "starting");

        string[] imageExtensions = { ".jpg", ".jpeg", ".png", ".webp", ".bmp" };
        // Only the top folder is searched, and the extension test ignores case, so "A.JPG" counts;
        // sorting by full path sets the order images appear in.
        var imageFiles = Directory.GetFiles(inputDir, "*", SearchOption.TopDirectoryOnly)
            .Where(f => imageExtensions.Contains(Path.GetExtension(f).ToLowerInvariant()))
            .OrderBy(f => f)
            .ToArray();

        // An empty folder is recorded as a task error and the method returns normally, so the
        // caller sees no exception.
        if (imageFiles.Length == 0)
        {
            await AfterActionWriter.WriteErrorAsync(taskId, outputDir, "No image files found");
            StatusReporter.Report(taskId, 0, "error", isError: true, error: "No images");
            return;
        }

        StatusReporter.Report(taskId, 20, "creating collage");

        try
        {
            var resultFilePath = new CollageService().Execute(imageFiles, outputDir, opts.PageSizeName, opts.Title, opts.MaxImagesPerPage);
            await AfterActionWriter.WriteSuccessAsync(taskId, outputDir, Path.GetFileName(resultFilePath));
        }
        catch (Exception ex)
        {
            await AfterActionWriter.WriteErrorAsync(taskId, outputDir, ex.Message);
            StatusReporter.Report(taskId, 0, "error", isError: true, error: ex.Message);
            return;
        }

        StatusReporter.Report(taskId, 100, "done", isComplete: true);
    }
}

/// <summary>
/// Job-options schema for the collage plugin.
/// </summary>
public sealed class CollageJobOptions
{
    [CliOption("page-size-name", Help = "Output page size (default 'A4').")]
    public string PageSizeName { get; set; } = "A4";

    [CliOption("title", Help = "Optional collage title.")]
    public string Title { get; set; } = "";

    /// <summary>
    /// BuildHtml treats values below 1 as no limit and puts every image on one page.
    /// </summary>
    [CliOption("max-images-per-page", Help = "Maximum images per page (default 6).")]
    public int MaxImagesPerPage { get; set; } = 6;
}
