namespace Cyrovex.Plugin.Shared;

/// <summary>Marks a JobOptions property as bindable from a --option on the command line.</summary>
[AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
public sealed class CliOptionAttribute : Attribute
{
    /// <summary>
    /// The name is optional and may be null.
    /// </summary>
    public CliOptionAttribute(string? name = null)
    {
        Name = name;
    }

    public string? Name { get; }

    public string? Alias { get; set; }

    public bool Required { get; set; }

    public string? Help { get; set; }
}
