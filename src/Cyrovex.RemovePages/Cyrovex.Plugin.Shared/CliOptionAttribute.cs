namespace Cyrovex.Plugin.Shared;

/// <summary>
/// Marks a job options property as bindable from a <c>--option value</c> command line.
/// </summary>
[AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
public sealed class CliOptionAttribute : Attribute
{
    /// <summary>
    /// Initializes a new instance of the <see cref="CliOptionAttribute"/> class.
    /// </summary>
    /// <param name="name">The option name; when omitted the kebab-cased property name is used.</param>
    public CliOptionAttribute(string? name = null)
    {
        // A null name is kept as null; falling back to the kebab-cased property name is left to
        // whoever reads the attribute.
        Name = name;
    }

    /// <summary>
    /// Gets the option name.
    /// </summary>
    public string? Name { get; }

    /// <summary>
    /// Gets or sets an alternative option name.
    /// </summary>
    public string? Alias { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the option must be given.
    /// </summary>
    public bool Required { get; set; }

    /// <summary>
    /// Gets or sets the help text shown for the option.
    /// </summary>
    public string? Help { get; set; }
}
