using System.IO;
using System.Threading.Tasks;
using Cyrovex.Plugin.Shared;
using Cyrovex.SvgMaker;

internal class Program
{
    /// <summary>
    /// The license path is relative to the working directory. RunAsync's result becomes the process
    /// exit code.
    /// </summary>
    private static async Task<int> Main(string[] args)
    {
        // Лицензия библиотеки подхватывается, если файл лежит рядом с процессом.
        if (File.Exists("./cyrovex.lic"))
            Cyrovex.License.Set("./cyrovex.lic");

        return await PluginHost.RunAsync<SvgMakerJobOptions>(args, "svg-maker", SvgMakerHandler.ExecuteAsync);
    }
}
