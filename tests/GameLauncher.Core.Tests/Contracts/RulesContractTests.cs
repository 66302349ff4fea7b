/*
 * Feeds hand-built input to the shared text, catalog, feedback, proof and invitation-code rules
 * and checks what each returns: the cleaned value, null or false for a refusal, and the messages
 * added to an error list. Several tests compare digests, so normalizing, serializing and parsing
 * must leave unchanged whatever a digest covers.
 */
using System.Text;
using GameLauncher.Contracts;
using GameLauncher.Contracts.Catalog;
using GameLauncher.Contracts.Feedback;
using GameLauncher.Contracts.Security;
using GameLauncher.Contracts.Signing;

namespace GameLauncher.Core.Tests.Contracts;

/// <summary>Règles partagées par le client et le serveur (GameLauncher.Contracts).</summary>
public class RulesContractTests
{
    /// <summary>
    /// Runs of spaces and tabs collapse to one space, the ends are trimmed, and emoji and accents
    /// stay. A line break, U+FFFF, blank text, or a result over maxLength (6 letters against 5)
    /// gives null instead of a shortened string.
    /// </summary>
    [Theory]
    [InlineData("  Mon \t  titre  ", 20, "Mon titre")]
    [InlineData("Jeu 😀 été", 20, "Jeu 😀 été")]
    [InlineData("ligne\nautre", 20, null)]
    [InlineData("ab\uFFFFc", 20, null)]
    [InlineData("   ", 20, null)]
    [InlineData("abcdef", 5, null)]
    public void CleanLineKeepsOneVisibleLine(string input, int maxLength, string? expected)
        => Assert.Equal(expected, ApiText.CleanLine(input, maxLength));

    [Fact]
    public void CatalogNormalizeKeepsValidValuesAndDropsBadOnes()
    {
        var document = new CatalogDocument
        {
            Launcher = new CatalogLauncher { LauncherName = "  Mes   jeux ", DefaultGame = "mauvais id", GameOrder = ["MonJeu", "monjeu", "x y", "Autre"] },
            Games = new Dictionary<string, CatalogGame>(StringComparer.Ordinal)
            {
                ["MonJeu"] = new()
                {
                    GameName = "Mon Jeu", Tagline = "ligne\ncassée", WebsiteUrl = "ftp://exemple.org", Theme = "bleu nuit",
                    UpdateCheckIntervalMinutes = 3, Icon = "https://ailleurs.example/images/a.png",
                    Background = "https://cdn.example/images/" + new string('a', 64) + ".png",
                    Links = [new CatalogLink { Kind = "myspace", Label = "Forum", Url = "https://forum.example" },
                             new CatalogLink { Kind = "discord", Url = "javascript:alert(1)" }],
                },
                ["monjeu"] = new() { GameName = "Doublon" },
                ["x y"] = new() { GameName = "Invalide" },
            },
        };
        var errors = new List<string>();

        // cdn.example is the allowed host: the Icon on ailleurs.example is dropped, while the
        // Background under cdn.example is kept.
        var normalized = CatalogRules.Normalize(document, "cdn.example", errors);

        // Only MonJeu survives: monjeu differs from it only in case, and x y, with its space, is
        // dropped. The same two ids leave GameOrder, while Autre stays there even though it has no
        // game.
        var game = Assert.Single(normalized.Games).Value;
        // Each other field was given one bad value (a line break, an ftp address, the theme, an
        // interval of 3, an icon off the allowed host) and comes back null rather than repaired.
        Assert.Equal(("Mon Jeu", null, null, null, null, null), (game.GameName, game.Tagline, game.WebsiteUrl, game.Theme, game.UpdateCheckIntervalMinutes, game.Icon));
        Assert.Equal(document.Games["MonJeu"].Background, game.Background);
        // The unknown kind myspace becomes other with its label kept, and the javascript: link is
        // removed outright.
        Assert.Equal(("other", "Forum"), (Assert.Single(game.Links!).Kind, game.Links![0].Label));
        Assert.Equal(("Mes jeux", null), (normalized.Launcher.LauncherName, normalized.Launcher.DefaultGame));
        Assert.Equal(["MonJeu", "Autre"], normalized.Launcher.GameOrder!);
        Assert.Equal(10, errors.Count);

        // Une seconde passe ne change plus rien : l'admin signe exactement ce que le joueur relit.
        var again = new List<string>();
        Assert.Equal(ContentSigning.CatalogDigest(normalized), ContentSigning.CatalogDigest(CatalogRules.Normalize(normalized, "cdn.example", again)));
        Assert.Empty(again);
        Assert.True(CatalogRules.PublishedSize(normalized) > 0);
    }

    /// <summary>
    /// Builds a bug-kind submission for MonJeu from id/value pairs; a repeated id would make
    /// ToDictionary throw.
    /// </summary>
    private static FeedbackSubmission Bug(string title, params (string Id, string Value)[] fields) => new()
    {
        GameId = "MonJeu", Kind = "bug", Title = title,
        Fields = fields.ToDictionary(f => f.Id, f => f.Value),
    };

    private static readonly (string, string)[] BugFields =
        [("category", "crash"), ("severity", "minor"), ("frequency", "once"), ("steps", "1. Lancer\r\n\r\n\r\n\r\n2. Planter  "), ("actual", "Plantage")];

    [Fact]
    public void FeedbackSubmissionIsValidatedAndCleaned()
    {
        var errors = new List<string>();
        var clean = FeedbackRules.Validate(Bug("  Le jeu   plante ", BugFields), errors);

        Assert.Empty(errors);
        Assert.Equal("Le jeu plante", clean!.Title);
        // The four CRLF breaks come back as three LF breaks, and the trailing spaces are trimmed.
        Assert.Equal("1. Lancer\n\n\n2. Planter", clean.Fields["steps"]);
    }

