/*
 * Runs HtmlConverter.Process on one input file path and one output file path with the Pdf save
 * type. It then writes each result's string, stream and file flags to stdout, joined by '|'.
 */
using System.Linq;

namespace Cyrovex.HtmlToPdf;

public class HtmlToPdfService
{
    public void Execute(string inputFile, string outputFile)
    {
        var options = new PdfToHtmlOptions(PdfToHtmlOptions.SaveDataType.Pdf)
        {
            CloseInputStreams = true,
            CloseOutputStreams = true,
        };
        options.AddInput(new FileDataSource(inputFile));
        options.AddOutput(new FileDataSource(outputFile));

        var result = HtmlConverter.Process(options);
        System.Console.WriteLine(string.Join("|", result.ResultCollection.Select(
            r => $"string:{r.IsString}:stream:{r.IsStream}:file:{r.IsFile}")));
    }
}
