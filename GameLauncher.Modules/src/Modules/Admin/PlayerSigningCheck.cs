using GameLauncher.Contracts.Security;
using GameLauncher.Contracts.Signing;
using GameLauncher.Core.Trust;

namespace GameLauncher.Modules.Admin;

/// <summary>
/// Contrôle, avant une publication, que le trousseau utilisé par les launchers des joueurs autorise
/// la clé de ce poste à signer ce type de contenu.
/// </summary>
public sealed class PlayerSigningCheck
{
    private readonly Func<CancellationToken, Task<KeyringDocument?>> _keyring;
    private readonly ContentSigningMode _mode;

    /// <param name="keyring">Trousseau vu par les launchers (par exemple <c>ContentTrustService.GetKeyringAsync</c>).</param>
    /// <param name="mode">Mode de vérification des launchers.</param>
    public PlayerSigningCheck(Func<CancellationToken, Task<KeyringDocument?>> keyring, ContentSigningMode mode)
    {
        _keyring = keyring;
        _mode = mode;
    }

    /// <summary>
    /// Null quand il n'y a rien à signaler ; sinon un avertissement de plusieurs lignes, dont la
    /// première résume le problème.
    /// </summary>
    public async Task<string?> WarningAsync(string kind, byte[] publicKey)
    {
        if (_mode == ContentSigningMode.Off)
            return null;

        var keyId = AdminKeys.ComputeKeyId(publicKey);
        var keyring = await _keyring(CancellationToken.None).ConfigureAwait(false);
        string problem;
        if (keyring is null)
            problem = "Les launchers des joueurs n'ont aucun trousseau de clés vérifié.";
        else if (keyring.Keys.FirstOrDefault(k => string.Equals(k.KeyId, keyId, StringComparison.Ordinal)) is not { } key)
            problem = $"La clé de ce poste ({keyId}) ne figure pas dans le trousseau n° {keyring.Sequence} des launchers des joueurs.";
        else if (key.Scopes is null || !key.Scopes.Contains(ContentKinds.ScopeOf(kind), StringComparer.Ordinal))
            problem = $"La clé de ce poste ({keyId}) n'est pas autorisée à signer ce contenu dans le trousseau n° {keyring.Sequence} des launchers des joueurs.";
        else
            return null;

        var effect = _mode == ContentSigningMode.Require
            ? "Les launchers des joueurs refuseront ce contenu tant qu'un nouveau trousseau n'autorise pas cette clé."
            : "Les launchers des joueurs signaleront ce contenu comme non vérifié.";
        return problem + "\n\n" + effect + "\n\nFaites ajouter la clé depuis la page « Signature » (trousseau signé hors ligne par la clé racine).";
    }
}
