using System.Windows.Input;

namespace GameLauncher.ViewModels;

/// <summary>
/// Lien vers une ressource d'un jeu (quelque chose à lire, visionner ou écouter),
/// prêt à être affiché dans le module: intitulé, icône et commande d'ouverture.
/// </summary>
public sealed record GameLinkItem(string Label, string Url, string IconKey, ICommand OpenCommand)
{
    /// <summary>
    /// Icône MaterialDesign associée à un type de lien. Une inconnue reçoit un lien générique.
    /// </summary>
    public static string IconFor(string kind) => kind switch
    {
        "website" => "Web",
        "discord" => "Forum",
        "youtube" => "PlayCircleOutline",
        "x" => "At",
        "twitch" => "Broadcast",
        "steam" => "Gamepad",
        _ => "LinkVariant"
    };
}
