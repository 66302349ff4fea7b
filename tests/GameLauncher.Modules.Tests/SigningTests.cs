/*
 * Checks the signing panel's rules on a fixed roster of administrators: which keys the proposed
 * keyring keeps and with which scopes, and when a signed content would break under that keyring.
 * It also checks when PlayerSigningCheck warns before publishing. Two real P-256 keys, _alice and
 * _bob, sign actual messages, while a third throwaway key fills the entries the proposal must
 * drop. Both keys are disposed at the end of each test.
 */
using System.Security.Cryptography;
using GameLauncher.Contracts.Dtos;
using GameLauncher.Contracts.Security;
using GameLauncher.Contracts.Signing;
using GameLauncher.Core.Trust;
using GameLauncher.Modules.Admin;
using GameLauncher.Modules.Admin.Signing;

namespace GameLauncher.Modules.Tests;

public sealed class SigningTests : IDisposable
{
    /// <summary>
    /// Alice is the active owner in Admins, so her key is expected to receive every scope.
    /// </summary>
    private readonly ECDsa _alice = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    /// <summary>
    /// Bob is an active editor, so his key is expected to receive only the catalog scope.
    /// </summary>
    private readonly ECDsa _bob = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    public void Dispose()
    {
        _alice.Dispose();
        _bob.Dispose();
    }

    /// <summary>
    /// DER SubjectPublicKeyInfo bytes; both the key id and the base64 public key of a summary
    /// derive from them.
    /// </summary>
    private static byte[] Spki(ECDsa key) => key.ExportSubjectPublicKeyInfo();

    /// <summary>
    /// Status defaults to "active"; the roster passes "revoked" and "pending" to create keys the
    /// proposal must skip.
    /// </summary>
    private static AdminKeySummary Key(ECDsa key, string label, string status = "active") => new()
    {
        KeyId = AdminKeys.ComputeKeyId(Spki(key)),
        Label = label,
        Status = status,
        PublicKey = Convert.ToBase64String(Spki(key)),
    };

    /// <summary>
    /// Roster covering each exclusion: Chloé's account is revoked, Alice has a revoked and a
    /// pending key beside her active one, and David's only permission is audit.read.
    /// </summary>
    private List<AdminSummary> Admins()
    {
        // The extra key is disposed when Admins returns; the summaries keep only its exported
        // public bytes, taken when each Key call runs.
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return
        [
            new() { DisplayName = "Chloé", Role = "owner", RoleName = null!, Status = "revoked", Keys = [Key(other, "Bureau")] },
            new()
            {
                DisplayName = "Bob", Role = "editor", RoleName = "Éditeurs", Status = "active",
                Permissions = ["games.edit", "changelog.edit"], Keys = [Key(_bob, "Fixe")],
            },
            new()
            {
                DisplayName = "Alice", Role = "owner", RoleName = null!, Status = "active",
                Keys = [Key(_alice, "Portable"), Key(other, "Ancien", "revoked"), Key(other, "Nouveau", "pending")],
            },
            new() { DisplayName = "David", Role = "x", RoleName = "Lecteurs", Status = "active", Permissions = ["audit.read"], Keys = [Key(other, "PC")] },
        ];
    }

    [Fact]
    public void Le_trousseau_propose_reprend_les_cles_actives_avec_les_droits_de_leur_groupe()
    {
        var proposed = SigningPanelViewModel.Propose(Admins());

        // Only Alice's and Bob's active keys remain, named "account — label", with Alice first
        // although Bob comes before her in the roster.
        Assert.Equal(["Alice — Portable", "Bob — Fixe"], proposed.Select(k => k.Name));
        // An owner gets every scope even though no Permissions are listed for Alice.
        Assert.Equal(SigningScopes.All, proposed[0].Scopes);
        // Bob's games.edit and changelog.edit yield the catalog scope and nothing else.
        Assert.Equal([ContentKinds.Catalog], proposed[1].Scopes);
        Assert.Equal(AdminKeys.ComputeKeyId(Spki(_alice)), proposed[0].KeyId);
        var errors = new List<string>();
        // The proposal must also pass Keyring.Validate as a full document; any errors become the
        // failure message.
        Assert.True(Keyring.Validate(new KeyringDocument { Sequence = 1, IssuedAt = DateTimeOffset.UtcNow, Keys = proposed }, errors),
            string.Join("\n", errors));
    }

