/*
 * Drives the admin panel for content signing. ReloadAsync fetches the server's signing state and
 * the admin list, and derives three things from them: the keyring keys proposed from active
 * admins, one diff row per key against the published keyring, and one row per signed content item
 * checked against both keyrings. ExportRequestAsync writes an unsigned request with the next
 * sequence number, to be signed offline. PublishSignedAsync loads a signed keyring from disk,
 * checks it and publishes it. `_state` and `_proposed` are set only by ReloadAsync, and the export
 * and publish commands stay disabled until a load has filled `_state`.
 */
using System.ComponentModel;
using System.IO;
using System.Security.Cryptography;
using GameLauncher.Contracts.Dtos;
using GameLauncher.Contracts.Signing;
using GameLauncher.Contracts.Security;
using GameLauncher.Modules.Admin.Accounts;
using GameLauncher.Mvvm;

namespace GameLauncher.Modules.Admin.Signing;

public sealed class KeyringKeyItem
{
    /// <summary>
    /// Builds the display texts once, because the row never changes after it is created. The
    /// default arm covers KeyChange.None. For a Removed row, the key passed in is the published
    /// key, since the proposal has no such key.
    /// </summary>
    internal KeyringKeyItem(KeyringKey key, KeyChange change)
    {
        Key = key;
        Change = change;
        ScopesText = string.Join(", ", key.Scopes.Select(SigningScopes.DisplayName));
        ChangeText = change switch
        {
            KeyChange.Added => "À ajouter",
            KeyChange.Removed => "À retirer",
            KeyChange.ScopesChanged => "Autorisations modifiées",
            _ => "Dans le trousseau",
        };
    }

    /// <summary>Clé telle qu'elle figurerait dans le trousseau publié.</summary>
    public KeyringKey Key { get; }
    public KeyChange Change { get; }

    public string Name => Key.Name;
    public string KeyId => Key.KeyId;
    public string ScopesText { get; }
    public string ChangeText { get; }
    /// <summary>
    /// These three flags are exclusive views of Change, used for binding; a None row has all three
    /// false.
    /// </summary>
    public bool IsAdded => Change == KeyChange.Added;
    public bool IsRemoved => Change == KeyChange.Removed;
    public bool IsChanged => Change == KeyChange.ScopesChanged;
}

/// <summary>
/// Signatures de contenu : trousseau publié, ce que propose le module, et export de la
/// demande de trousseau à signer hors ligne.
/// </summary>
public sealed class SigningPanelViewModel : AdminPanelViewModel
{
    public const string PanelId = "signing";

    private SigningState? _state;
    private string? _statusMessage;
    /// <summary>
    /// Replaced as a whole on each reload, and read by the key diff, by the content checks and by
    /// the exported request. It stays empty until the first load, which keeps NeedsNewKeyring
    /// false.
    /// </summary>
    private List<KeyringKey> _proposed = [];

    public SigningPanelViewModel(IAdminContext context) : base(context)
    {
        // Each command is wrapped in ScrollingToTop, and each CanExecute includes !IsBusy, which
        // is why OnBusyChanged re-raises all three.
        RefreshCommand = new AsyncRelayCommand(
            ScrollingToTop(() => RunAsync(ReloadAsync)),
            () => !IsBusy);
        ExportRequestCommand = new AsyncRelayCommand(
            ScrollingToTop(ExportRequestAsync),
            () => !IsBusy && _state != null && NeedsNewKeyring);
        PublishSignedCommand = new AsyncRelayCommand(
            ScrollingToTop(PublishSignedAsync),
            () => !IsBusy && (_state?.KeyringPublishingEnabled ?? false));
    }

    public bool HasKeyring => _state?.Keyring != null;
    public bool PublishingEnabled => _state?.KeyringPublishingEnabled ?? false;
    /// <summary>
    /// Unlike !PublishingEnabled, this is false while nothing is loaded, so the "publishing
    /// disabled" notice only appears once the server has actually reported it.
    /// </summary>
    public bool ShowPublishingDisabled => _state is { KeyringPublishingEnabled: false };
    public string? KeyringUrl => _state?.KeyringPublicUrl;

    public string KeyringText
    {
        get
        {
            var keyring = _state?.Keyring;
            return keyring == null
                ? "Aucun trousseau publié : les launchers en mode « require » refusent tout contenu."
                : $"Trousseau n° {keyring.Sequence} du {AccountTexts.Date(keyring.IssuedAt)} · {keyring.Keys.Count} clé(s)";
        }
    }

