/*
 * Converts each input PDF into image files in one chosen format and returns the paths of the
 * images produced. Execute loops over the inputs and builds converter options for the format,
 * using the shared resolution and a page list from BuildPageList. It then runs
 * PdfConverter.Convert and gathers the output paths through CollectFiles.
 */
using Cyrovex;
using Cyrovex.OptionsShared.Models.Response;

namespace Cyrovex.PdfToImage;

public class PdfToImageService
{
    public string[] Execute(
        string[] inputFiles,
        string outputDir,
        string outputFormat,   // "png" | "jpeg" | "tiff"
        int resolution,
        int firstPage,
        int lastPage)
    {
        var outputs = new List<string>();
        // Lower-cased once so that inputs such as "PNG" or "Tiff" still match the cases below.
        var fmt = outputFormat.ToLowerInvariant();

        foreach (var inputFile in inputFiles)
        {
            var pageList = BuildPageList(firstPage, lastPage);

            switch (fmt)
            {
                case "png":
                    var pngOpts = new PdfToPngOptions { OutputResolution = resolution };
                    if (pageList != null) pngOpts.PageList = pageList;
                    pngOpts.AddInput(new FileDataSource(inputFile));
                    pngOpts.AddOutput(new DirectoryDataSource(outputDir));
                    outputs.AddRange(CollectFiles(PdfConverter.Convert(pngOpts)));
                    break;

                case "tiff" or "tif":
                    var tiffOpts = new PdfToTiffOptions { OutputResolution = resolution };
                    if (pageList != null) tiffOpts.PageList = pageList;
                    tiffOpts.AddInput(new FileDataSource(inputFile));
                    tiffOpts.AddOutput(new DirectoryDataSource(outputDir));
                    outputs.AddRange(CollectFiles(PdfConverter.Convert(tiffOpts)));
                    break;

                // Any format not matched above, including "jpeg" or a misspelling, produces JPEG
                // at quality 90.
                default:
                    var jpegOpts = new PdfToJpegOptions { OutputResolution = resolution, Quality = 90 };
                    if (pageList != null) jpegOpts.PageList = pageList;
                    jpegOpts.AddInput(new FileDataSource(inputFile));
                    jpegOpts.AddOutput(new DirectoryDataSource(outputDir));
                    outputs.AddRange(CollectFiles(PdfConverter.Convert(jpegOpts)));
                    break;
            }
        }

        return outputs.ToArray();
    }

    private static List<int>? BuildPageList(int firstPage, int lastPage)
    {
        // Returning null leaves the page list on the options unset; for example, first 0 and last
        // 0 give null.
        if (firstPage <= 1 && lastPage <= 0)
            return null;

        var pages = new List<int>();
        var first = Math.Max(1, firstPage);
        // A last page of zero or less means 9999. For example, first 3 and last 0 give pages 3 to
        // 9999, first 0 and last 5 give pages 1 to 5, and first 6 and last 2 give an empty list.
        var last = lastPage > 0 ? lastPage : 9999;
        for (int p = first; p <= last; p++)
            pages.Add(p);
        return pages;
    }

    /// <summary>
    /// Keeps only file results, and drops any path that does not exist on disk.
    /// </summary>
    private static IEnumerable<string> CollectFiles(ResultContainer res) =>
        res.ResultCollection
            .Where(r => r.IsFile)
            .Select(r => r.ToFile().ToString())
            .Where(File.Exists);
}
