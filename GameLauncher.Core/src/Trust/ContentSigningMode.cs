namespace GameLauncher.Core.Trust;

/// <summary>
/// Comment le contenu est vérifié. <see cref="Off"/> ne vérifie rien. <see cref="Warn"/> : une altération
/// détectée n'est jamais appliquée, mais lancer quand même reste possible, le temps d'écarter un faux
/// positif. <see cref="Require"/> refuse de lancer tant que le contenu n'est pas vérifié.
/// </summary>
public enum ContentSigningMode
{
    /// <summary>
    /// Off runs no check at all, so altered content is applied as it is.
    /// </summary>
    Off,
    Warn,
    Require,
}
