using System.IO;
using System.Security.Cryptography;
using GameLauncher.ApiClient;

namespace GameLauncher.Modules;

/// <summary>
/// Message affiche quand une operation du serveur d'administration echoue.
/// </summary>
/// <remarks>
/// Distingue ce qui n'est pas du ressort de l'utilisateur (service indisponible, signature rejetee) de
/// ce que l'application elle-meme sait dire : un fichier absent n'a pas le meme message que le serveur
/// injoignable, et une cle refusee pendant la connexion n'a pas le meme sens qu'une session expiree en
/// gestion.
/// </remarks>
public static class ApiErrorText
{
    /// <summary>
    /// Arms are tried top to bottom, so the specific ApiException cases must stay above the general
    /// ApiException arm, and FileNotFoundException above IOException, since it derives from it.
    /// </summary>
    public static string Describe(Exception ex, bool duringLogin = false) => ex switch
    {
        ApiException { Status: 0 } api when api.Code is "unreachable" =>
            "Serveur d'administration injoignable. Vérifiez votre connexion Internet, puis réessayez.",
        ApiException { Status: 0 } api when api.Code is "timeout" =>
            "Le serveur d'administration ne répond pas. Réessayez dans un instant.",
        ApiException { Status: 401 } api when duringLogin && api.Code is "unauthorized" =>
            "Connexion refusée : cette clé n'est pas reconnue par le serveur, est encore en attente " +
            "d'approbation, ou a été révoquée.",
        ApiException { Status: 401 } api when api.Code is "unauthorized" =>
            "Session expirée : reconnectez-vous.",
        ApiException api => api.Message,
        CryptographicException crypto => crypto.Message,
        FileNotFoundException missing => $"Fichier introuvable : {missing.FileName ?? missing.Message}",
        IOException or UnauthorizedAccessException => $"Fichier inaccessible : {ex.Message}",
        ArgumentException or InvalidOperationException => ex.Message,
        OperationCanceledException => "Opération annulée.",
        _ => $"Erreur inattendue : {ex.Message}"
    };

    /// <summary>
    /// Vrai quand le serveur a explicitement rejete le jeton de session (compte revoque, session expiree)
    /// — l'interface doit alors revenir a la page de connexion plutot que d'afficher une erreur en ligne.
    /// </summary>
    public static bool IsSessionLost(Exception ex) => ex is ApiException { Status: 401, Code: "unauthorized" };
}
