/*
 * Marks a writable public property as a command-line option; with no Name, PluginInput derives a
 * kebab-case name from the property name.
 */
using System;

namespace Cyrovex.Plugin.Shared;

[AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
public sealed class CliOptionAttribute : Attribute
{
    public CliOptionAttribute(string name = null)
    {
        Name = name;
    }

    public string Name { get; }
    public string Alias { get; set; }
    public bool Required { get; set; }
    public string Help { get; set; }
}
