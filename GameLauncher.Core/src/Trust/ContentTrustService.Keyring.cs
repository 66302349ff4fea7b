using GameLauncher.Contracts.Signing;
using GameLauncher.Core.Utils;

namespace GameLauncher.Core.Trust;

public sealed partial class ContentTrustService
{
    /// <summary>
    /// Télécharge le trousseau, le valide, vérifie sa signature racine et refuse un retour en
    /// arrière (révision inférieure au minimum configuré ou à celle du cache). Accepté, il remplace
    /// le trousseau en cache ; sinon le trousseau en cache est rendu et un nouvel essai aura lieu.
    /// Sans jeton : la tâche est partagée entre les appelants (voir GetKeyringAsync).
    /// </summary>
    private async Task<KeyringDocument?> FetchKeyringAsync()
    {
        var cached = LoadState().Keyring;
        if (_keyringUrl is null) return cached;
        try
        {
            byte[] bytes;
            using (var timeout = new CancellationTokenSource(FetchTimeout))
                bytes = await _download(_keyringUrl, Keyring.MaxBytes, timeout.Token).ConfigureAwait(false);

            var keyring = Keyring.Parse(bytes) ?? throw new InvalidDataException("trousseau vide");
            var problems = new List<string>();
            if (!Keyring.Validate(keyring, problems))
                throw new InvalidDataException(problems[0]);
            if (!Keyring.VerifyRoot(keyring, _rootKeys, out var error))
                throw new InvalidDataException(error);
            if (keyring.Sequence < MinKeyringSequence)
                throw new InvalidDataException($"révision {keyring.Sequence} inférieure au minimum accepté ({MinKeyringSequence})");
            if (cached is not null && keyring.Sequence < cached.Sequence)
                throw new InvalidDataException(
                    $"révision {keyring.Sequence} plus ancienne que celle déjà vue ({cached.Sequence}) : retour en arrière refusé");

            lock (_lock)
            {
                var state = LoadState();
                state.Keyring = keyring;
                SaveState(state);
                _keyringFetched = true;
            }
            Log.Info($"Trousseau de signature vérifié (révision {keyring.Sequence}, {keyring.Keys.Count} clé(s)).");
            return keyring;
        }
        catch (Exception ex)
        {
            Log.Warn($"Trousseau de signature non mis à jour ({ex.Message}) : "
                     + (cached is null ? "aucun trousseau en cache." : $"trousseau en cache utilisé (révision {cached.Sequence})."));
            return cached;
        }
    }
}