    /// <summary>
    /// Builds a real signature over the message ContentSigning.Message forms from kind, id, time,
    /// key id and digest.
    /// </summary>
    private static ContentSignature Sign(ECDsa key, string kind, string id, string digest)
    {
        var keyId = AdminKeys.ComputeKeyId(key.ExportSubjectPublicKeyInfo());
        // Truncated once and reused, so the SignedAt stored in the signature is exactly the time
        // that went into the signed message.
        var at = ContentSigning.Truncate(DateTimeOffset.UtcNow);
        return new ContentSignature
        {
            KeyId = keyId, SignedAt = at,
            Value = Convert.ToBase64String(AdminKeys.Sign(key, ContentSigning.Message(kind, id, at, keyId, digest))),
        };
    }

    /// <summary>
    /// Alice (every scope) and Bob on catalog stay valid; Bob signing maintenance is outside his
    /// catalog-only scope, and an unsigned content also breaks.
    /// </summary>
    [Theory]
    [InlineData("alice", "catalog", false)]
    [InlineData("bob", "catalog", false)]
    [InlineData("bob", "maintenance", true)]
    [InlineData("aucune", "catalog", true)]
    public void Un_contenu_casserait_si_sa_cle_ne_peut_plus_le_signer_avec_le_trousseau_propose(string signer, string kind, bool breaks)
    {
        const string digest = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";
        var proposed = new KeyringDocument { Keys = SigningPanelViewModel.Propose(Admins()) };
        // The content kind doubles as its id in both the signature and the item.
        var signature = signer switch
        {
            "alice" => Sign(_alice, kind, kind, digest),
            "bob" => Sign(_bob, kind, kind, digest),
            _ => null,
        };

        // The same proposed keyring fills both keyring arguments, so WillBreak depends only on
        // whether the signature fits that keyring.
        var item = new SignedContentItem("Contenu", kind, kind, digest, signature, null, published: proposed, proposed, "Republiez-le.", "Rien.");
        // An item with an empty digest and no signature must never count as breaking and shows its
        // last text as status.
        var empty = new SignedContentItem("Vide", kind, kind, "", null, null, null, proposed, "Republiez-le.", "Rien n'est publié.");

        Assert.Equal(breaks, item.WillBreak);
        Assert.Equal(!breaks, item.IsValid);
        Assert.False(empty.WillBreak);
        Assert.Equal("Rien n'est publié.", empty.StatusText);
    }

    /// <summary>
    /// Only Require mode warns, and only when the players' keyring is missing, lacks Alice's key,
    /// or gives it no catalog scope; Off stays silent even with no keyring.
    /// </summary>
    [Theory]
    [InlineData(ContentSigningMode.Require, "aucun", true)]
    [InlineData(ContentSigningMode.Require, "autre", true)]
    [InlineData(ContentSigningMode.Require, "sans droit", true)]
    [InlineData(ContentSigningMode.Require, "autorisée", false)]
    [InlineData(ContentSigningMode.Off, "aucun", false)]
    public async Task Avant_publication_la_cle_doit_etre_connue_du_trousseau_des_joueurs(ContentSigningMode mode, string keyring, bool warns)
    {
        var proposed = SigningPanelViewModel.Propose(Admins());
        // "autre" holds only Bob's key; "sans droit" copies Alice's entry with its scopes narrowed
        // to manifest.
        KeyringDocument? players = keyring switch
        {
            "aucun" => null,
            "autre" => new KeyringDocument { Sequence = 3, Keys = [proposed[1]] },
            "sans droit" => new KeyringDocument { Sequence = 3, Keys = [proposed[0] with { Scopes = [ContentKinds.Manifest] }] },
            _ => new KeyringDocument { Sequence = 3, Keys = proposed },
        };
        // The keyring loader ignores its argument and always returns the chosen document, or null
        // for "aucun".
        var check = new PlayerSigningCheck(_ => Task.FromResult(players), mode);

        // Asks whether Alice's key may publish a catalog according to the players' keyring.
        var warning = await check.WarningAsync(ContentKinds.Catalog, Spki(_alice));

        Assert.Equal(warns, warning is not null);
    }
}
