namespace GameLauncher.Core.Models;

/// <param name="Title">Affiché dans la fenêtre de progression.</param>
/// <param name="Detail">Fichier ou étape en cours.</param>
/// <param name="Percent">0..100, sur les octets pour les phases lourdes (téléchargement, vérification).</param>
/// <param name="IsIndeterminate">Phases sans mesure fiable (génération du manifeste) : barre animée.</param>
/// <param name="Step">Étape courante, 1..<paramref name="StepCount"/>, pour « Étape 2/5 ».</param>
public sealed record OperationProgress(
    string Title,
    string Detail,
    double Percent,
    bool IsIndeterminate = false,
    int Step = 0,
    int StepCount = 0);
