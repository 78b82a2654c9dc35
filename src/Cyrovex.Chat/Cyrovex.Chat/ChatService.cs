/*
 * Answers a query by sending it to a chat-completions endpoint, with text from a PDF in the input
 * folder added as context, and writes the reply to a file. ExecuteAsync gets that text through
 * ExtractText and resolves the endpoint and token. It then posts the messages, saves the first
 * choice's content as chat_response.txt in outputDir and returns that file's path.
 */
using Cyrovex.Entities.Llm;
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Cyrovex.Chat;

public class ChatService
{
    public async Task<string> ExecuteAsync(
        string inputDir,
        string outputDir,
        string query,
        string systemMessage,
        int maxTokens,
        CancellationToken ct)
    {
        var context = "";
        // Only the first match is used, and GetFiles gives no guaranteed order, so with several
        // PDFs the choice can vary.
        var files = Directory.GetFiles(inputDir, "*.pdf");
        if (files.Length > 0)
        {
            var text = ExtractText(files[0]);
            // Caps the context at 4000 characters plus an ellipsis, so 10,000 characters become
            // 4003.
            if (text.Length > 4000)
                text = text.Substring(0, 4000) + "...";
            context = $"\n\nDocument context:\n{text}";
        }

        var llmCreds = LlmOwnerResolver.Resolve(LlmOwner.Ep);
        // Falls back to a fixed URL, and to an empty bearer token, when the resolver leaves these
        // null.
        var apiUrl = llmCreds.ApiUrl ?? "https://llm.chatservice.example/v1/chat/completions";
        var token = llmCreds.Token ?? "";

        var messages = new System.Collections.Generic.List<object>();
        if (!string.IsNullOrEmpty(systemMessage))
            messages.Add(new { role = "system", content = systemMessage });
        messages.Add(new { role = "user", content = query + context });

        var request = new
        {
            model = "gpt-oss",
            messages = messages,
            max_tokens = maxTokens
        };

        using var client = new HttpClient();
        client.DefaultRequestHeaders.Add("Authorization", $"Bearer {token}");

        var response = await client.PostAsJsonAsync(apiUrl, request, ct);
        // Throws on a non-success status before any parsing.
        response.EnsureSuccessStatusCode();

        var result = await response.Content.ReadFromJsonAsync<JsonDocument>(ct)
            ?? throw new Exception("Empty AI response");
        // Missing properties or an empty choices array throw here, while null content gives an
        // empty file.
        var content = result.RootElement.GetProperty("choices")[0].GetProperty("message")
            .GetProperty("content").GetString() ?? "";

        var outputFile = Path.Combine(outputDir, "chat_response.txt");
        await File.WriteAllTextAsync(outputFile, content, ct);

        return outputFile;
    }

    private static string ExtractText(string pdfFile)
    {
        try
        {
            var extractOptions = new ExtractTextOptions(TextFormattingMode.Normal);
            extractOptions.AddInput(new FileDataSource(pdfFile));
            var results = PdfExtractor.Extract(extractOptions);
            return string.Join("\n", results.ResultCollection.Select(r => r.Data as string ?? ""));
        }
        catch
        {
            // Any extraction failure gives empty text, so the query still carries an empty context
            // section.
            return "";
        }
    }
}
