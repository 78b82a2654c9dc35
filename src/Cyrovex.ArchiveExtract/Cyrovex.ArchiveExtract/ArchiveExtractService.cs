/*
 * Unpacks each given archive into one output folder and returns only the files that appeared there
 * during the call. A .zip without a password goes through System.IO.Compression. Every other case,
 * including a .zip with a password, goes through SharpCompress.
 */
using SharpCompress.Archives;

namespace Cyrovex.ArchiveExtract;

public class ArchiveExtractService
{
    public string[] Execute(string[] archiveFiles, string outputDir, string? password)
    {
        // This snapshot is what limits the result to new paths. A file that already existed and is
        // overwritten in place keeps its path, so it is not returned.
        var beforeFiles = new HashSet<string>(Directory.GetFiles(outputDir, "*", SearchOption.AllDirectories));
        foreach (var archivePath in archiveFiles)
        {
            var ext = Path.GetExtension(archivePath).ToLowerInvariant();
            switch (ext)
            {
                case ".zip" when string.IsNullOrEmpty(password):
                    System.IO.Compression.ZipFile.ExtractToDirectory(archivePath, outputDir, overwriteFiles: true);
                    break;
                default:
                {
                    var readerOptions = new SharpCompress.Readers.ReaderOptions();
                    if (!string.IsNullOrEmpty(password))
                    {
                        readerOptions = readerOptions with { Password = password };
                    }

                    using var archive = SharpCompress.Archives.ArchiveFactory.OpenArchive(archivePath, readerOptions);
                    foreach (var entry in archive.Entries.Where(e => !e.IsDirectory))
                    {
                        // ExtractFullPath = false drops the entry's folders. Entries with the same
                        // name in different folders therefore land on one path, and the last one
                        // written wins.
                        entry.WriteToDirectory(outputDir, new SharpCompress.Common.ExtractionOptions
                        {
                            ExtractFullPath = false,
                            Overwrite = true,
                        });
                    }

                    break;
                }
            }
        }

        return Directory.GetFiles(outputDir, "*", SearchOption.AllDirectories)
            .Where(f => !beforeFiles.Contains(f))
            .ToArray();
    }
}
