/*
 * The kinds of plugin input: command line, Base64 or help.
 */
namespace Cyrovex.Plugin.Shared;

public enum PluginInputKind
{
  CommandLine = 0,
  Base64 = 1,
  Help = 2,
}