    /// <summary>
    /// Each case has one fault: a four-letter title, severity fatal, an unknown field id, a line
    /// break in the title, an empty actual field, or U+202E inside steps.
    /// </summary>
    [Theory]
    [InlineData("Bref", "category", "crash")]
    [InlineData("Titre correct", "severity", "fatal")]
    [InlineData("Titre correct", "inconnu", "x")]
    [InlineData("Titre\ncoupé", "category", "crash")]
    [InlineData("Titre correct", "actual", "")]
    [InlineData("Titre correct", "steps", "a\u202Eb")]
    public void FeedbackSubmissionBreakingARuleIsRefused(string title, string field, string value)
    {
        // The field under test replaces its entry in the valid set, or is added if new, so each
        // case breaks exactly one rule.
        var fields = BugFields.Where(f => f.Item1 != field).Append((field, value)).ToArray();
        var errors = new List<string>();

        Assert.Null(FeedbackRules.Validate(Bug(title, fields), errors));
        Assert.NotEmpty(errors);
    }

    [Fact]
    public void FeedbackFormsRoundTripWithTheSameDigest()
    {
        var document = FeedbackFormRules.Defaults() with { Revision = 1 };
        var json = FeedbackFormRules.Serialize(document);

        Assert.True(FeedbackFormRules.Validate(document, new List<string>()));
        Assert.Contains("\"kind\": \"multiline\"", json);
        Assert.Equal(FeedbackFormRules.Digest(document), FeedbackFormRules.Digest(FeedbackFormRules.Parse(Encoding.UTF8.GetBytes(json))!));
    }

    public static TheoryData<string> FormFaults => new() { "texte trop long", "choix sur oui/non", "espaces en trop", "étoiles", "identifiant" };

    [Theory]
    [MemberData(nameof(FormFaults))]
    public void FeedbackFormBreakingALimitIsRefused(string fault)
    {
        // Each case adds one field past one limit: a MaxLength of 500, options on a yes/no field,
        // a double space in a label, a rating out of 4, or an id with capitals and a hyphen.
        var field = fault switch
        {
            "texte trop long" => new FeedbackField("version", "Version", FeedbackFieldKind.Text, false, MaxLength: 500),
            "choix sur oui/non" => new FeedbackField("ok", "D'accord ?", FeedbackFieldKind.YesNo, false, Options: [new("a", "A"), new("b", "B")]),
            "espaces en trop" => new FeedbackField("nom", "Votre  avis", FeedbackFieldKind.Multiline, false),
            "étoiles" => new FeedbackField("note", "Note", FeedbackFieldKind.Rating, false, RatingMax: 4),
            _ => new FeedbackField("Nom-Invalide", "Nom", FeedbackFieldKind.Multiline, false),
        };
        // The fault goes on the fourth built-in form, which is published alone, so the single
        // expected error can only come from the added field.
        var form = FeedbackForms.All[3] with { Fields = [.. FeedbackForms.All[3].Fields, field] };
        var document = FeedbackFormRules.Defaults() with { Revision = 1, Forms = [form] };
        var errors = new List<string>();

        Assert.False(FeedbackFormRules.Validate(document, errors));
        Assert.Single(errors);
    }

    [Fact]
    public void FeedbackProofSolutionVerifiesForItsOwnChallengeOnly()
    {
        var nonce = new byte[16];
        var solution = FeedbackProof.Solve(nonce, 8);

        Assert.True(FeedbackProof.Verify(nonce, 8, solution));
        // Valeur figée : le serveur vérifie la même empreinte (solution sur 8 octets gros-boutistes).
        Assert.True(FeedbackProof.Verify(nonce, 16, "1741753947856314308"));
        // The next number fails, and so does the frozen solution once the first nonce byte becomes
        // 1, so a solution holds only for its own nonce.
        Assert.False(FeedbackProof.Verify(nonce, 16, "1741753947856314309"));
        Assert.False(FeedbackProof.Verify([1, .. nonce[1..]], 16, "1741753947856314308"));
        // Malformed texts fail even at difficulty 0: empty text, a minus or plus sign, an inner
        // space, a value too large for 8 bytes, and non-ASCII digits.
        foreach (var malformed in new[] { "", "-1", "+5", "1 2", "99999999999999999999", "١٢" })
            Assert.False(FeedbackProof.Verify(nonce, 0, malformed));
    }

    /// <summary>
    /// Spaces and hyphens are dropped and letters are upper-cased. Codes of 31 or 33 characters, or
    /// holding 0, are refused; the accepted code uses only A–Z and 2–7.
    /// </summary>
    [Theory]
    [InlineData(" abcd-efgh ijkl-mnop-qrst-uvwx-yz23-4567 ", "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567")]
    [InlineData("ABCDEFGHIJKLMNOPQRSTUVWXYZ23456", null)]
    [InlineData("ABCDEFGHIJKLMNOPQRSTUVWXYZ2345678", null)]
    [InlineData("ABCDEFGHIJKLMNOPQRSTUVWXYZ234560", null)]
    public void InvitationCodeIsNormalizedOrRefused(string typed, string? expected)
    {
        Assert.Equal(expected, InvitationCodes.Normalize(typed));
        var generated = InvitationCodes.Generate();
        Assert.Equal(generated.Replace("-", ""), InvitationCodes.Normalize(generated.ToLowerInvariant()));
    }
}
