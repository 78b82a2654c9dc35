/*
 * Runs one add-table task. It collects the task's PDF and .xlsx files, passes them with the
 * options to AddTableService, and records the outcome for the host. Progress goes to
 * StatusReporter: 5 on start, 20 before the service, then 100 when done, or 0 with isError on
 * failure. The final result goes to AfterActionWriter as a single-file, multi-file or error
 * marker.
 */
using Cyrovex.Plugin.Shared;

namespace Cyrovex.AddTable;

public sealed class AddTableJobOptions
{
    [CliOption("insert-page-before", Help = "Page number the table page goes before; none = at the end.")]
    public int? InsertPageBefore { get; set; }

    [CliOption("sheet-name", Help = "Worksheet to read; none = the first sheet.")]
    public string? SheetName { get; set; }

    [CliOption("first-row-is-header", Help = "The sheet's first row is a header row.")]
    public bool FirstRowIsHeader { get; set; }

    [CliOption("max-rows", Help = "Maximum rows to read (default 100).")]
    public int MaxRows { get; set; } = 100;

    [CliOption("max-columns", Help = "Maximum columns to read (default 20).")]
    public int MaxColumns { get; set; } = 20;
}

public static class AddTableHandler
{
    public static async Task ExecuteAsync(string taskId, AddTableJobOptions opts, CancellationToken ct)
    {
        var inputDir = PluginEnvironment.TaskInputDir(taskId);
        var outputDir = PluginEnvironment.TaskOutputDir(taskId);
        Directory.CreateDirectory(outputDir);

        StatusReporter.Report(taskId, 5, "starting");

        // Only the top level of the input folder is searched, and that folder must already exist,
        // because Directory.GetFiles throws DirectoryNotFoundException otherwise. Unlike the PDF
        // list, an empty .xlsx list is not rejected here and is passed on unchanged.
        var pdfs = Directory.GetFiles(inputDir, "*.pdf", SearchOption.TopDirectoryOnly);
        var xlsxFiles = Directory.GetFiles(inputDir, "*.xlsx", SearchOption.TopDirectoryOnly);
        if (pdfs.Length == 0)
        {
            await AfterActionWriter.WriteErrorAsync(taskId, outputDir, $"No PDF files found in: {inputDir}");
            StatusReporter.Report(taskId, 0, "error", isError: true, error: "No PDF files");
            return;
        }

        StatusReporter.Report(taskId, 20, "adding table");

        try
        {
            var outputs = new AddTableService().Execute(pdfs, xlsxFiles, outputDir,
                opts.InsertPageBefore, opts.SheetName, opts.FirstRowIsHeader, opts.MaxRows, opts.MaxColumns);
            // Exactly one output gives a single-file marker. Any other count, zero included, gives
            // a multi-file marker, whose ResultFileName is empty when the array is empty.
            if (outputs.Length == 1)
                await AfterActionWriter.WriteSuccessAsync(taskId, outputDir, Path.GetFileName(outputs[0]));
            else
                await AfterActionWriter.WriteMultipleAsync(taskId, outputDir, outputs.Select(Path.GetFileName).ToArray());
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
