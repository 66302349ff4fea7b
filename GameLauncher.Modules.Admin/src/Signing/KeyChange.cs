namespace GameLauncher.Modules.Admin.Signing;

/// <summary>Ce qui a changé pour une clé.</summary>
public enum KeyChange
{
    /// <summary>
    /// No change for this key.
    /// </summary>
    None,
    Added,
    Removed,
    ScopesChanged,
}
