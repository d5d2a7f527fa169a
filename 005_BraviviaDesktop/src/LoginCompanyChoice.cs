namespace Bravivia.Desktop;

/// <summary>One login-location choice. Path identifies the database; only the name is displayed.</summary>
internal sealed record LoginCompanyChoice(string Path, string Name)
{
    /// <summary>
    /// Lists and combo boxes display the name only, keeping the path out of view.
    /// </summary>
    public override string ToString() => Name;
}
