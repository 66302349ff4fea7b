using System.Buffers.Binary;
using System.Text.RegularExpressions;

namespace GameLauncher.Contracts.Catalog;

/// <summary>
/// Annuaire public « Découvrir les jeux » : le contrat unique entre l'admin (création), le serveur
/// de mise à jour (<c>GET /catalog.json</c>) et chaque launcher, qui affiche son jeu sur la page
/// Accueil. Ce fichier lie source C# = JSON = API = interface par construction : une évolution du
/// format se fait ici, et toutes les extrémités le voient immédiatement.
/// </summary>
public sealed record CatalogGame
{
    /// <summary>Nom affiché publiquement.</summary>
    public string? GameName { get; init; }

    /// <summary>Accroche courte sous le nom.</summary>
    public string? Tagline { get; init; }

    /// <summary>Description libre.</summary>
    public string? Description { get; init; }

    /// <summary>Site officiel.</summary>
    public string? WebsiteUrl { get; init; }

    /// <summary>Boutons « liens utiles » (Discord, YouTube, …).</summary>
    public List<CatalogLink>? Links { get; init; }

    /// <summary>Couleur dominante de l'entrée dans le catalogue (<c>#RRGGBB</c>).</summary>
    public string? Theme { get; init; }

    /// <summary>
    /// Icône : URL absolue de fichier image, ou nom d'un dessin intégré du launcher.
    /// </summary>
    public string? Icon { get; init; }

    /// <summary>Image de fond de la carte (mêmes formes que l'icône).</summary>
    public string? Background { get; init; }

    /// <summary>Vérifie les mises à jour toutes les X minutes, tant que le launcher est ouvert.</summary>
    public int? UpdateCheckIntervalMinutes { get; init; }

    /// <summary>Publié mais non listé : la page de téléchargement existe, l'entrée catalogue non.</summary>
    public bool? Hidden { get; init; }
}

/// <summary>Un bouton « liens utiles ».</summary>
public sealed record CatalogLink
{
    /// <summary>Genre d'icône du bouton — l'un de <see cref="CatalogLinkKinds"/>, sinon « autre ».</summary>
    public string Kind { get; init; } = CatalogLinkKinds.Website;

    /// <summary>Libellé du bouton.</summary>
    public string? Label { get; init; }

    /// <summary>Lien absolu http(s).</summary>
    public string Url { get; init; } = "";
}

/// <summary>Genres d'icônes de boutons « liens utiles » — suite fermée, affichée de façon monochrome par le launcher.</summary>
public static class CatalogLinkKinds
{
    /// <summary>
    /// These strings travel in the JSON as Kind values, so renaming one orphans existing entries.
    /// </summary>
    public const string Website = "website";
    public const string Discord = "discord";
    public const string YouTube = "youtube";
    public const string X = "x";
    public const string Twitch = "twitch";
    public const string Steam = "steam";
    public const string Other = "other";

    /// <summary>Les genres, dans l'ordre d'affichage du sélecteur de l'admin.</summary>
    public static readonly IReadOnlyList<string> All =
        new[] { Website, Discord, YouTube, X, Twitch, Steam, Other };

    /// <summary>Libellé proposé par défaut pour un genre de lien.</summary>
    public static string DefaultLabel(string kind) => kind switch
    {
        Website => "Site web",
        Discord => "Discord",
        YouTube => "YouTube",
        X => "X (Twitter)",
        Twitch => "Twitch",
        Steam => "Steam",
        _ => "Lien"
    };
}

/// <summary>
/// Corps de <c>POST /api/publish/catalog</c> — l'administratrice publiée connectée enregistre ou met à jour
/// son entrée. L'identifiant du jeu vient de sa session (relu sur la base, jamais du corps) ; la révision de
/// base protège contre l'écrasement d'une modification parallèle.
/// </summary>
public sealed record CatalogUpdateRequest
{
    /// <summary>Révision du document que cette modification remplace (0 : nouvelle entrée).</summary>
    public long BaseRevision { get; init; }