    /// <summary>
    /// Ce que ce launcher pense du trousseau publié : accepté (clés vérifiables, serveur
    /// satisfait) ou pas, avec la raison.
    /// </summary>
    public string RootText
    {
        get
        {
            var keyring = _state?.Keyring;
            if (keyring == null) return "";
            if (Context.RootKeys.Count == 0)
                return "Aucune clé racine intégrée à ce launcher (Security\\update-signing.pub) : vérification impossible.";
            return Keyring.VerifyRoot(keyring, Context.RootKeys, out var rejection)
                ? "Signé par la clé racine " + keyring.Signature!.RootKeyId + " (vérifié par ce launcher)."
                : "Refusé par ce launcher : " + rejection + ".";
        }
    }

    public bool RootValid
    {
        get
        {
            var keyring = _state?.Keyring;
            // Runs the root verification again on every read, with no caching, so each bound
            // property that uses it pays for a full check.
            return keyring != null && Keyring.VerifyRoot(keyring, Context.RootKeys, out _);
        }
    }

    public string RequireText => (_state?.RequireSignatures ?? false)
        ? "Le serveur refuse les publications non signées (LauncherApi:ContentSigning:Require)."
        : "Le serveur accepte encore les publications non signées (LauncherApi:ContentSigning:Require désactivé).";

    private IReadOnlyList<KeyringKeyItem> _keys = [];

    /// <summary>Chaque clé d'administrateur avec ses scopes et ce qu'on y changerait.</summary>
    public IReadOnlyList<KeyringKeyItem> Keys
    {
        get => _keys;
        private set => SetProperty(ref _keys, value);
    }

    /// <summary>Vrai si exporter une demande a un sens (ajouts, retraits ou changements).</summary>
    public bool HasChanges => _keys.Any(k => k.Change != KeyChange.None);

    /// <summary>Vrai si une nouvelle demande est nécessaire : changements en attente, ou
    /// trousseau publié dont ce launcher refuse la signature.</summary>
    public bool NeedsNewKeyring => _proposed.Count > 0 && (HasChanges || (HasKeyring && !RootValid));

    public string ChangesText
    {
        get
        {
            // Empty before the first load, so the panel shows no misleading "up to date" message.
            if (_state == null) return "";
            int added = _keys.Count(k => k.Change == KeyChange.Added);
            int removed = _keys.Count(k => k.Change == KeyChange.Removed);
            int changed = _keys.Count(k => k.Change == KeyChange.ScopesChanged);
            // With no differences, the text still pushes for a new request when the published
            // keyring fails root verification here.
            if (added + removed + changed == 0)
                return HasKeyring && !RootValid
                    ? "Les clés sont à jour, mais le trousseau publié est refusé par ce launcher : exportez une demande pour le remplacer."
                    : "Le trousseau publié est à jour.";
            // Only non-zero counts are listed. For example, 2 added and 1 removed gives "À mettre
            // à jour : 2 clé(s) à ajouter, 1 à retirer."
            var parts = new List<string>();
            if (added > 0) parts.Add($"{added} clé(s) à ajouter");
            if (removed > 0) parts.Add($"{removed} à retirer");
            if (changed > 0) parts.Add($"{changed} autorisation(s) à modifier");
            return "À mettre à jour : " + string.Join(", ", parts) + ".";
        }
    }

    private IReadOnlyList<SignedContentItem> _contents = [];

    public IReadOnlyList<SignedContentItem> Contents
    {
        get => _contents;
        private set => SetProperty(ref _contents, value);
    }

    public string? StatusMessage
    {
        get => _statusMessage;
        private set
        {
            // SetProperty reports whether the value changed, so HasStatus is notified only on a
            // real change.
            if (SetProperty(ref _statusMessage, value)) OnPropertyChanged(nameof(HasStatus));
        }
    }
    public bool HasStatus => !string.IsNullOrEmpty(StatusMessage);

    public AsyncRelayCommand RefreshCommand { get; }
    public AsyncRelayCommand ExportRequestCommand { get; }
    public AsyncRelayCommand PublishSignedCommand { get; }

