/*
 * Applies the license file if present, then returns the resume host's exit code.
 */
using Cyrovex.Plugin.Shared;
using Cyrovex.Resume;

if (File.Exists("./cyrovex.lic"))
    Cyrovex.License.Set("./cyrovex.lic");

return await PluginHost.RunAsync<ResumeJobOptions>(args, "resume", ResumeHandler.ExecuteAsync);
