// Stand-in for the LLM API (OpenAI-style chat completions) that chat, resume and svg-maker post to.
// No such server can be had here: this one computes its reply from the request. A request that asks for
// an SVG gets an SVG document that draws the request's subject as text; any other gets a plain reply that
// restates the question and quotes the start of the document text it was given, cut to max_tokens words.
// Usage: dotnet LlmServer.dll <host> <port>   (then EP_API_URL=http://<host>:<port>/v1/chat/completions)
using System.Net;
using System.Security;
using System.Text;
using System.Text.Json;

var prefix = $"http://{(args.Length > 0 ? args[0] : "127.0.0.1")}:{(args.Length > 1 ? args[1] : "5099")}/";
using var listener = new HttpListener();
listener.Prefixes.Add(prefix);
listener.Start();
Console.WriteLine($"LLM stand-in listening on {prefix}v1/chat/completions");

while (true)
{
    var context = await listener.GetContextAsync();
    var response = context.Response;
    if (context.Request.HttpMethod != "POST" || context.Request.Url?.AbsolutePath != "/v1/chat/completions")
    {
        response.StatusCode = 404;
        response.Close();
        continue;
    }

    using var request = await JsonDocument.ParseAsync(context.Request.InputStream);
    var root = request.RootElement;
    var prompt = root.GetProperty("messages").EnumerateArray()
        .Last(m => m.GetProperty("role").GetString() == "user").GetProperty("content").GetString() ?? "";
    var maxTokens = root.TryGetProperty("max_tokens", out var max) ? max.GetInt32() : 256;

    var reply = prompt.Contains("SVG", StringComparison.OrdinalIgnoreCase) ? Svg(prompt) : Reply(prompt, maxTokens);
    var body = JsonSerializer.SerializeToUtf8Bytes(new
    {
        id = "chatcmpl-standin",
        @object = "chat.completion",
        model = root.TryGetProperty("model", out var model) ? model.GetString() : "",
        choices = new[] { new { index = 0, message = new { role = "assistant", content = reply }, finish_reason = "stop" } },
    });
    response.ContentType = "application/json";
    await response.OutputStream.WriteAsync(body);
    response.Close();
}

// The subject is what follows "for:" on the request's first line, else that whole line.
static string Svg(string prompt)
{
    var line = prompt.Split('\n')[0];
    var at = line.IndexOf("for:", StringComparison.OrdinalIgnoreCase);
    var subject = SecurityElement.Escape((at >= 0 ? line[(at + 4)..] : line).Trim());
    return "<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 400 300\" width=\"400\" height=\"300\">"
        + "<rect x=\"10\" y=\"10\" width=\"380\" height=\"280\" rx=\"16\" fill=\"#f4f4f4\" stroke=\"#333\"/>"
        + $"<text x=\"200\" y=\"155\" font-family=\"sans-serif\" font-size=\"24\" text-anchor=\"middle\">{subject}</text></svg>";
}

// The question is the request's first line; what follows it is the document text.
static string Reply(string prompt, int maxTokens)
{
    var lines = prompt.Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
    var text = new StringBuilder($"You asked: {lines.FirstOrDefault() ?? ""}");
    var document = string.Join(" ", lines.Skip(1)).Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (document.Length > 0) text.Append($" The text you gave begins: \"{string.Join(" ", document.Take(80))}\"");
    return string.Join(" ", text.ToString().Split(' ').Take(Math.Max(1, maxTokens)));
}
