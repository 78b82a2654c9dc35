/*
 * Generates SVG files from a text query by prompting a chat-completion endpoint once per
 * iteration. ExecuteAsync builds each prompt from the query and a context hint, then hands it to
 * CallAiAsync. It writes each non-empty reply to a numbered file in outputDir and feeds that
 * reply's first 500 characters into the next prompt. It returns the written paths in iteration
 * order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Cyrovex.Entities.Llm;

namespace Cyrovex.SvgMaker
{
    public class SvgMakerService
    {
        public async Task<string[]> ExecuteAsync(string outputDir, string query, int maxIterations, string previousContext, CancellationToken ct)
        {
            var results = new List<string>();
            // The caller's context stays in each prompt until the first non-empty reply replaces
            // it.
            string contextHint = string.IsNullOrEmpty(previousContext) ? "" : "\nPrevious SVG context:\n" + previousContext;
            int i = 1;
            // If maxIterations is zero or less, the loop never runs and an empty array is
            // returned.
            while (i <= maxIterations)
            {
                string prompt = "Create a clean, valid SVG illustration (viewBox=\"0 0 400 300\") for: " + query + contextHint + "\n\nOutput ONLY the SVG XML.";
                string svg = await CallAiAsync(prompt, ct);
                // An empty reply writes no file and keeps the old hint, so file numbers can skip,
                // e.g. i1 and i3 only.
                if (!string.IsNullOrEmpty(svg))
                {
                    string svgFile = System.IO.Path.Combine(outputDir, $"SvgMaker_i{i}.svg");
                    await System.IO.File.WriteAllTextAsync(svgFile, svg, ct);
                    results.Add(svgFile);
                    contextHint = "\nPrevious iteration SVG:\n" + svg.Substring(0, Math.Min(500, svg.Length));
                }
                i++;
            }
            return results.ToArray();
        }

        private static async Task<string> CallAiAsync(string prompt, CancellationToken ct)
        {
            using var http = new HttpClient();
            var cred = LlmOwnerResolver.Resolve(LlmOwner.Ep);
            var apiUrl = cred.ApiUrl ?? "https://llm.service.example/v1/chat/completions";
            var token = cred.Token ?? "";
            http.DefaultRequestHeaders.Add("Authorization", "Bearer " + token);

            var body = new { model = "gpt-oss", messages = new[] { new { role = "user", content = prompt } }, max_tokens = 2048 };
            var resp = await http.PostAsJsonAsync(apiUrl, body, ct);
            // A failing status throws out of ExecuteAsync, and the paths collected so far are not
            // returned.
            resp.EnsureSuccessStatusCode();
            var json = await resp.Content.ReadFromJsonAsync<JsonDocument>(ct);
            // A null document or null content gives "", which ExecuteAsync skips.
            return json?.RootElement.GetProperty("choices")[0].GetProperty("message").GetProperty("content").GetString() ?? "";
        }
    }
}