    /// <summary>Le document complet, annuaire inclus.</summary>
    public CatalogDocument Catalog { get; init; } = new();
}

/// <summary>
/// Corps de <c>GET /api/publish/catalog</c> — état du catalogue exploitable par l'admin connectée, lu sur la
/// page par <c>fetch</c> avec son cookie. <see cref="PublishingEnabled"/> dit si le serveur publie en
/// catalogue (sinon l'onglet « Catalogue » affiche l'extrait prêt à coller à la main).
/// </summary>
public sealed record CatalogState
{
    /// <summary>L'entrée courante (vide tant qu'aucune n'existe).</summary>
    public CatalogDocument Catalog { get; init; } = new();

    /// <summary>Le serveur publie des catalogues (<c>--publishing-key</c> renseignée au démarrage).</summary>
    public bool PublishingEnabled { get; init; }

    /// <summary>Sous-chemin public du catalogue commun (<c>/catalog.json</c>), pour l'enregistrement de l'entrée.</summary>
    public string? PublicUrl { get; init; }
}

/// <summary>
/// Images téléversées dans l'annuaire (icône / image de fond). Le fichier finit par être livré
/// publiquement, tous clients : les limites ci-dessous sont le premier rempart contre l'abus.
/// </summary>
public static class CatalogImages
{
    /// <summary>Taille maximale d'un fichier relayé vers le serveur.</summary>
    public const long MaxBytes = 4L * 1024 * 1024;

    /// <summary>Taille maximale d'un corps de téléversement (le fichier, plus une marge de 64 Kio).</summary>
    public const long MaxRequestBytes = MaxBytes + 64 * 1024;

    /// <summary>
    /// These are the only kind strings IsValidKind accepts; any other value, including null, is
    /// rejected.
    /// </summary>
    public const string Icon = "icon";
    public const string Background = "background";

    /// <summary>Type MIME des téléversements (l'image est détectée à la signature, jamais d'après ce champ).</summary>
    public const string ContentType = "application/octet-stream";

    /// <summary>Sous-dossier du serveur où sont rangées les images du catalogue.</summary>
    public const string FolderName = "images";

    /// <summary>Nombre maximal de fichiers d'images conservés à la fois.</summary>
    public const int MaxStoredFiles = 300;

    /// <summary>Volume total maximal du stockage des images.</summary>
    public const long MaxStoredBytes = 300L * 1024 * 1024;

    /// <summary>Surface maximale acceptée (largeur × hauteur), pour refuser les images-bombes.</summary>
    public const long MaxPixels = 40_000_000;

    /// <summary>Vrai si <paramref name="kind"/> désigne une image du catalogue.</summary>
    public static bool IsValidKind(string? kind) => kind == Icon || kind == Background;

    /// <summary>Libellé français du genre, pour les messages d'erreur.</summary>
    public static string KindLabel(string kind) => kind == Icon ? "icône" : "image de fond";

    /// <summary>
    /// Dimensions acceptées par genre. L'icône porte un plancher à 32 px : en dessous, elle est
    /// pixélisée une fois étirée sur son emplacement d'affichage.
    /// </summary>
    public static (int MinWidth, int MinHeight, int MaxWidth, int MaxHeight) Bounds(string kind) => kind == Icon
        ? (32, 32, 2048, 2048)
        : (640, 360, 7680, 4320);

    /// <summary>
    /// Only the first eight bytes are compared, so a file that merely starts with them still has to
    /// pass the IHDR and IEND checks.
    /// </summary>
    private static ReadOnlySpan<byte> PngSignature => [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];
    /// <summary>
    /// These twelve bytes are an empty IEND chunk with its fixed CRC; ReadPng requires the file to
    /// end with exactly them.
    /// </summary>
    private static ReadOnlySpan<byte> PngEnd => [0, 0, 0, 0, 0x49, 0x45, 0x4E, 0x44, 0xAE, 0x42, 0x60, 0x82];

    /// <summary>Dimensions réelles d'une image vérifiée.</summary>
    public sealed record ImageInfo(string Format, int Width, int Height);

