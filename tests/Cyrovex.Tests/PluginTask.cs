using System.Diagnostics;
using System.Text.Json;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace Cyrovex.Tests;

/// <summary>
/// One task as the suite's server runs it: a task folder of input files, the plugin started as a
/// process with PLUGIN_INPUT_DIR / PLUGIN_OUTPUT_DIR, then the output folder read back.
/// </summary>
public sealed class PluginTask
{
    public static readonly string RepoRoot = FindRepoRoot();

    private readonly string _root = Path.Combine(Path.GetTempPath(), "cyrovex-tests", Guid.NewGuid().ToString("N"));

    public PluginTask(string id = "task1")
    {
        Id = id;
        Directory.CreateDirectory(InputDir);
    }

    public string Id { get; }
    public string InputDir => Path.Combine(_root, "input", Id);
    public string OutputDir => Path.Combine(_root, "output", Id);
    public Dictionary<string, string> Environment { get; } = new();
    public string? WorkingDirectory { get; set; }

    public string Input(string name) => Path.Combine(InputDir, name);
    public string Output(string name) => Path.Combine(OutputDir, name);

    /// <summary>Starts the plugin's built assembly with the task's folders; arguments go as given, after --task-id.</summary>
    public (int ExitCode, string StdOut, string StdErr) Run(string assembly, params string[] args) =>
        RunRaw(assembly, null, ["--task-id", Id, .. args]);

    public (int ExitCode, string StdOut, string StdErr) RunRaw(string assembly, string? stdin, params string[] args)
    {
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true, UseShellExecute = false, WorkingDirectory = WorkingDirectory ?? "" };
        psi.ArgumentList.Add(PluginPath(assembly));
        foreach (var arg in args) psi.ArgumentList.Add(arg);
        psi.Environment["PLUGIN_INPUT_DIR"] = Path.Combine(_root, "input");
        psi.Environment["PLUGIN_OUTPUT_DIR"] = Path.Combine(_root, "output");
        foreach (var (key, value) in Environment) psi.Environment[key] = value;
        using var process = Process.Start(psi)!;
        var stdout = process.StandardOutput.ReadToEndAsync();
        var stderr = process.StandardError.ReadToEndAsync();
        if (stdin != null) process.StandardInput.Write(stdin);
        process.StandardInput.Close();
        if (!process.WaitForExit(TimeSpan.FromMinutes(3))) process.Kill(true);
        return (process.ExitCode, stdout.Result, stderr.Result);
    }

    /// <summary>Puts a tesseract first on the task's PATH that writes 200 KB to stderr, more than a pipe holds, then runs the real one.</summary>
    public void UseNoisyTesseract()
    {
        var script = Path.Combine(_root, "bin", "tesseract");
        Directory.CreateDirectory(Path.GetDirectoryName(script)!);
        File.WriteAllText(script, "#!/bin/sh\nhead -c 200000 /dev/zero | tr '\\0' w >&2\nexec /usr/bin/tesseract \"$@\"\n");
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Environment["PATH"] = Path.GetDirectoryName(script) + ":" + System.Environment.GetEnvironmentVariable("PATH");
    }

    /// <summary>The task's &lt;taskId&gt;.json.</summary>
    public JsonElement Result()
    {
        var json = File.ReadAllText(Output(Id + ".json"));
        Assert.True(File.Exists(Output("status.json")), "status.json missing");
        return JsonDocument.Parse(json).RootElement.Clone();
    }

    /// <summary>Runs the plugin and returns the result files it listed, failing on an error result.</summary>
    public string[] RunOk(string assembly, params string[] args)
    {
        var (code, _, err) = Run(assembly, args);
        Assert.True(code == 0, err);
        var result = Result();
        Assert.False(result.GetProperty("IsError").GetBoolean(), result.GetProperty("ErrorMessage").ToString());
        return result.GetProperty("MultipleDownloads").GetBoolean()
            ? result.GetProperty("FileNamesForZip").EnumerateArray().Select(e => e.GetString()!).ToArray()
            : [result.GetProperty("ResultFileName").GetString()!];
    }

    /// <summary>Runs the plugin and returns the error message it reported.</summary>
    public string RunError(string assembly, params string[] args)
    {
        Run(assembly, args);
        var result = Result();
        Assert.True(result.GetProperty("IsError").GetBoolean());
        return result.GetProperty("ErrorMessage").GetString()!;
    }

    public static string PluginPath(string assembly)
    {
        var configuration = new DirectoryInfo(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory)).Parent!.Name;
        var project = Directory.GetFiles(RepoRoot, assembly + ".csproj", SearchOption.AllDirectories).Single();
        return Path.Combine(Path.GetDirectoryName(project)!, "bin", configuration, "net10.0", assembly + ".dll");
    }

    /// <summary>Writes a PDF with one page per text, in Helvetica; an empty text gives a blank page.</summary>
    public static void MakePdf(string path, params string[] pageTexts) => MakePdf(path, 14, pageTexts);

    public static void MakePdf(string path, double fontSize, params string[] pageTexts)
    {
        using var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        foreach (var text in pageTexts)
        {
            var page = builder.AddPage(612, 792);
            if (text.Length > 0) page.AddText(text, fontSize, new PdfPoint(40, 700), font);
        }
        File.WriteAllBytes(path, builder.Build());
    }

    /// <summary>The text of each page of a PDF.</summary>
    public static string[] PdfPages(string path)
    {
        using var document = PdfDocument.Open(path);
        return document.GetPages().Select(p => p.Text).ToArray();
    }

    /// <summary>A PNG of the first page of a PDF with large text, for the OCR plugins.</summary>
    public static void MakeTextImage(string path, string text)
    {
        var pdf = Path.ChangeExtension(path, ".source.pdf");
        MakePdf(pdf, 40, text);
        using var process = Process.Start("pdftoppm", ["-png", "-r", "100", "-singlefile", pdf, Path.ChangeExtension(path, null)])!;
        process.WaitForExit();
        File.Delete(pdf);
    }

    private static string FindRepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "Cyrovex.slnx"))) dir = dir.Parent!;
        return dir.FullName;
    }
}