    protected override void OnBusyChanged()
    {
        RefreshCommand.RaiseCanExecuteChanged();
        ExportRequestCommand.RaiseCanExecuteChanged();
        PublishSignedCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Reloads on every activation, not just the first, so the panel reflects changes made on other
    /// panels.
    /// </summary>
    protected override Task OnActivatedAsync(bool firstTime) => RunAsync(ReloadAsync);

    private async Task ReloadAsync()
    {
        // Both fetches finish before any field is assigned. If either throws, the previous state,
        // keys and contents stay untouched.
        var state = await Context.Session.GetSigningStateAsync(CancellationToken.None);
        var admins = await Context.Session.ListAdminsAsync(CancellationToken.None);
        _state = state;
        // `_proposed` must be set before Compare and BuildContents, because BuildContents reads
        // the field rather than a parameter.
        _proposed = Propose(admins);
        Keys = Compare(state.Keyring, _proposed, admins);
        Contents = BuildContents(state);
        // These are computed getters with no setter to raise change notifications, so every one
        // that depends on the new state is announced by hand.
        foreach (var name in new[] { nameof(HasKeyring), nameof(PublishingEnabled), nameof(ShowPublishingDisabled),
            nameof(KeyringUrl), nameof(KeyringText), nameof(RootText), nameof(RootValid), nameof(RequireText),
            nameof(HasChanges), nameof(NeedsNewKeyring), nameof(ChangesText) })
            OnPropertyChanged(name);
        // Refresh is left out because its CanExecute depends only on IsBusy.
        ExportRequestCommand.RaiseCanExecuteChanged();
        PublishSignedCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Clés proposées pour le trousseau : celles des administrateurs actifs (comptes et clés
    /// actifs seulement), avec les autorisations déduites des rôles.
    /// </summary>
    internal static List<KeyringKey> Propose(IEnumerable<AdminSummary> admins) =>
        admins.Where(a => a.Status == "active")
            .SelectMany(a => a.Keys.Where(k => k.Status == "active" && k.PublicKey != null)
                .Select(k => new KeyringKey
                {
                    KeyId = k.KeyId,
                    PublicKey = k.PublicKey!,
                    Name = Truncate(a.DisplayName + " — " + AccountTexts.KeyLabel(k.Label)),
                    Scopes = SigningScopes.FromPermissions(a.RoleName == null
                        ? AdminRoles.PermissionsOf(a.Role)
                        : a.Permissions).ToList(),
                }))
            .Where(k => k.Scopes.Count > 0)
            .OrderBy(k => k.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

    /// <summary>
    /// Filters the name one UTF-16 char at a time with IsDisplaySafe, trims it, and caps it at 120
    /// chars before trimming the end again. For example, a 130-char name keeps its first 120. If
    /// nothing survives, "Appareil" is used, so a key never gets an empty name.
    /// </summary>
    internal static string Truncate(string name)
    {
        var safe = new string(name.Where(c => Keyring.IsDisplaySafe(c.ToString())).ToArray()).Trim();
        if (safe.Length > 120) safe = safe[..120].TrimEnd();
        return safe.Length == 0 ? "Appareil" : safe;
    }

    /// <summary>Ce que changerait une demande aujourd'hui, clé par clé.</summary>
    private static List<KeyringKeyItem> Compare(KeyringDocument? published, List<KeyringKey> proposed, List<AdminSummary> admins)
    {
        // Published keys are indexed by KeyId using ordinal comparison. ToDictionary throws if the
        // published keyring repeats a KeyId. Without a published keyring, every proposed key
        // becomes Added.
        var current = published?.Keys.ToDictionary(k => k.KeyId, StringComparer.Ordinal) ?? new Dictionary<string, KeyringKey>();
        var items = proposed.Select(k =>
            current.TryGetValue(k.KeyId, out var previous)
                ? SameScopes(previous, k) ? new KeyringKeyItem(k, KeyChange.None) : new KeyringKeyItem(k, KeyChange.ScopesChanged)
                : new KeyringKeyItem(k, KeyChange.Added)).ToList();
        // Proposed rows come first in proposal order. Any published key that no proposed key
        // shares its KeyId with is appended as Removed.
        foreach (var removed in current.Values.Where(k => proposed.All(p => p.KeyId != k.KeyId)))
            items.Add(new KeyringKeyItem(removed, KeyChange.Removed));
        return items;
    }

    /// <summary>
    /// Ignores order but not duplicates. ["a","b"] equals ["b","a"], but ["a","a"] differs from
    /// ["a"].
    /// </summary>
    private static bool SameScopes(KeyringKey a, KeyringKey b) =>
        a.Scopes.OrderBy(s => s, StringComparer.Ordinal).SequenceEqual(b.Scopes.OrderBy(s => s, StringComparer.Ordinal));

    /// <summary>
    /// Contenus signés publiés (versions en ligne, catalogue, formulaires, maintenance),
    /// rapprochés du trousseau publié et du trousseau proposé.
    /// </summary>
    private List<SignedContentItem> BuildContents(SigningState state)
    {
        // Wraps the proposal as a document with only Keys set, so each content row can be checked
        // against it as it would be against a real keyring.
        var proposed = new KeyringDocument { Keys = _proposed };
        // One row per published manifest. The version is appended in parentheses only when it is
        // non-empty.
        var items = new List<SignedContentItem>(
            state.Manifests.Select(m => new SignedContentItem(
                "Version en ligne de " + m.GameId + (string.IsNullOrEmpty(m.Version) ? "" : " (" + m.Version + ")"),
                "manifest", m.GameId, m.Digest, m.Signature, m.SignerName, state.Keyring, proposed,
                "Re-signez-la depuis la page « Publier une version » (dossier de cette version, « Signer la version en ligne »).",
                "Rien n'est publié.")));
        // Catalog, forms and maintenance rows are added only when the state carries them. An
        // unreadable forms or maintenance file becomes a Failed row instead of a signature check.
        if (state.Catalog is { } catalog)
            items.Add(new SignedContentItem("Catalogue (révision " + catalog.Revision + ")",
                "catalog", "catalog", catalog.Digest, catalog.Signature, catalog.SignerName, state.Keyring, proposed,
                "Republiez-le depuis la page « Jeux » (il est signé à chaque publication).",
                "Rien n'est publié."));
        if (state.FeedbackForms is { } forms)
            items.Add(forms.Unreadable
                ? SignedContentItem.Failed("Formulaires des demandes",
                    "Fichier des formulaires illisible sur le serveur (voir ses journaux) : restaurez-le depuis feedback-forms-history/ dans les données privées du serveur.")
                : new SignedContentItem(forms.Revision <= 0 ? "Formulaires des demandes"
                        : "Formulaires des demandes (révision " + forms.Revision + ")",
                    "feedback-forms", "feedback-forms", forms.Digest, forms.Signature, forms.SignerName,
                    state.Keyring, proposed,
                    "Republiez-les depuis la page « Formulaires des demandes » (ils sont signés à chaque publication).",
                    "Formulaires d'origine, intégrés au launcher : rien à signer tant que rien n'est publié."));
        if (state.Maintenance is { } maintenance)
            items.Add(maintenance.Unreadable
                ? SignedContentItem.Failed("Mode maintenance",
                    "Fichier du mode maintenance illisible sur le serveur (voir ses journaux) : restaurez-le depuis maintenance-history/ dans les données privées du serveur.")
                : new SignedContentItem(maintenance.Revision <= 0 ? "Mode maintenance"
                        : "Mode maintenance (révision " + maintenance.Revision + ", " + (maintenance.Enabled ? "en cours" : "inactif") + ")",
                    "maintenance", "maintenance", maintenance.Digest, maintenance.Signature, maintenance.SignerName,
                    state.Keyring, proposed,
                    "Republiez-le depuis la page « Maintenance » (il est signé à chaque activation, modification ou fin).",
                    "Jamais activé : rien à signer tant que rien n'est publié."));
        return items;
    }

    private async Task ExportRequestAsync()
    {
        if (_state is not { } state) return;
        // Lists content that would be refused under the proposed keyring. The user may still
        // export after confirming, or cancel.
        var willBreak = Contents.Where(c => c.WillBreak).Select(c => c.Title).ToList();
        if (willBreak.Count > 0 && !Context.Dialogs.Confirm(
                "Contenu à signer d'abord",
                "Avec ce trousseau, les launchers en mode « require » refuseraient :\n• " + string.Join("\n• ", willBreak) +
                    "\n\nSignez-les d'abord avec une clé qui restera dans le trousseau, ou exportez quand même (en mode « warn », ils seront seulement signalés).",
                "Exporter quand même", "Annuler"))
            return;
        // The sequence is the published one plus 1, or 1 when nothing is published. For example,
        // with keyring 7 published, the request is number 8 and the suggested file is
        // keyring-request-8.json. Exporting does not change `_state`, so exporting again proposes
        // the same number.
        var request = new KeyringDocument
        {
            Sequence = (state.Keyring?.Sequence ?? 0) + 1,
            // Daté comme la signature d'administration : l'horloge du serveur, pas celle de ce poste.
            IssuedAt = ContentSigning.Truncate(DateTimeOffset.UtcNow + Context.Session.ClockOffset),
            Keys = _proposed,
        };
        var path = Context.Dialogs.PickSaveFile("Enregistrer la demande de trousseau", "Trousseau (*.json)|*.json",
            $"keyring-request-{request.Sequence}.json");
        if (path == null) return;
        // The status message is set only when RunAsync reports that the write succeeded.
        if (await RunAsync(() => File.WriteAllTextAsync(path, Keyring.Serialize(request))))
            StatusMessage = $"Demande n° {request.Sequence} enregistrée ({request.Keys.Count} clé(s)). "
                          + "Signez-la avec tools\\sign-keyring.bat (clé racine, hors ligne), puis « Publier le trousseau signé… ».";
    }

    private async Task PublishSignedAsync()
    {
        if (_state is not { } state) return;
        // Cleared first, so a message from an earlier export or publish does not sit next to a new
        // error.
        StatusMessage = null;
        var path = Context.Dialogs.PickOpenFile("Trousseau signé (produit par tools\\sign-keyring.bat)", "Trousseau (*.json)|*.json");
        if (path == null) return;
        KeyringDocument keyring;
        List<string> errors;
        string rejection;
        try
        {
            // Rejects files over 61440 bytes before reading them into memory. A null parse result
            // is reported as an empty file.
            if (new FileInfo(path).Length > 61440) throw new InvalidDataException("fichier trop volumineux");
            keyring = Keyring.Parse(await File.ReadAllBytesAsync(path)) ?? throw new InvalidDataException("fichier vide");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or System.Text.Json.JsonException)
        {
            ErrorMessage = "Trousseau illisible : " + ex.Message;
            return;
        }
        errors = [];
        if (!Keyring.Validate(keyring, errors))
        {
            // Only the first four validation errors are shown, to keep the message short.
            ErrorMessage = "Trousseau invalide : " + string.Join(" ", errors.Take(4));
            return;
        }
        // Les mêmes racines que celles embarquées dans le launcher : une demande peut être
        // bien formée et signée sans qu'elle fait confiance ici.
        if (Context.RootKeys.Count == 0)
        {
            ErrorMessage = "Aucune clé racine intégrée à ce launcher (Security\\update-signing.pub) : impossible de vérifier le trousseau.";
            return;
        }
        if (!Keyring.VerifyRoot(keyring, Context.RootKeys, out rejection))
        {
            ErrorMessage = "Trousseau refusé : " + rejection + ". Signez la demande avec tools\\sign-keyring.bat et la clé racine du launcher.";
            return;
        }
        // The sequence must be strictly greater than the published one. With 8 published, 8 is
        // rejected and 9 is accepted. When nothing is published, any sequence passes this check.
        if (state.Keyring is { } current && keyring.Sequence <= current.Sequence)
        {
            ErrorMessage = $"Trousseau n° {keyring.Sequence} : le n° {current.Sequence} est déjà publié. Exportez une nouvelle demande.";
            return;
        }
        // The confirmation lists every key that will remain trusted, with its scopes, because
        // publishing replaces the whole trust set.
        var summary = keyring.Keys.Select(k => k.Name + " (" + string.Join(", ", k.Scopes.Select(SigningScopes.DisplayName)) + ")");
        if (!Context.Dialogs.Confirm($"Publier le trousseau n° {keyring.Sequence} ?",
                "Les launchers ne feront plus confiance qu'à ces clés :\n• " + string.Join("\n• ", summary), "Publier", "Annuler")) return;
        // Publishing and reloading share one RunAsync call, so a reload failure counts as a
        // failure and the success message is not shown.
        if (await RunAsync(async () =>
            {
                await Context.Session.PublishKeyringAsync(keyring, CancellationToken.None);
                await ReloadAsync();
            }))
            StatusMessage = $"Trousseau n° {keyring.Sequence} publié. Les launchers l'utilisent dès leur prochain démarrage.";
    }
}
