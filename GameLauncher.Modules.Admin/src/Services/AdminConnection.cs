using GameLauncher.ApiClient;
using GameLauncher.Core.Utils;

namespace GameLauncher.Modules.Admin.Services;

/// <summary>
/// Connexion d'administration ouverte : la session, le client et la clé qui l'a ouverte. Elle
/// appartient à l'espace d'administration, qui la ferme au verrouillage.
/// </summary>
public sealed class AdminConnection : IAsyncDisposable
{
    private readonly IDisposable _signer;
    private bool _disposed;

    internal AdminConnection(AdminSession session, LauncherApiClient client, IDisposable signer, string keyPath, bool isTpm)
    {
        Session = session;
        Client = client;
        _signer = signer;
        KeyPath = keyPath;
        IsTpm = isTpm;
    }

    public AdminSession Session { get; }

    public LauncherApiClient Client { get; }

    /// <summary>Chemin complet du fichier de clé (.key ou .tpmkey).</summary>
    public string KeyPath { get; }

    public bool IsTpm { get; }

    /// <summary>Fin de vie de la session, dans l'horloge de ce PC.</summary>
    public DateTimeOffset LocalExpiresAt => Session.ExpiresAt - Session.ClockOffset;

    /// <summary>Ferme la session sur le serveur puis libère la clé ; ne lève jamais.</summary>
    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        _disposed = true;
        try
        {
            await Session.LogoutAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Log.Warn("Administration : déconnexion du serveur impossible (" + ex.Message + ").");
        }
        finally
        {
            try { _signer.Dispose(); }
            catch (Exception ex) { Log.Warn("Administration : libération de la clé impossible (" + ex.Message + ")."); }
        }
    }
}
