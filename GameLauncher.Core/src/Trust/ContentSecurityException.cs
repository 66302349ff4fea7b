namespace GameLauncher.Core.Trust;

/// <summary>Contenu refusé parce que sa signature n'est pas vérifiée (contentSigning « require »).</summary>
public sealed class ContentSecurityException : Exception
{
    public ContentSecurityException(string message) : base(message) { }
}
