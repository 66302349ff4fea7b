using GameLauncher.Contracts.Signing;

namespace GameLauncher.Modules.Admin.Signing;

/// <summary>
/// Un contenu signé publié (version en ligne, catalogue, formulaires, maintenance), vérifié avec le
/// trousseau publié et avec le trousseau proposé.
/// </summary>
public sealed class SignedContentItem
{
    public SignedContentItem(string title, string kind, string id, string digest, ContentSignature? signature,
        string? signerName, KeyringDocument? published, KeyringDocument proposed, string fixHint, string emptyText)
    {
        Title = title;
        FixHint = fixHint;
        // Rien de publié : rien à signer, donc rien à casser.
        if (string.IsNullOrEmpty(digest))
        {
            IsValid = true;
            StatusText = emptyText;
            AfterText = "";
            return;
        }

        var now = published is null
            ? ContentCheck.Fail("aucun trousseau publié")
            : ContentSigning.Verify(kind, id, digest, signature, published);
        IsValid = now.Valid;
        StatusText = now.Valid
            ? "Valide : " + now.Reason + "."
            : "Refusé en mode « require » : " + now.Reason + (signature is not null && signerName is not null ? " (signé par " + signerName + ")." : ".");

        var after = ContentSigning.Verify(kind, id, digest, signature, proposed);
        WillBreak = !after.Valid;
        AfterText = after.Valid
            ? "Toujours valide avec le trousseau proposé."
            : "Avec le trousseau proposé : " + after.Reason + ".";
    }

    private SignedContentItem(string title, string message)
    {
        Title = title;
        StatusText = message;
        AfterText = "";
        FixHint = "";
        IsFailed = true;
    }

    /// <summary>Le fichier du serveur est illisible : il ne peut pas être vérifié.</summary>
    public static SignedContentItem Failed(string title, string message) => new(title, message);

    public string Title { get; }

    /// <summary>Verdict avec le trousseau publié.</summary>
    public string StatusText { get; }

    /// <summary>Verdict avec le trousseau proposé.</summary>
    public string AfterText { get; }

    /// <summary>Accepté par les launchers avec le trousseau publié (ou rien à vérifier).</summary>
    public bool IsValid { get; }

    public bool IsFailed { get; }

    /// <summary>Serait refusé par les launchers en mode « require » avec le trousseau proposé.</summary>
    public bool WillBreak { get; }

    /// <summary>Comment le signer de nouveau.</summary>
    public string FixHint { get; }
}
