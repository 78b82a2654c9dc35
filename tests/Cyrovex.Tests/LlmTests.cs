using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;

namespace Cyrovex.Tests;

/// <summary>Starts the LLM stand-in on a free loopback port for the LLM jobs.</summary>
public sealed class LlmServerFixture : IDisposable
{
    private readonly Process _server;

    public LlmServerFixture()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var psi = new ProcessStartInfo("dotnet", [PluginTask.PluginPath("LlmServer"), "127.0.0.1", port.ToString()]) { RedirectStandardOutput = true };
        _server = Process.Start(psi)!;
        _server.StandardOutput.ReadLine(); // the "listening" line
        ApiUrl = $"http://127.0.0.1:{port}/v1/chat/completions";
    }

    public string ApiUrl { get; }

    public void Dispose() => _server.Kill();
}

public class LlmTests(LlmServerFixture server) : IClassFixture<LlmServerFixture>
{
    private PluginTask NewTask()
    {
        var task = new PluginTask();
        task.Environment["EP_API_URL"] = server.ApiUrl;
        return task;
    }

    [Fact]
    public void ChatAnswersFromTheDocument()
    {
        var task = NewTask();
        PluginTask.MakePdf(task.Input("invoice.pdf"), "Invoice number 4711");
        Assert.Equal(["chat_response.txt"], task.RunOk("Cyrovex.Chat", "--query", "What is the invoice number?"));
        var reply = File.ReadAllText(task.Output("chat_response.txt"));
        Assert.Contains("What is the invoice number?", reply);
        Assert.Contains("Invoice number 4711", reply);

        Assert.Equal("Query parameter is required", NewTask().RunError("Cyrovex.Chat"));
    }

    [Fact]
    public void ResumeCompareUsesBothResumes()
    {
        var task = NewTask();
        PluginTask.MakePdf(task.Input("alice.pdf"), "Alice Smith C# developer");
        PluginTask.MakePdf(task.Input("bob.pdf"), "Bob Jones Python engineer");
        Assert.Equal(["resume_compare_report.txt"], task.RunOk("Cyrovex.Resume", "--operation-type", "compare", "--job-desc-text", "Senior C# role"));
        var report = File.ReadAllText(task.Output("resume_compare_report.txt"));
        Assert.Contains("Alice Smith", report);
        Assert.Contains("Bob Jones", report);
    }

    [Fact]
    public void SvgMakerWritesOneSvgPerIteration()
    {
        var task = NewTask();
        Assert.Equal(["SvgMaker_i1.svg", "SvgMaker_i2.svg"], task.RunOk("Cyrovex.SvgMaker", "--query", "red bicycle", "--max-iterations", "2"));
        var svg = XDocument.Load(task.Output("SvgMaker_i2.svg"));
        Assert.Equal("svg", svg.Root!.Name.LocalName);
        Assert.Contains("red bicycle", svg.Root.Value);
    }
}
