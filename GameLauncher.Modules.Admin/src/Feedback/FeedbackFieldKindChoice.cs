using GameLauncher.Contracts.Feedback;
using GameLauncher.Mvvm;

namespace GameLauncher.Modules.Admin.Feedback;

/// <summary>
/// Choice offered by the panel for a new field: one kind of field, with its label, its icon and
/// the command that adds it.
/// </summary>
public sealed class FeedbackFieldKindChoice
{
    public FeedbackFieldKindChoice(FeedbackFieldKind kind, Action<FeedbackFieldKind> add)
    {
        Kind = kind;
        Label = FeedbackFieldEditor.KindLabel(kind);
        IconKey = FeedbackFieldEditor.KindIcon(kind);
        // The kind is captured here, so each button adds its own kind through the shared callback.
        AddCommand = new RelayCommand(() => add(kind));
    }

    public FeedbackFieldKind Kind { get; }
    public string Label { get; }
    public string IconKey { get; }
    public RelayCommand AddCommand { get; }
}
