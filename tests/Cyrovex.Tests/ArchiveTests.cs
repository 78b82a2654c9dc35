using System.Formats.Tar;
using System.IO.Compression;

namespace Cyrovex.Tests;

public class ArchiveTests
{
    [Fact]
    public void CreateZipHoldsEveryFile()
    {
        var task = new PluginTask();
        foreach (var name in new[] { "a.txt", "b.txt", "c.txt" }) File.WriteAllText(task.Input(name), "content of " + name);
        Assert.Equal(["archive.zip"], task.RunOk("Cyrovex.ArchiveCreate"));
        using var zip = ZipFile.OpenRead(task.Output("archive.zip"));
        Assert.Equal(["a.txt", "b.txt", "c.txt"], zip.Entries.Select(e => e.FullName).Order());
        Assert.Equal("content of b.txt", new StreamReader(zip.GetEntry("b.txt")!.Open()).ReadToEnd());
    }

    [Fact]
    public void CreateTarGzHoldsEntriesAndContents()
    {
        var task = new PluginTask();
        File.WriteAllText(task.Input("a.txt"), "first");
        File.WriteAllText(task.Input("b.txt"), new string('x', 700));
        Assert.Equal(["archive.tar.gz"], task.RunOk("Cyrovex.ArchiveCreate", "--format", "tar"));
        using var reader = new TarReader(new GZipStream(File.OpenRead(task.Output("archive.tar.gz")), CompressionMode.Decompress));
        var entries = new Dictionary<string, string>();
        while (reader.GetNextEntry() is { } entry) entries[entry.Name] = new StreamReader(entry.DataStream!).ReadToEnd();
        Assert.Equal("first", entries["a.txt"]);
        Assert.Equal(new string('x', 700), entries["b.txt"]);
    }

    [Fact]
    public void CreateWithNoFilesIsAnError()
    {
        Assert.Contains("No files to archive", new PluginTask().RunError("Cyrovex.ArchiveCreate"));
    }

    [Fact]
    public void ExtractZipAndTarGz()
    {
        var source = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(source);
        File.WriteAllText(Path.Combine(source, "z.txt"), "zipped");
        var task = new PluginTask();
        ZipFile.CreateFromDirectory(source, task.Input("one.zip"));
        File.Delete(Path.Combine(source, "z.txt"));
        File.WriteAllText(Path.Combine(source, "t.txt"), "tarred");
        using (var tar = new TarWriter(new GZipStream(File.Create(task.Input("two.tar.gz")), CompressionLevel.Optimal), TarEntryFormat.Ustar))
            tar.WriteEntry(Path.Combine(source, "t.txt"), "t.txt");

        var files = task.RunOk("Cyrovex.ArchiveExtract");
        Assert.Equal(["t.txt", "z.txt"], files.Order());
        Assert.Equal("zipped", File.ReadAllText(task.Output("z.txt")));
        Assert.Equal("tarred", File.ReadAllText(task.Output("t.txt")));
    }

    [Fact]
    public void ExtractZipReportsPathsInsideFolders()
    {
        var task = new PluginTask();
        using (var zip = ZipFile.Open(task.Input("docs.zip"), ZipArchiveMode.Create))
        {
            using (var writer = new StreamWriter(zip.CreateEntry("docs/a.txt").Open())) writer.Write("in a folder");
            using (var writer = new StreamWriter(zip.CreateEntry("top.txt").Open())) writer.Write("at the top");
        }
        var files = task.RunOk("Cyrovex.ArchiveExtract");
        Assert.Equal([Path.Combine("docs", "a.txt"), "top.txt"], files.Order());
        Assert.All(files, f => Assert.True(File.Exists(task.Output(f))));
    }
}
