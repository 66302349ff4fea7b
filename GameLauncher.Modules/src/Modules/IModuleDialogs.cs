namespace GameLauncher.Modules;

/// <summary>Gravité d'un message affiché par un module.</summary>
public enum ModuleMessageKind
{
    Info,
    Success,
    Warning,
    Error,
}

/// <summary>
/// Boîtes de dialogue de l'hôte, offertes aux modules : ils n'ouvrent aucune fenêtre eux-mêmes.
/// </summary>
public interface IModuleDialogs
{
    void ShowMessage(string title, string message, ModuleMessageKind kind = ModuleMessageKind.Info);

    /// <summary>Vrai si l'utilisateur confirme ; <paramref name="destructive"/> met le bouton en rouge.</summary>
    bool Confirm(string title, string message, string confirmText, string cancelText = "Annuler", bool destructive = false);

    /// <summary>Chemin du fichier choisi, ou null si l'utilisateur annule.</summary>
    string? PickOpenFile(string title, string filter, string? initialDirectory = null);

    /// <summary>Chemin où enregistrer, ou null si l'utilisateur annule.</summary>
    string? PickSaveFile(string title, string filter, string defaultFileName, string? initialDirectory = null);

    void CopyToClipboard(string text);

    /// <summary>Ouvre un dossier local dans l'explorateur.</summary>
    void OpenFolder(string path);
}
