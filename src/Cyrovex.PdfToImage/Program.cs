using Cyrovex.PdfToImage;
using Cyrovex.Plugin.Shared;

// The licence file is optional and is looked up relative to the working directory.
if (File.Exists("./cyrovex.lic"))
    Cyrovex.License.Set("./cyrovex.lic");

return await PluginHost.RunAsync<PdfToImageJobOptions>(args, "pdf-to-image", PdfToImageHandler.ExecuteAsync);
