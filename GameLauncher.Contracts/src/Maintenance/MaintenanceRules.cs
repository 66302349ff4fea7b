using GameLauncher.Contracts.Feedback;
using System.Text.Json;
using System.Text.Json.Serialization;
using GameLauncher.Contracts.Signing;

namespace GameLauncher.Contracts.Maintenance;

/// <summary>règles du mode maintenance : messages, documents, digest de signature, validation.</summary>
public static class MaintenanceRules
{
    /// <summary>taille maximale d'un document, en octets.</summary>
    public const int MaxBytes = 8 * 1024;

    /// <summary>message : 300 caractères au plus.</summary>
    public const int MaxMessageLength = 300;

    /// <summary>message : 6 lignes au plus.</summary>
    public const int MaxMessageLines = 6;

    /// <summary>titre affiché par le launcher — pas dans le document.</summary>
    public const string Title = "Maintenance en cours";

    /// <summary>sous-titre affiché par le launcher — idem.</summary>
    public const string Subtitle = "Merci de revenir plus tard.";

    /// <summary>avance tolérée sur « Since ».</summary>
    public static readonly TimeSpan MaxSinceSkew = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Indented copy of the API options, used only for files a person reads; the wire format keeps
    /// ApiJson.Options.
    /// </summary>
    private static readonly JsonSerializerOptions FileOptions = new(ApiJson.Options) { WriteIndented = true };

    /// <summary>document par défaut : maintenance désactivée.</summary>
    public static MaintenanceDocument Defaults()
        => new() { Revision = 0, Enabled = false };

    /// <summary>lit un <c>maintenance.json</c>. Tolère un BOM UTF-8 de tête.</summary>
    public static MaintenanceDocument? Parse(ReadOnlySpan<byte> json)
    {
        // Size is checked on the raw bytes before any parsing, so an oversized file is rejected
        // with a readable message instead of being deserialized.
        if (json.Length > MaxBytes)
            throw new JsonException($"fichier de maintenance trop volumineux (au plus {MaxBytes / 1024} Ko)");
        // BOM UTF-8
        if (json.StartsWith((ReadOnlySpan<byte>)[0xEF, 0xBB, 0xBF]))
            json = json[3..];
        // Returns null when the JSON text is the literal null; callers must handle that as well as
        // a thrown JsonException.
        return JsonSerializer.Deserialize<MaintenanceDocument>(json, ApiJson.Options);
    }

    /// <summary>sérialise avec indentation (fichier lu par un humain).</summary>
    public static string Serialize(MaintenanceDocument document)
        => JsonSerializer.Serialize(document, FileOptions);

    /// <summary>
    /// Fixed field order and types for the signed bytes; UpdatedAt and Signature are left out so
    /// re-stamping or signing never changes the digest.
    /// </summary>
    private sealed record CanonicalMaintenance(
        string Format, int Version, long Revision, bool Enabled, string? Message, long? Since);

    /// <summary>digest de la signature du document — tous les champs de contenu ; jamais <c>UpdatedAt</c>.</summary>
    public static string Digest(MaintenanceDocument document)
    {
        // Empty and null messages hash the same, since WhenWritingNull then drops the field.
        var message = string.IsNullOrEmpty(document.Message) ? null : document.Message;
        // Since is reduced to whole Unix seconds, e.g. 12:00:00.400Z and 12:00:00Z give the same
        // digest; Validate rejects the fractional form.
        return ContentSigning.Sha256(JsonSerializer.SerializeToUtf8Bytes(
            new CanonicalMaintenance(
                document.Format ?? "",
                document.Version,
                document.Revision,
                document.Enabled,
                message,
                document.Since == null ? null : document.Since.Value.ToUnixTimeSeconds()),
            CanonicalOptions));
    }

    /// <summary>
    /// Compact camelCase with nulls omitted: changing any of these settings changes every digest
    /// and breaks existing signatures.
    /// </summary>
    private static readonly JsonSerializerOptions CanonicalOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = false,
    };

    /// <summary>nettoie le message ; <c>null</c> et <paramref name="problem"/> renseigné s'il est trop long, a trop de lignes, ou s'il contient un lien/une adresse de site.</summary>
    public static string? CleanMessage(string? value, out string? problem)
    {
        // Length and whitespace rules come from the shared feedback cleaner; its problem is passed
        // back unchanged.
        var cleaned = FeedbackRules.CleanMultiline(value, MaxMessageLength, out problem);
        if (problem != null)
            return null;
        if (cleaned == null)
            return null;
        // Line count is newlines plus one, so "a\nb" counts as two lines.
        if (cleaned.Count(c => c == '\n') + 1 > MaxMessageLines)
        {
            problem = $"{MaxMessageLines} lignes au plus.";
            return null;
        }
        if (FeedbackLinks.Contains(cleaned))
        {
            problem = "aucun lien ni adresse de site n'est accepté (les joueurs ne doivent pas être renvoyés vers un site depuis ce message).";
            return null;
        }
        return cleaned;
    }

    /// <summary>valide un document : format, révision, message, « Since » à la seconde près et pas dans le futur au-delà de <see cref="MaxSinceSkew"/> s'il est renseigné.</summary>
    public static bool Validate(MaintenanceDocument document, ICollection<string> errors, DateTimeOffset? now = null)
    {
        var before = errors.Count;
        if (document == null)
        {
            errors.Add("Document de maintenance absent.");
            return false;
        }
        if (document.Format != MaintenanceDocument.FormatName || document.Version != MaintenanceDocument.CurrentVersion)
            errors.Add($"Format du mode maintenance non pris en charge ({document.Format} v{document.Version}).");
        if (document.Revision < 1)
            errors.Add("Révision invalide (1 au moins).");

        if (document.Message != null)
        {
            // A stored message must already be in cleaned form; an ordinal comparison catches any
            // difference the cleaner would make.
            var cleaned = CleanMessage(document.Message, out var problem);
            if (problem != null)
                errors.Add("Message : " + problem);
            else if (!string.Equals(cleaned, document.Message, StringComparison.Ordinal))
                errors.Add("Message : texte non nettoyé (espaces, lignes vides).");
        }

        if (document.Enabled)
        {
            // default(DateTimeOffset) counts as absent, the same as null.
            if (document.Since is not { } since || since == default)
            {
                errors.Add("Début de la maintenance absent.");
            }
            else
            {
                // Sub-second ticks are refused because the digest keeps only whole seconds.
                if (since.UtcTicks % TimeSpan.TicksPerSecond != 0)
                    errors.Add("Début de la maintenance : à la seconde près.");
                else if (now is { } current && since > current + MaxSinceSkew)
                    errors.Add("Début de la maintenance dans le futur : vérifiez l'heure de Windows.");
            }
        }
        else
        {
            if (document.Since != null)
                errors.Add("Maintenance désactivée : pas de date de début.");
            if (document.Message != null)
                errors.Add("Maintenance désactivée : pas de message.");
        }

        // Success depends only on errors added by this call, so errors collected earlier do not
        // count.
        return errors.Count == before;
    }

    /// <summary>une ligne de bilan.</summary>
    public static string Describe(MaintenanceDocument document)
    {
        if (!document.Enabled)
            return "désactivée";
        var message = document.Message is { } text ? " — message : « " + OneLine(text) + " »" : " (sans message)";
        return "activée" + message;
    }

    private static string OneLine(string text)
    {
        var flat = text.Replace('\n', ' ');
        // Cuts to 119 characters plus an ellipsis, keeping the line at 120.
        return flat.Length <= 120 ? flat : flat[..119] + "…";
    }
}
