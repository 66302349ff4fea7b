namespace GameLauncher.ApiClient;

/// <summary>
/// Zero-byte marker for responses that don't have a body.
/// </summary>
public sealed class NoContent
{
    /// <summary>
    /// Private constructor keeps Value the only instance, so reference equality identifies it.
    /// </summary>
    private NoContent() { }

    /// <summary>The single shared instance. Treat as a singleton marker.</summary>
    public static readonly NoContent Value = new();
}
