namespace GameLauncher.Core.SelfUpdate;

/// <summary>
/// Résultat de la vérification des mises à jour du launcher hôte.
/// </summary>
/// <param name="CurrentVersion">Version actuelle.</param>
/// <param name="Release">Nouvelle version, <c>null</c> si le launcher est à jour.</param>
/// <param name="DownloadUri">Adresse de téléchargement de l'exécutable, <c>null</c> si le launcher est à jour.</param>
public sealed record LauncherUpdateCheck(
    Version CurrentVersion,
    LauncherRelease? Release,
    Uri? DownloadUri)
{
    /// <summary>
    /// Both are set together only when a newer version exists.
    /// </summary>
    public bool IsAvailable => Release is not null && DownloadUri is not null;

    public string CurrentDisplay => VersionUtil.Display(CurrentVersion);

    public string AvailableDisplay => Release is null ? "" : VersionUtil.Display(Release.ParsedVersion);

    /// <summary>
    /// La version disponible est « prioritaire » pour ce poste : <c>PriorityVersion</c> est posée
    /// et strictement plus récente que le launcher en cours d'exécution.
    /// </summary>
    public bool IsPriority => IsAvailable && Release!.IsPriorityFor(CurrentVersion);
}
