namespace GameLauncher.Modules.Feedback;

/// <summary>Resultat de la capture d'ecran : les octets a joindre, ou la raison de l'absence.</summary>
public sealed record ScreenshotResult(byte[]? Bytes, string? Name, string? Error)
{
    /// <summary>
    /// Builds a result with no bytes; the name is kept so the refusal can still say which file it
    /// concerns.
    /// </summary>
    public static ScreenshotResult Refused(string? name, string error) =>
        new(null, name, error);
}
