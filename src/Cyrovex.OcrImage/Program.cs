/*
 * Runs the ocr-image handler with no license step and returns its exit code.
 */
using Cyrovex.OcrImage;
using Cyrovex.Plugin.Shared;

return await PluginHost.RunAsync<OcrImageJobOptions>(args, "ocr-image", OcrImageHandler.ExecuteAsync);
