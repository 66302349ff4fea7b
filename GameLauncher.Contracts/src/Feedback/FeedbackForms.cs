/*
 * Holds the launcher's built-in catalogue of four feedback forms (review, feature request, bug and
 * other), in the order the launcher shows them. Each form is built from a positional FeedbackForm
 * record that holds a list of FeedbackField entries, and Choice fields carry FeedbackOption arrays
 * made by the O helper. All is built once, when the class is first used, and is shared read-only
 * by every caller. Find scans All for a form kind, and KindLabel builds on Find to turn a kind
 * into a display label. CurrentVersion and FeedbackFormsDocument.CurrentVersion are two separate
 * literals that both equal 1, so changing one does not change the other.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using GameLauncher.Contracts.Signing;

namespace GameLauncher.Contracts.Feedback;

/// <summary>Catalogue built-in des formulaires de <c>feedback</c> proposés par défaut au joueur.</summary>
public static class FeedbackForms
{
    /// <inheritdoc cref="FeedbackFormsDocument.CurrentVersion"/>
    public const int CurrentVersion = 1;

    /// <summary>Tous les formulaires embarqués, dans l'ordre d'affichage du launcher.</summary>
    public static readonly IReadOnlyList<FeedbackForm> All = new[]
    {
        new FeedbackForm(
            "review",
            "Avis",
            "Dites-nous ce que vous pensez du jeu.",
            "Star",
            "Votre avis en une phrase",
            false,
            new List<FeedbackField>
            {
                new("rating", "Note", FeedbackFieldKind.Rating, true, null, 2000, null, 5, true),
                new("topic", "Sujet", FeedbackFieldKind.Choice, true, null, 2000, new[]
                {
                    O("overall", "Le jeu dans son ensemble"),
                    O("gameplay", "Gameplay"),
                    O("graphics", "Graphismes"),
                    O("sound", "Son et musique"),
                    O("performance", "Performances"),
                    O("story", "Histoire et ambiance"),
                    O("launcher", "Launcher"),
                    O("other", "Autre"),
                }, 5, false),
                new("liked", "Ce que vous aimez", FeedbackFieldKind.Multiline, false, "Ce qui vous plaît le plus.", 1500, null, 5, false),
                new("improve", "Ce qui pourrait être amélioré", FeedbackFieldKind.Multiline, false, "Ce qui vous gêne ou vous manque.", 1500, null, 5, false),
                new("recommend", "Recommanderiez-vous le jeu ?", FeedbackFieldKind.Choice, false, null, 2000, new[]
                {
                    O("yes", "Oui"),
                    O("maybe", "Peut-être"),
                    O("no", "Non"),
                }, 5, false),
            },
            false,
            true,
            null),
        new FeedbackForm(
            "feature",
            "Demande d'évolution",
            "Proposez une idée ou une amélioration.",
            "Lightbulb",
            "Votre idée en une phrase",
            false,
            new List<FeedbackField>
            {
                new("area", "Domaine", FeedbackFieldKind.Choice, true, null, 2000, new[]
                {
                    O("gameplay", "Gameplay"),
                    O("content", "Contenu (niveaux, objets, ennemis…)"),
                    O("interface", "Interface et menus"),
                    O("accessibility", "Accessibilité"),
                    O("launcher", "Launcher"),
                    O("other", "Autre"),
                }, 5, false),
                new("idea", "Description de l'idée", FeedbackFieldKind.Multiline, true, "Décrivez ce que vous aimeriez voir dans le jeu.", 2000, null, 5, false),
                new("problem", "Quel problème cela résoudrait-il ?", FeedbackFieldKind.Multiline, false, "Facultatif : pourquoi cette idée vous semble utile.", 1500, null, 5, false),
                new("importance", "Importance pour vous", FeedbackFieldKind.Choice, false, null, 2000, new[]
                {
                    O("bonus", "Un petit plus"),
                    O("useful", "Utile"),
                    O("important", "Importante"),
                }, 5, false),
            },
            false,
            true,
            null),
        new FeedbackForm(
            "bug",
            "Bug",
            "Signalez un problème rencontré dans le jeu ou le launcher.",
            "Bug",
            "Le problème en une phrase",
            true,
            new List<FeedbackField>
            {
                new("category", "Catégorie", FeedbackFieldKind.Choice, true, null, 2000, new[]
                {
                    O("crash", "Plantage ou fermeture du jeu"),
                    O("graphics", "Graphismes"),
                    O("sound", "Son"),
                    O("gameplay", "Gameplay"),
                    O("performance", "Performances (lenteurs, saccades)"),
                    O("install", "Installation ou mise à jour"),
                    O("launcher", "Launcher"),
                    O("other", "Autre"),
                }, 5, false),
                new("severity", "Gravité", FeedbackFieldKind.Choice, true, null, 2000, new[]
                {
                    O("minor", "Mineur"),
                    O("annoying", "Gênant"),
                    O("blocking", "Bloquant"),
                    O("crash", "Plantage"),
                }, 5, true),
                new("frequency", "Fréquence", FeedbackFieldKind.Choice, true, null, 2000, new[]
                {
                    O("always", "À chaque fois"),
                    O("often", "Souvent"),
                    O("sometimes", "Parfois"),
                    O("once", "Une seule fois"),
                }, 5, false),
                new("steps", "Étapes pour reproduire", FeedbackFieldKind.Multiline, true, "1. Je lance une partie…\n2. J'ouvre l'inventaire…", 2000, null, 5, false),
                new("expected", "Résultat attendu", FeedbackFieldKind.Multiline, false, "Ce qui aurait dû se passer.", 1000, null, 5, false),
                new("actual", "Résultat obtenu", FeedbackFieldKind.Multiline, true, "Ce qui s'est passé à la place (message d'erreur…).", 1500, null, 5, false),
            },
            false,
            true,
            null),
        new FeedbackForm(
            "other",
            "Autre",
            "Une question, une remarque, autre chose.",
            "Forum",
            "Le sujet de votre message",
            false,
            new List<FeedbackField>
            {
                new("message", "Message", FeedbackFieldKind.Multiline, true, "Votre message.", 2000, null, 5, false),
            },
            false,
            true,
            null),
    };

    /// <summary>
    /// Keeps the option tables short by building a FeedbackOption from an id and a label. Option
    /// ids only need to be unique within one field. For example, "crash" is used both in the bug
    /// form's category field and in its severity field, and "other" is both a form kind and an
    /// option id.
    /// </summary>
    private static FeedbackOption O(string id, string label) => new(id, label);

    /// <summary>Recherche un formulaire embarqué par son type.<br/>
    /// Renvoie <c>null</c> si le type est inconnu — l'appelant doit s'en préserver.</summary>
    public static FeedbackForm? Find(string? kind)
    {
        // Compares strings with ==, which is ordinal and case-sensitive, so "Bug" does not match
        // the "bug" form. A null kind finds nothing, because every built-in Kind is a non-null
        // literal. If two forms ever shared a kind, the first one in All would win. The four shown
        // kinds are all distinct.
        return All.FirstOrDefault(f => f.Kind == kind);
    }

    /// <summary>Libellé d'un type de formulaire ; retombe sur le type brut s'il est inconnu.</summary>
    public static string KindLabel(string? kind)
    {
        // Falls back in three steps. A known kind gives the form's label, so "bug" gives "Bug". An
        // unknown kind is returned unchanged, so "crash" gives "crash". A null kind makes both
        // Find and kind null, so the result is "?". The method never returns null.
        return Find(kind)?.Label ?? kind ?? "?";
    }
}
