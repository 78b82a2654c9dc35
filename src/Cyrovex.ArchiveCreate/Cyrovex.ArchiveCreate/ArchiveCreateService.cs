/*
 * Packs a list of files into one archive in the output folder, either a zip through
 * System.IO.Compression or a gzip-compressed tar stream written by hand. Execute picks the
 * extension and branch from the format, checks that the path stays inside the output folder,
 * writes the archive and returns its full path. Entries are named by file name alone.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using Cyrovex.OptionsShared.Models.Response;

namespace Cyrovex.ArchiveCreate{
    public class ArchiveCreateService 
    {
        /// <summary>
        /// Creates archive with given format (zip/tar)
        /// </summary>
        public string Execute(string[] inputFiles, string outputDir, string outputName, string format)
        {
            // Only "tar" in any letter case selects tar: "TAR" gives ".tar.gz", while "zip", "7z"
            // or "" all give ".zip".
            var extension = format.ToLowerInvariant() == "tar" ? ".tar.gz" : ".zip";
            var outputFile = Path.Combine(outputDir, outputName + extension);
            // With outputDir "/out/t1", an outputName of "../x" resolves to "/out/x.zip", which
            // lacks the "/out/t1/" prefix and is rejected; a rooted outputName makes Path.Combine
            // return it unchanged and is checked the same way.
            if (!IsInsideDirectory(outputDir, outputFile))
            {
                throw new ArgumentException("Output name must be a file name inside the output folder.", nameof(outputName));
            }

            if (format.ToLowerInvariant() == "tar")
            {
                CreateTarGz(inputFiles, outputFile);
            }
            else
            {
                // Create mode does not open an existing file, so a rerun with the same name fails
                // here; disposing the archive when this block ends writes the zip directory before
                // the path is returned.
                using var archive = ZipFile.Open(outputFile, ZipArchiveMode.Create);
                foreach (var file in inputFiles)
                {
                    var entryName = Path.GetFileName(file);
                    archive.CreateEntryFromFile(file, entryName, CompressionLevel.Optimal);
                }
            }

            return outputFile;
        }

        private static bool IsInsideDirectory(string directory, string path)
        {
            var root = Path.GetFullPath(string.IsNullOrEmpty(directory) ? "." : directory);
            if (!root.EndsWith(Path.DirectorySeparatorChar)) root += Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(root, StringComparison.Ordinal);
        }

        private static void CreateTarGz(string[] files, string outputFile)
        {
            using var fs = File.Create(outputFile);
            using var gzip = new GZipStream(fs, CompressionMode.Compress);

            foreach (var file in files)
            {
                // Simplified tar writing
                var fileName = Path.GetFileName(file);
                var bytes = File.ReadAllBytes(file);

                // Write minimal tar header
                var header = new byte[512];
                var nameBytes = Encoding.ASCII.GetBytes(fileName);
                Array.Copy(nameBytes, header, Math.Min(nameBytes.Length, 100));

                // File size at offset 124 (11 octal digits + space)
                var sizeBytes = Encoding.ASCII.GetBytes(Convert.ToString(bytes.Length, 8).PadLeft(11, '0') + " ");
                // A 1000-byte file gives octal "1750", padded to "00000001750 ", which fills the
                // 12 bytes from offset 124.
                Array.Copy(sizeBytes, 0, header, 124, sizeBytes.Length);

                // Typeflag '0' (regular file) at offset 156
                header[156] = (byte)'0';

                // Checksum at offset 148, summed with the field as spaces, written in octal
                for (var i = 148; i < 156; i++) header[i] = (byte)' ';
                var checksum = header.Sum(b => (int)b);
                var checksumBytes = Encoding.ASCII.GetBytes(Convert.ToString(checksum, 8).PadLeft(6, '0') + "\0 ");
                Array.Copy(checksumBytes, 0, header, 148, checksumBytes.Length);

                gzip.Write(header, 0, 512);
                gzip.Write(bytes, 0, bytes.Length);

                // Padding to 512-byte boundary
                var padding = 512 - (bytes.Length % 512);
                // A 1000-byte file needs 24 bytes of padding; a size that is a multiple of 512,
                // including 0, gives 512, so nothing is written.
                if (padding < 512) gzip.Write(new byte[padding], 0, padding);
            }

            // Two empty 512-byte blocks mark end of archive
            gzip.Write(new byte[1024], 0, 1024);
        }
    }
}
