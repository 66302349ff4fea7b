namespace GameLauncher.Modules.Admin.Services;

/// <summary>Une clé proposée sur la page de connexion.</summary>
/// <param name="Path">Chemin complet du fichier (.key ou .tpmkey).</param>
/// <param name="Name">Nom affiché : le nom du fichier sans extension.</param>
/// <param name="Detail">Support et identifiant de la clé.</param>
/// <param name="IsTpm">Clé de la puce de sécurité (.tpmkey).</param>
/// <param name="KeyId">Identifiant de la clé, quand sa clé publique est lisible.</param>
public sealed record AdminKeyEntry(string Path, string Name, string Detail, bool IsTpm, string? KeyId)
{
    /// <summary>Ce que demande la connexion : phrase de passe (fichier) ou code PIN (puce).</summary>
    public string SecretLabel => IsTpm ? "Code PIN de la clé" : "Phrase de passe de la clé";
}
