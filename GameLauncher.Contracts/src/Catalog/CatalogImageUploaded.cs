namespace GameLauncher.Contracts.Catalog;

/// <summary>Image du catalogue déposée sur le serveur.</summary>
public sealed record CatalogImageUploaded
{
    /// <summary>Adresse publique de l'image, à reporter dans le catalogue.</summary>
    public string Url { get; init; } = "";
    /// <summary>Nom rangé : SHA-256 du contenu et extension (<see cref="CatalogImages.IsStoredName"/>).</summary>
    public string FileName { get; init; } = "";
    public int Width { get; init; }
    public int Height { get; init; }
    /// <summary>La même image était déjà sur le serveur.</summary>
    public bool AlreadyPresent { get; init; }
}
