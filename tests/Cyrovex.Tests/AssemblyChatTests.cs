namespace Cyrovex.Tests;

/// <summary>assembly-chat, run from its own folder where the build puts the AssemblyChat tool (stand-in).</summary>
public class AssemblyChatTests
{
    private const string Plugin = "Cyrovex.AssemblyChat";

    private static PluginTask NewTask()
    {
        var task = new PluginTask { WorkingDirectory = Path.GetDirectoryName(PluginTask.PluginPath(Plugin)) };
        File.Copy(PluginTask.PluginPath("Cyrovex.ArchiveCreate"), task.Input("Cyrovex.ArchiveCreate.dll"));
        return task;
    }

    [Fact]
    public void ScanThenChatAboutAType()
    {
        var task = NewTask();
        Assert.Equal(["assembly_scan.txt"], task.RunOk(Plugin, "--command", "scan"));
        Assert.Contains("class Cyrovex.ArchiveCreate.ArchiveCreateService {", File.ReadAllText(task.Output("Cyrovex.ArchiveCreate.puml")));

        File.Delete(task.Input("Cyrovex.ArchiveCreate.dll"));
        Assert.Equal(["assembly_chat.txt"], task.RunOk(Plugin, "--command", "chat", "--query", "What does ArchiveCreateService do?"));
        Assert.Contains("Cyrovex.ArchiveCreate.ArchiveCreateService", File.ReadAllText(task.Output("assembly_chat.txt")));
    }

    [Fact]
    public void StatsCountsTypesAndMethods()
    {
        var task = NewTask();
        Assert.Equal(["assembly_stats.txt"], task.RunOk(Plugin, "--command", "stats"));
        var stats = File.ReadAllText(task.Output("assembly_stats.txt"));
        Assert.Matches(@"Public types: \d+", stats);
        Assert.Matches(@"class: \d+", stats);
        Assert.Matches(@"Public methods: \d+", stats);
    }

    [Fact]
    public void WithoutTheToolScanListsExportedTypes()
    {
        var task = NewTask();
        task.WorkingDirectory = task.InputDir;
        Assert.Equal(["assembly_scan.txt"], task.RunOk(Plugin, "--command", "scan"));
        Assert.Contains("Cyrovex.ArchiveCreate.ArchiveCreateService:", File.ReadAllText(task.Output("assembly_scan.txt")));
    }
}
