using System.Text.Json;

namespace GameLauncher.Contracts;

/// <summary>
/// Format JSON de l'API et des fichiers publiés (catalogue, trousseau, maintenance, formulaires) :
/// noms en camelCase, lecture insensible à la casse, propriétés inconnues ignorées. Les clés des
/// dictionnaires (identifiants de jeux, de champs, empreintes) sont des données : elles ne sont
/// jamais renommées.
/// </summary>
public static class ApiJson
{
    /// <summary>Options partagées par le client et le serveur.</summary>
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    /// <summary>Taille maximale d'une réponse JSON lue (1 Mio), comme le client de l'API.</summary>
    public const long MaxResponseBytes = 1024 * 1024;
}
