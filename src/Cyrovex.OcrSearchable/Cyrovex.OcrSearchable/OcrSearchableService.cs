/*
 * Turns a PDF into a text-searchable PDF. Its pages are rendered as JPEG files in a fresh
 * temporary folder, and tesseract runs once per image to write a one-page PDF with a text layer.
 * Those page PDFs are then copied or merged into one output file. The temporary folder is removed
 * in the finally block whether or not a step throws.
 */
using System.Diagnostics;

namespace Cyrovex.OcrSearchable;

public class OcrSearchableService
{
    public string Execute(string inputFile, string outputDir, string language, bool removeScannedImages)
    {
        string baseName = Path.GetFileNameWithoutExtension(inputFile);
        // A new GUID-named folder per call keeps concurrent calls from sharing page images.
        string tempDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        Directory.CreateDirectory(tempDir);

        try
        {
            var jpgOptions = new PdfToJpegOptions();
            jpgOptions.AddInput(new FileDataSource(inputFile));
            jpgOptions.AddOutput(new DirectoryDataSource(tempDir));
            PdfConverter.Convert(jpgOptions);

            // Sorting compares file names as text, so page order holds only if the names sort that
            // way; for example, page10.jpg would sort before page2.jpg.
            string[] pages = Directory.GetFiles(tempDir, "*.jpg")
                .OrderBy(f => f)
                .ToArray();

            if (pages.Length == 0)
                throw new InvalidOperationException("No pages found in PDF");

            var pdfParts = new List<string>();
            foreach (string img in pages)
            {
                string outBase = Path.Combine(tempDir, Path.GetFileNameWithoutExtension(img) + "_ocr");
                RunTesseractPdf(img, outBase, language);
                string outPdf = outBase + ".pdf";
                // Pages for which tesseract wrote no PDF are skipped; the method throws only when
                // none were produced.
                if (File.Exists(outPdf))
                    pdfParts.Add(outPdf);
            }

            if (pdfParts.Count == 0)
                throw new InvalidOperationException("Tesseract produced no output");

            string finalPath = Path.Combine(outputDir, baseName + "_ocr.pdf");
            // A single page needs no merge, so it is copied, overwriting any existing file of the
            // same name.
            if (pdfParts.Count == 1)
            {
                File.Copy(pdfParts[0], finalPath, true);
            }
            else
            {
                var mergeOptions = new MergeOptions();
                foreach (string part in pdfParts)
                    mergeOptions.AddInput(new FileDataSource(part));
                mergeOptions.AddOutput(new FileDataSource(finalPath));
                PdfManager.Merge(mergeOptions);
            }

            return finalPath;
        }
        finally
        {
            // Cleanup errors are swallowed so they cannot replace the result or an exception
            // already in flight.
            try { Directory.Delete(tempDir, true); } catch { }
        }
    }

    private static void RunTesseractPdf(string imgFile, string outputBase, string language)
    {
        // The trailing pdf config makes tesseract write outputBase plus .pdf, and OMP_THREAD_LIMIT
        // set to 1 keeps it to one thread.
        var psi = new ProcessStartInfo
        {
            FileName = "tesseract",
            ArgumentList = { imgFile, outputBase, "--oem", "1", "-l", language, "pdf" },
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            Environment = { ["OMP_THREAD_LIMIT"] = "1" }
        };
        using var p = Process.Start(psi) ?? throw new InvalidOperationException("Failed to start tesseract");
        // stderr is read asynchronously while stdout is drained, so neither full pipe can block
        // the child process.
        var stderrTask = p.StandardError.ReadToEndAsync();
        p.StandardOutput.ReadToEnd();
        stderrTask.Wait();
        p.WaitForExit();
        if (p.ExitCode != 0)
            throw new InvalidOperationException($"tesseract exited {p.ExitCode} on {Path.GetFileName(imgFile)}: {stderrTask.Result}");
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch { }
    }
}