    /// <summary>
    /// \A and \z anchor the whole string; "$" would also accept a trailing newline after the
    /// extension.
    /// </summary>
    private static readonly Regex StoredNameRegex = new(@"\A[0-9a-f]{64}\.(png|jpg)\z");

    /// <summary>
    /// Forme d'un fichier rangé sous <c>images/</c> : le SHA-256 du contenu (cf.
    /// <see cref="ExpectedSha256"/>), une extension minuscule correspondant au format réel — c'est ce qui
    /// rend inoffensive la <c>Content-Type</c> de la réponse (un <c>.html</c> ne pourrait jamais exister).
    /// </summary>
    public static bool IsStoredName(string? name) => name is not null && StoredNameRegex.IsMatch(name);

    /// <summary>
    /// Condensé attendu pour une URL d'image, ou <c>null</c> si l'URL ne suit pas la forme du dépôt.
    /// </summary>
    public static string? ExpectedSha256(Uri url)
    {
        // The last segment is unescaped before matching, so an escaped name is judged by its
        // decoded form. An empty segment list yields "", which never matches.
        string name = url.Segments.Length > 0
            ? Uri.UnescapeDataString(url.Segments[^1])
            : "";
        // The first 64 characters of a matching name are always the lowercase hex digest.
        return IsStoredName(name) ? name[..64] : null;
    }

    /// <summary>
    /// Vérifie une image à la signature — l'extension et le type MIME déclarés ne font foi de rien.
    /// </summary>
    /// <returns><c>null</c> si l'image est acceptable, sinon un message d'erreur en français.</returns>
    public static string? Check(string kind, ReadOnlySpan<byte> data, out ImageInfo? info)
    {
        // info stays null on every rejection path, so callers only see dimensions for an accepted
        // image.
        info = null;
        if (!IsValidKind(kind))
            return "Type d'image inconnu.";
        if (data.Length == 0)
            return "Fichier vide.";
        if (data.Length > MaxBytes)
            return $"Image trop volumineuse ({data.Length / 1024 / 1024d:0.0} Mo) : {MaxBytes / 1024 / 1024} Mo au plus.";

        string? error;
        // PNG is tested first, and the JPEG test checks there are three bytes before indexing.
        if (data.StartsWith(PngSignature))
            info = ReadPng(data, out error);
        else if (data.Length >= 3 && data[0] == 0xFF && data[1] == 0xD8 && data[2] == 0xFF)
            info = ReadJpeg(data, out error);
        else
            return "Ce fichier n'est pas une image PNG ou JPEG.";
        // When a reader returns null it has always set its error message.
        if (info is null)
            return error;

        (int minW, int minH, int maxW, int maxH) = Bounds(kind);
        // The long cast keeps width × height from overflowing. The largest background, 7680 × 4320
        // = 33,177,600, stays under MaxPixels.
        if (info.Width < minW || info.Height < minH || info.Width > maxW || info.Height > maxH || (long)info.Width * info.Height > MaxPixels)
            return $"Dimensions refusées pour une {KindLabel(kind)} : {info.Width} × {info.Height} px " +
                   $"(de {minW} × {minH} à {maxW} × {maxH} px).";
        return null;
    }

    /// <summary>
    /// Returns null with a French message in error, or the dimensions with error set to null.
    /// </summary>
    private static ImageInfo? ReadPng(ReadOnlySpan<byte> data, out string? error)
    {
        error = "Image PNG invalide ou incomplète.";
        // Minimum is 8 signature + 8 chunk header + 13 IHDR + 4 CRC + 12 IEND = 45 bytes, so the
        // fixed reads below stay in bounds.
        if (data.Length < PngSignature.Length + 8 + 13 + 4 + PngEnd.Length)
            return null;

        // Le premier bloc doit être un IHDR de 13 octets, qui porte les dimensions.
        if (BinaryPrimitives.ReadUInt32BigEndian(data[8..]) != 13 || !data.Slice(12, 4).SequenceEqual("IHDR"u8))
            return null;
        uint width = BinaryPrimitives.ReadUInt32BigEndian(data[16..]);
        uint height = BinaryPrimitives.ReadUInt32BigEndian(data[20..]);
        // Rejecting values above int.MaxValue keeps the later int casts exact; zero is never a
        // valid size.
        if (width > int.MaxValue || height > int.MaxValue || width == 0 || height == 0)
            return null;

        // Le fichier doit finir par le bloc IEND : pas de charge utile accolée à l'image.
        if (!data[^PngEnd.Length..].SequenceEqual(PngEnd))
        {
            // Overrides the default message so a truncated or padded file gets the more precise
            // explanation.
            error = "Image PNG incomplète, ou suivie de données étrangères à l'image.";
            return null;
        }
        // A non-null result is always paired with a null error.
        error = null;
        return new ImageInfo("png", (int)width, (int)height);
    }

