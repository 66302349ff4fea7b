using System.Text.Json;
using System.Text.Json.Serialization;

namespace GameLauncher.Contracts.Feedback;

/// <summary>
/// Type d'un champ de formulaire. L'ordre est celui des boutons « ajouter un champ » de l'éditeur.
/// Écrit par son nom (camelCase) dans le JSON comme dans l'empreinte signée des formulaires.
/// </summary>
[JsonConverter(typeof(FeedbackFieldKindConverter))]
public enum FeedbackFieldKind
{
    /// <summary>Zone de texte sur plusieurs lignes.</summary>
    Multiline,
    /// <summary>Texte court, sur une ligne.</summary>
    Text,
    /// <summary>Liste : un choix.</summary>
    Choice,
    /// <summary>Cases à cocher : plusieurs choix.</summary>
    Checkboxes,
    /// <summary>Case oui/non.</summary>
    YesNo,
    /// <summary>Note en étoiles.</summary>
    Rating,
}

/// <summary>Noms camelCase pour <see cref="FeedbackFieldKind"/>.</summary>
public sealed class FeedbackFieldKindConverter()
    : JsonStringEnumConverter<FeedbackFieldKind>(JsonNamingPolicy.CamelCase);
