/*
 * Turns PDF resumes into an AI-written report file. Each PDF's text is extracted, joined and
 * capped, then placed in a prompt chosen by operation type with any job or industry context. The
 * prompt is posted to a chat-completions endpoint using the Ep owner's credentials, and the reply
 * is saved in the output directory, whose file path is returned.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Cyrovex.Entities.Llm;
namespace Cyrovex.Resume;
public class ResumeService
{
    public async Task<string> ExecuteAsync(
        string[] inputFiles,
        string outputDir,
        string operationType,   // compare | improve | analyze | industry
        string? jobDescUrl,
        string? jobDescText,
        string? targetIndustry,
        CancellationToken ct)
    {
        var texts = new List<string>();
        foreach (var pdf in inputFiles)
        {
            texts.Add(ExtractText(pdf));
        }
        var resumeText = string.Join("\n---\n", texts);
        // Caps the combined text: 7000 characters become the first 6000 plus "...", 6003 in all.
        if (resumeText.Length > 6000) resumeText = resumeText[..6000] + "...";

        // Pasted job text takes priority over the URL; with neither, the context is empty.
        var jobContext = jobDescText ?? (jobDescUrl != null ? $"Job URL: {jobDescUrl}" : "");
        var industryCtx = targetIndustry != null ? $"Target industry: {targetIndustry}" : "";

        // Unknown operation types fall back to a plain extraction prompt; "improve" mentions the
        // job only when context exists.
        string prompt = operationType switch
        {
            "compare" => $"Compare these resumes against the job description and rank them:\n\nResumes:\n{resumeText}\n\nJob:\n{jobContext}",
            "improve" => $"Suggest improvements for this resume{(string.IsNullOrEmpty(jobContext) ? "" : $" for job: {jobContext}")}:\n\n{resumeText}",
            "analyze" => $"Analyze this resume for red flags and strengths:\n\n{resumeText}",
            "industry" => $"Analyze how well this resume fits {industryCtx}:\n\n{resumeText}",
            _ => $"Extract and structure the key information from this resume:\n\n{resumeText}"
        };

        var result = await CallAiAsync(prompt, ct);

        // The file name depends only on the operation type, so a rerun of the same type overwrites
        // the earlier report.
        var outputFile = Path.Combine(outputDir, $"resume_{operationType}_report.txt");
        await File.WriteAllTextAsync(outputFile, result, ct);
        return outputFile;
    }

    private static string ExtractText(string pdfFile)
    {
        // Any extraction failure is rethrown as InvalidOperationException naming only the file,
        // with the original as inner exception.
        try
        {
            var opt = new ExtractTextOptions(TextFormattingMode.Raw);
            opt.AddInput(new FileDataSource(pdfFile));
            var result = PdfExtractor.Extract(opt);
            return string.Join("\n", result.ResultCollection.Select(r => r.Data as string ?? ""));
        }
        catch (Exception ex) { throw new InvalidOperationException($"Could not read {Path.GetFileName(pdfFile)}: {ex.Message}", ex); }
    }

    private static async Task<string> CallAiAsync(string prompt, CancellationToken ct)
    {
        var cred = LlmOwnerResolver.Resolve(LlmOwner.Ep);
        var apiUrl = cred.ApiUrl ?? "https://llm.example/v1/chat/completions";
        var apiKey = cred.Token ?? "";
        var request = new { model = "gpt-oss", messages = new[] { new { role = "user", content = prompt } }, max_tokens = 2048 };
        using var client = new HttpClient();
        client.DefaultRequestHeaders.Add("Authorization", $"Bearer {apiKey}");
        var response = await client.PostAsJsonAsync(apiUrl, request, ct);
        // A non-success status throws HttpRequestException before the body is read.
        response.EnsureSuccessStatusCode();
        var json = await response.Content.ReadFromJsonAsync<JsonDocument>(ct);
        // Returns an empty string if the body or content is null, but throws if "choices" is
        // missing or empty.
        return json?.RootElement.GetProperty("choices")[0].GetProperty("message").GetProperty("content").GetString() ?? "";
    }
}
