/*
 * Kinds of plugin input: command line, Base64, or a help request.
 */
namespace Cyrovex.Plugin.Shared;
public enum PluginInputKind { CommandLine, Base64, Help }
