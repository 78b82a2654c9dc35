/*
 * Runs an assembly analysis chosen by command. It takes the first DLL in the input directory or,
 * if there is none, one extracted from a downloaded NuGet package. When AssemblyChat.dll exists it
 * is launched through the dotnet host and its standard output is saved. Without that binary, the
 * service reflects over the DLL's exported types itself. A chat run may go ahead with no DLL when
 * the output directory already holds .puml files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Cyrovex.AssemblyChat;

public class AssemblyChatService
{
    public async Task<string[]> ExecuteAsync(string inputDir, string outputDir, string command, string query, string nugetPackage, string nugetVersion, bool generateSvg, int? alt, CancellationToken ct)
    {
        var results = new List<string>();
        var dllFile = Directory.GetFiles(inputDir, "*.dll", SearchOption.TopDirectoryOnly).FirstOrDefault();

        // NuGet is tried only when no DLL was found, a package name was given, and this is not a
        // chat run over existing .puml output.
        if (dllFile == null && !(command == "chat" && Directory.Exists(outputDir) && Directory.GetFiles(outputDir, "*.puml", SearchOption.TopDirectoryOnly).Length > 0) && !string.IsNullOrEmpty(nugetPackage))
        {
            dllFile = await DownloadNuGetDllAsync(nugetPackage, nugetVersion ?? "latest", outputDir, ct);
        }

        // A missing DLL is fatal unless chat can work from .puml files already in the output
        // directory, in which case dllFile stays null.
        if (dllFile == null && !(command == "chat" && Directory.Exists(outputDir) && Directory.GetFiles(outputDir, "*.puml", SearchOption.TopDirectoryOnly).Length > 0))
        {
            throw new InvalidOperationException("No DLL file found and no NuGet package specified");
        }

        // Resolved against the process's current directory, not the input or output directory.
        var binPath = Path.GetFullPath("AssemblyChat.dll");
        if (File.Exists(binPath))
        {
            var scanArgs = new List<string> { binPath, "scan", dllFile ?? "", "--output", outputDir };
            if (generateSvg) scanArgs.Add("--svg");

            var chatArgs = new List<string> { binPath, "chat", outputDir, "--question", query, "--format", "markdown" };
            if (alt != null) chatArgs.AddRange(new[] { "--alt", alt.Value.ToString() });

            // Any command other than stats or chat, unknown ones included, runs scan.
            var cmd = command switch
            {
                "stats" => new List<string> { binPath, "stats", dllFile ?? "" },
                "chat" => chatArgs,
                _ => scanArgs
            };
            // ArgumentList passes each argument separately, so paths and the query need no
            // quoting.
            var psi = new ProcessStartInfo { FileName = "dotnet", RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = outputDir };
            foreach (var arg in cmd)
                psi.ArgumentList.Add(arg);
            using var proc = Process.Start(psi);
            // Cancellation kills the whole process tree, so the awaits below stop waiting on a
            // running child.
            using var killOnCancel = ct.Register(() => proc.Kill(true));
            // Stderr is drained alongside stdout, because reading them one after the other could
            // stall if the child filled the unread pipe.
            var stderr = proc.StandardError.ReadToEndAsync(ct);
            var stdout = await proc.StandardOutput.ReadToEndAsync(ct);
            await proc.WaitForExitAsync(ct);
            if (proc.ExitCode != 0)
                throw new InvalidOperationException($"AssemblyChat {command} failed (exit {proc.ExitCode}): {await stderr}");
            
            // For example, the command stats writes assembly_stats.txt in outputDir.
            var outFile = Path.Combine(outputDir, $"assembly_{command}.txt");
            await File.WriteAllTextAsync(outFile, stdout, ct);
            results.Add(outFile);

            var altFile = Path.Combine(outputDir, "alternatives.json");
            if (command == "chat" && File.Exists(altFile))
                results.Add(altFile);
        }
        else
        {
            // This branch has no .puml shortcut, so a null DLL fails here.
            if (dllFile == null)
            {
                throw new InvalidOperationException("No DLL file found and no NuGet package specified");
            }
            var outFile = Path.Combine(outputDir, "assembly_scan.txt");
            // Loads the assembly into this process and counts the public methods of each exported
            // type, inherited ones included.
            var assembly = System.Reflection.Assembly.LoadFrom(dllFile);
            var types = assembly.GetExportedTypes();
            var content = string.Join("\n", types.Select(t => $"{t.FullName}: {t.GetMethods().Length} methods"));
            await File.WriteAllTextAsync(outFile, content, ct);
            results.Add(outFile);
        }
        return results.ToArray();
    }

    /// <summary>
    /// Returns the extracted DLL path, or null when no .dll entry sits under a lib/ path; any
    /// failure is rethrown as an error naming the package and version.
    /// </summary>
    private static async Task<string?> DownloadNuGetDllAsync(string package, string version, string outputDir, CancellationToken ct)
    {
        try
        {
            const string versionsApiUrl = "https://api.nuget.org/v3-flatcontainer/{0}/index.json";
            var verUrl = version == "latest" ? string.Format(versionsApiUrl, package.ToLower()) : null;
            if (verUrl != null)
            {
                using var client = new HttpClient();
                var json = await client.GetStringAsync(verUrl, ct);
                using var doc = JsonDocument.Parse(json);
                var versions = doc.RootElement.GetProperty("versions");
                // The last entry of the versions array is taken as the latest version.
                version = versions.EnumerateArray().Last().GetString()!;
            }

            using var http = new HttpClient();
            // The flat-container path uses the lowercased id, so package Foo at version 1.2.0
            // gives foo/1.2.0/foo.1.2.0.nupkg.
            var url = $"https://api.nuget.org/v3-flatcontainer/{package.ToLower()}/{version}/{package.ToLower()}.{version}.nupkg";
            var bytes = await http.GetByteArrayAsync(url, ct);
            var nupkgPath = Path.Combine(outputDir, $"{package}.nupkg");
            await File.WriteAllBytesAsync(nupkgPath, bytes, ct);
            using var archive = ZipFile.OpenRead(nupkgPath);
            // Only the first matching entry is extracted, so with several target folders the one
            // chosen depends on archive order.
            var entry = archive.Entries.FirstOrDefault(e => e.Name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) && e.FullName.Contains("lib/"));
            if (entry != null)
            {
                var dllPath = Path.Combine(outputDir, entry.Name);
                using var stream = entry.Open();
                using var fs = File.Create(dllPath);
                stream.CopyTo(fs);
                return dllPath;
            }
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"NuGet package {package} {version} could not be downloaded: {ex.Message}", ex);
        }
        return null;
    }
}
