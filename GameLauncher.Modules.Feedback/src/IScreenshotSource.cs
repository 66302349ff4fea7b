namespace GameLauncher.Modules.Feedback;

/// <summary>
/// Où viennent les captures d'écran jointes à un signalement : un fichier choisi,
/// ou l'image que l'utilisateur vient de copier.
/// </summary>
/// <remarks>
/// Implémenté côté shell graphique. Le module n'en connaît que cette interface : il reste ainsi
/// sans dépendance graphique, et testable avec une source bouchonnée.
/// </remarks>
public interface IScreenshotSource
{
    /// <summary>Ouvre le sélecteur de fichier ; <c>null</c> si l'utilisateur annule.</summary>
    ScreenshotResult? PickFile();

    /// <summary>Image actuellement dans le presse-papiers ; <c>null</c> s'il n'y en a pas.</summary>
    ScreenshotResult? FromClipboard();
}
