namespace GameLauncher.Contracts.Signing;

// Trousseau signé : la liste des clés AUTORISÉES à signer du contenu.
public sealed record KeyringDocument
{
    public const string FormatName = "gamelauncher-keyring";
    public const int CurrentVersion = 1;

    public string Format { get; init; } = FormatName;
    public int Version { get; init; } = CurrentVersion;
    /// <summary>
    /// Sequence is carried so a newer keyring can be told from an older one.
    /// </summary>
    public long Sequence { get; init; }
    public DateTimeOffset IssuedAt { get; init; }
    public List<KeyringKey> Keys { get; init; } = new();
    /// <summary>
    /// Left null until deserialized; a keyring read without a signature keeps null here.
    /// </summary>
    public KeyringSignature Signature { get; init; } = null!;
}
