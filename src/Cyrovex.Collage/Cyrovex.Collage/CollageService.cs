/*
 * Turns a list of image paths into a PDF. It writes an HTML page of image tables to a temporary
 * file beside the output, then passes both paths to PdfConverter. Images are split into pages of
 * at most maxPerPage, and each page is laid out as a near-square grid.
 */
using Cyrovex;
using System.Net;
using System.Text;

namespace Cyrovex.Collage;

public class CollageService
{
    public string Execute(string[] imageFiles, string outputDir, string pageSize, string title, int maxPerPage)
    {
        var outputFile = Path.Combine(outputDir, "collage.pdf");
        var tempHtmlFile = Path.Combine(outputDir, "collage_tmp.html");

        try
        {
            var html = BuildHtml(imageFiles, title, maxPerPage);
            File.WriteAllText(tempHtmlFile, html);

            var options = new HtmlToPdfOptions();
            options.AddInput(new FileDataSource(tempHtmlFile));
            options.AddOutput(new FileDataSource(outputFile));
            PdfConverter.Convert(options);
        }
        finally
        {
            // The temporary HTML is removed whether or not conversion succeeds; a conversion
            // exception still reaches the caller.
            if (File.Exists(tempHtmlFile)) File.Delete(tempHtmlFile);
        }

        return outputFile;
    }

    private static string BuildHtml(string[] imageFiles, string title, int maxPerPage)
    {
        // A limit below 1 becomes the whole list, so all images share one page; the floor of 1
        // keeps the loop step positive even for an empty list.
        if (maxPerPage < 1) maxPerPage = Math.Max(1, imageFiles.Length);

        var sb = new StringBuilder();
        sb.Append("<!DOCTYPE html><html><head><meta charset=\"utf-8\"/>");
        sb.Append("<style>body{margin:0;padding:8px;font-family:Arial,sans-serif}");
        sb.Append("table{width:100%;table-layout:fixed}td{padding:4px}</style>");
        sb.Append("</head><body>");

        if (!string.IsNullOrEmpty(title))
            sb.Append($"<h1 style=\"text-align:center\">{WebUtility.HtmlEncode(title)}</h1>");

        for (int i = 0; i < imageFiles.Length; i += maxPerPage)
        {
            var batch = imageFiles.Skip(i).Take(maxPerPage).ToArray();
            // Columns are the rounded-up square root of the batch size: 6 images give 3 columns
            // and 2 rows, while 5 give 3 columns with one empty trailing cell.
            int cols = (int)Math.Ceiling(Math.Sqrt(batch.Length));

            sb.Append("<div style=\"page-break-after:always\"><table>");
            for (int row = 0; row * cols < batch.Length; row++)
            {
                sb.Append("<tr>");
                for (int col = 0; col < cols; col++)
                {
                    int idx = row * cols + col;
                    sb.Append("<td>");
                    if (idx < batch.Length)
                        sb.Append($"<img src=\"{batch[idx].Replace("\\", "/")}\" style=\"width:100%;height:auto\" />");
                    sb.Append("</td>");
                }
                sb.Append("</tr>");
            }
            sb.Append("</table></div>");
        }

        sb.Append("</body></html>");
        return sb.ToString();
    }
}
