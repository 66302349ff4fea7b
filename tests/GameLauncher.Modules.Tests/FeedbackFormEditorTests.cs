/*
 * Tests the admin editors for feedback forms. FeedbackFormEditor adds fields through one command
 * per field kind, reports edits through its callback, and builds a FeedbackForm that
 * FeedbackFormRules must accept. FeedbackFieldEditor builds a field that keeps only the settings
 * its kind uses, and a form is limited to fifteen fields.
 */
using GameLauncher.Contracts.Feedback;
using GameLauncher.Modules.Admin.Feedback;

namespace GameLauncher.Modules.Tests;

public sealed class FeedbackFormEditorTests
{
    private static FeedbackFormEditor NewForm(Action changed) =>
        new(new FeedbackForm("type_1", "Nouveau type", "Décrivez votre demande.", "Forum", "", false, []), changed, isNew: true);

    [Fact]
    public void L_editeur_construit_un_type_de_demande_publiable()
    {
        var changes = 0;
        var editor = NewForm(() => changes++);
        // This adds one field of each kind in FieldKinds order, and each id is a kind prefix
        // followed by a running number from 1.
        foreach (var choice in editor.FieldKinds) choice.AddCommand.Execute(null);
        editor.Label = "Compte";
        editor.TechByDefault = true;

        var form = editor.Build();

        Assert.Equal("Compte", form.Label);
        Assert.True(form.TechByDefault);
        Assert.Equal([FeedbackFieldKind.Multiline, FeedbackFieldKind.Text, FeedbackFieldKind.Choice,
            FeedbackFieldKind.Checkboxes, FeedbackFieldKind.YesNo, FeedbackFieldKind.Rating], form.Fields.Select(f => f.Kind));
        Assert.Equal(["texte_1", "ligne_2", "liste_3", "cases_4", "oui_non_5", "note_6"], form.Fields.Select(f => f.Id));
        Assert.Equal("Zone de texte", form.Fields[0].Label);
        // The multiline field gets a default max length of 2000 and the short text field 120.
        Assert.Equal([2000, 120], form.Fields.Take(2).Select(f => f.MaxLength));
        Assert.True(changes > 0);
        var errors = new List<string>();
        // The built form must pass the publishing rules, and any errors are joined into the
        // failure message.
        Assert.True(FeedbackFormRules.Validate(new FeedbackFormsDocument { Revision = 1, Forms = [form] }, errors),
            string.Join("\n", errors));
    }

    [Theory]
    [InlineData(FeedbackFieldKind.Multiline, "Zone de texte", false, true, false)]
    [InlineData(FeedbackFieldKind.Text, "Texte court", false, true, false)]
    [InlineData(FeedbackFieldKind.Choice, "Liste déroulante", true, false, true)]
    [InlineData(FeedbackFieldKind.Checkboxes, "Cases à cocher", true, false, false)]
    [InlineData(FeedbackFieldKind.YesNo, "Case oui/non", false, false, true)]
    [InlineData(FeedbackFieldKind.Rating, "Étoiles", false, false, true)]
    public void Un_champ_n_envoie_que_les_reglages_de_son_type(
        FeedbackFieldKind kind, string label, bool hasOptions, bool hasMaxLength, bool canShowInList)
    {
        // Every setting is filled in, whatever the kind: max length 150, two options, rating max
        // 10 and shown in list.
        var editor = new FeedbackFieldEditor(
            new FeedbackField("champ", "Champ", kind, false, null, 150, [new("a", "A"), new("b", "B")], 10, ShowInList: true),
            isNew: false, () => { }, (_, _) => { }, _ => { });

        var field = editor.Build();

        Assert.Equal(label, editor.KindText);
        Assert.Equal(hasOptions ? 2 : 0, field.Choices.Count);
        // Kinds without a length limit fall back to 2000, and non-rating kinds to a rating max of
        // 5. Checkboxes drops the show-in-list flag, unlike Choice.
        Assert.Equal(hasMaxLength ? 150 : 2000, field.MaxLength);
        Assert.Equal(canShowInList, field.ShowInList);
        Assert.Equal(kind == FeedbackFieldKind.Rating ? 10 : 5, field.RatingMax);
    }

    [Fact]
    public void Un_type_de_demande_garde_quinze_champs_au_plus()
    {
        var editor = NewForm(() => { });
        var text = editor.FieldKinds.Single(k => k.Kind == FeedbackFieldKind.Text);
        // Sixteen adds on a form capped at fifteen leave the last add unapplied, and adding stays
        // disabled until a field is removed.
        for (var i = 0; i < 16; i++) text.AddCommand.Execute(null);

        Assert.Equal(15, editor.Fields.Count);
        Assert.False(editor.AddFieldsEnabled);
        editor.Fields[0].RemoveCommand.Execute(null);
        Assert.True(editor.AddFieldsEnabled);
    }
}
