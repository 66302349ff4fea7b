using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using GameLauncher.Contracts.Signing;

namespace GameLauncher.Contracts.Feedback;

/// <summary>Document des formulaires de <c>feedback</c> publiés.</summary>
public sealed record FeedbackFormsDocument
{
    /// <summary>Valeur attendue du champ <see cref="Format"/>.</summary>
    public const string FormatName = "gamelauncher-feedback-forms";

    /// <summary>Version de schéma prise en charge par ce launcher.</summary>
    public const int CurrentVersion = 1;

    /// <summary>Doit valoir <see cref="FormatName"/>.</summary>
    public string Format { get; init; } = FormatName;

    /// <summary>Version de schéma du document.</summary>
    public int Version { get; init; } = CurrentVersion;

    /// <summary>Révision du document.</summary>
    public long Revision { get; init; }

    /// <summary>Date du dernier changement du document.</summary>
    public DateTimeOffset? UpdatedAt { get; init; }

    /// <summary>Définitions actives, dans l'ordre d'affichage du sélecteur.</summary>
    public List<FeedbackForm> Forms { get; init; } = new();

    /// <summary>Signature de publication du document.</summary>
    public ContentSignature? Signature { get; init; }

    /// <summary>Recherche un formulaire par type.</summary>
    public FeedbackForm? Find(string kind) => (Forms ?? new List<FeedbackForm>()).FirstOrDefault(f => f.Kind == kind);

    /// <summary>Formulaires proposés au joueur, dans l'ordre d'affichage ; écarte les formulaires masqués.</summary>
    [JsonIgnore]
    public IEnumerable<FeedbackForm> Visible => (Forms ?? new List<FeedbackForm>()).Where(f => f is not null && !f.Hidden);
}

/// <summary>État des formulaires publiés.</summary>
public sealed record FeedbackFormsState
{
    /// <summary>Formulaires actuellement publiés.</summary>
    public FeedbackFormsDocument Document { get; init; } = new();

    /// <summary>La publication est possible.</summary>
    public bool PublishingEnabled { get; init; }

    /// <summary>URL publique du document.</summary>
    public string? PublicUrl { get; init; }

    /// <summary>Auteur de la dernière modification du document.</summary>
    public string? UpdatedBy { get; init; }
}

/// <summary>Demande de publication des formulaires.</summary>
public sealed record FeedbackFormsPublishRequest
{
    /// <summary>Révision sur laquelle se base la publication.</summary>
    public long BaseRevision { get; init; }

    /// <summary>Document à publier.</summary>
    public FeedbackFormsDocument Document { get; init; } = new();
}
