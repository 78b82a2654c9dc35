/*
 * An explicit Main blocks on RunAsync, which applies the license file if present and returns the
 * pdf-saveas host's exit code.
 */
using Cyrovex.Plugin.Shared;

internal class Program
{
    static int Main(string[] args) => RunAsync(args).GetAwaiter().GetResult();

    static async Task<int> RunAsync(string[] args)
    {
        if (File.Exists("./cyrovex.lic"))
            Cyrovex.License.Set("./cyrovex.lic");

        return await PluginHost.RunAsync<Cyrovex.PdfSaveAs.PdfSaveAsJobOptions>(args, "pdf-saveas", Cyrovex.PdfSaveAs.PdfSaveAsHandler.ExecuteAsync);
    }
}
