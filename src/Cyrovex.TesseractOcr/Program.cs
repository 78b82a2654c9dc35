/*
 * Runs the OCR handler through the plugin host and returns its exit code.
 */
using Cyrovex.Plugin.Shared;
using Cyrovex.TesseractOcr;

return await PluginHost.RunAsync<TesseractOcrJobOptions>(args, "tesseract-ocr", TesseractOcrHandler.ExecuteAsync);
