using System.Text;

namespace Cyrovex.Tests;

/// <summary>The host-facing behaviour every plugin shares (PluginHost / PluginInput / PoolRunner), through archive-create.</summary>
public class HostTests
{
    private const string Plugin = "Cyrovex.ArchiveCreate";

    [Fact]
    public void NoArgumentsPrintsUsageAndExits2()
    {
        var (code, _, err) = new PluginTask().RunRaw(Plugin, null);
        Assert.Equal(2, code);
        Assert.Contains("Usage: archive-create", err);
    }

    [Fact]
    public void HelpExits0()
    {
        var (code, stdout, _) = new PluginTask().RunRaw(Plugin, null, "--help");
        Assert.Equal(0, code);
        Assert.Contains("--output-name", stdout);
    }

    [Fact]
    public void BadOrMissingOptionsExit2()
    {
        var task = new PluginTask();
        Assert.Equal(2, task.Run("Cyrovex.SplitDoc", "--split-type", "abc").ExitCode);
        Assert.Equal(2, task.Run("Cyrovex.RemovePages").ExitCode);
    }

    [Fact]
    public void Base64TaskBindsOptionsAndUsesItsId()
    {
        var task = new PluginTask("b64task");
        File.WriteAllText(task.Input("a.txt"), "alpha");
        var json = Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"ID\":\"b64task\",\"OutputName\":\"bundle\"}"));
        Assert.Equal(0, task.RunRaw(Plugin, null, json).ExitCode);
        Assert.Equal("bundle.zip", task.Result().GetProperty("ResultFileName").GetString());
    }

    [Fact]
    public void PoolAnswersDoneAndFail()
    {
        var task = new PluginTask("p1");
        File.WriteAllText(task.Input("a.txt"), "alpha");
        var json = Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"OutputName\":\"pooled\"}"));
        var (code, stdout, _) = task.RunRaw(Plugin, $"p1 {json}\np2 not-base64!\n", "--pool");
        Assert.Equal(0, code);
        var lines = stdout.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        Assert.Equal("READY", lines[0]);
        Assert.Contains("DONE:p1", lines);
        Assert.Contains(lines, l => l.StartsWith("FAIL:p2:"));
        Assert.True(File.Exists(task.Output("pooled.zip")));
    }
}
