using GameLauncher.ApiClient;
using GameLauncher.Core.Models;

namespace GameLauncher.Modules.Admin;

/// <summary>
/// Ce que l'hôte met &#224; la disposition des pages d'administration.
///
/// L'hôte reste propriétaire de la navigation, du jeton et de la session : les modules n'en détiennent
/// pas, ils demandent.
/// </summary>
public interface IAdminContext
{
    /// <summary>Session d'administration ouverte.</summary>
    AdminSession Session { get; }

    /// <summary>Client du serveur d'administration.</summary>
    LauncherApiClient Client { get; }

    /// <summary>Clés racines de confiance.</summary>
    IReadOnlyList<(string KeyId, byte[] PublicKey)> RootKeys { get; }

    /// <summary>Jeux configurés.</summary>
    IReadOnlyList<LauncherConfig> Games { get; }

    /// <summary>Nom du launcher tel que configur&#233;.</summary>
    string LauncherName { get; }

    /// <summary>Jeu pr&#233;s&#233;lectionn&#233; a l'ouverture.</summary>
    string? DefaultGameId { get; }

    /// <summary>Th&#232;mes disponibles pour le launcher.</summary>
    IReadOnlyList<string> Themes { get; }

    /// <summary>Boites de dialogue de l'hote.</summary>
    IModuleDialogs Dialogs { get; }

    /// <summary>Version du launcher.</summary>
    string LauncherVersion { get; }

    /// <summary>Pages d'administration disponibles.</summary>
    IReadOnlyList<AdminPanelDescriptor> Panels { get; }

    /// <summary>Changer l'onglet actif.</summary>
    void Navigate(string panelId);

    /// <summary>Jeton refus&#233; : revenir &#224; la page de connexion.</summary>
    void ReportSessionLost(string reason);

    /// <summary>
    /// Signale un changement d'&#233;tat de maintenance du serveur. Par d&#233;faut ne fait rien.
    /// </summary>
    void NotifyMaintenanceChanged()
    {
    }

    /// <summary>
    /// L&#232;ve un indicateur d'occupation &#233;cran entier tant que l'objet retourn&#233; n'est pas lib&#233;r&#233;.
    /// </summary>
    IDisposable BeginLongOperation();

    /// <summary>
    /// Contr&#244;le du trousseau des joueurs avant publication. Optionnel : absent par d&#233;faut.
    /// </summary>
    PlayerSigningCheck? PlayerSigning => null;
}