    /// <summary>
    /// Same contract as ReadPng: either dimensions with a null error, or null with a message.
    /// </summary>
    private static ImageInfo? ReadJpeg(ReadOnlySpan<byte> data, out string? error)
    {
        error = "Image JPEG invalide ou incomplète.";
        // The end is checked before parsing, so nothing can be appended after the scan that the
        // segment walk never reaches.
        if (data.Length < 4 || data[^2] != 0xFF || data[^1] != 0xD9)
        {
            error = "Image JPEG incomplète, ou suivie de données étrangères à l'image.";
            return null;
        }
        // Parcours des segments jusqu'au premier scan (SOS) : les dimensions vivent dans le SOF, le
        // scan, lui, est déjà borné par le marqueur de fin vérifié ci-dessus.
        int i = 2;
        // Each step needs at least the marker pair and a two-byte length, so four bytes must
        // remain.
        while (i + 4 <= data.Length)
        {
            if (data[i] != 0xFF)
                return null;
            // Marker bytes follow a 0xFF prefix; the branches below decide whether a length field
            // follows.
            byte marker = data[i + 1];
            if (marker == 0xFF)
            {
                // Advancing a single byte lets the next 0xFF be read as the prefix of the real
                // marker.
                i++; // bourrage entre deux segments
                continue;
            }
            // 0x01 (TEM) and RST0–RST7 carry no length, so only the two marker bytes are skipped.
            if (marker is 0x01 or >= 0xD0 and <= 0xD7)
            {
                i += 2; // marqueur standalone, sans longueur
                continue;
            }
            // SOI, EOI or SOS showing up before any SOF means there are no dimensions to read, so
            // the file is refused.
            if (marker is 0xD8 or 0xD9 or 0xDA)
                return null;

            ushort length = BinaryPrimitives.ReadUInt16BigEndian(data[(i + 2)..]);
            // The segment length counts its own two bytes but not the marker, so the segment spans
            // i + 2 + length. Anything shorter than 2 or running past the buffer rejects the file.
            if (length < 2 || i + 2 + length > data.Length)
                return null;

            // C4, C8 and CC share the C0–CF range but are not frames, so they are skipped like any
            // other segment.
            bool isSof = marker is >= 0xC0 and <= 0xCF and not 0xC4 and not 0xC8 and not 0xCC;
            if (isSof)
            {
                // SOF layout after the marker is length (2 bytes), precision (1), height (2),
                // width (2). Seven bytes is the least length that keeps height and width inside
                // the segment.
                if (length < 7)
                    return null;
                // Offsets: i + 2 is the length, i + 4 the precision, i + 5 the height and i + 7
                // the width, all big-endian.
                ushort h = BinaryPrimitives.ReadUInt16BigEndian(data[(i + 5)..]);
                ushort w = BinaryPrimitives.ReadUInt16BigEndian(data[(i + 7)..]);
                // A zero dimension is refused here rather than left to the bounds check.
                if (w == 0 || h == 0)
                    return null;
                error = null;
                return new ImageInfo("jpg", w, h);
            }
            // Skips the two marker bytes plus the segment, which already counts its own length
            // field.
            i += 2 + length;
        }
        // Running out of bytes without finding a SOF rejects the file.
        return null;
    }
}
