/*
 * Applies a license file from the working directory when one exists, then hands the arguments to
 * PluginHost under the name html-to-pdf.
 */
using Cyrovex.HtmlToPdf;
using Cyrovex.Plugin.Shared;

namespace Cyrovex.HtmlToPdf;

internal class Program
{
    private static async Task<int> Main(string[] args)
    {
        if (File.Exists("./cyrovex.lic"))
            Cyrovex.License.Set(@"./cyrovex.lic");

        return await PluginHost.RunAsync<HtmlToPdfJobOptions>(
            args, "html-to-pdf", HtmlToPdfHandler.ExecuteAsync);
    }
}
