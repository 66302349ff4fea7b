/*
 * Holds one editable option of a choice field. Its id stays fixed while its label can change, and
 * each real label change calls the shared callback. Moving and removing are handed to the field
 * editor that created it.
 */
using GameLauncher.Contracts;
using GameLauncher.Contracts.Feedback;
using GameLauncher.Mvvm;

namespace GameLauncher.Modules.Admin.Feedback;

/// <summary>One option of a choice field: its label is shown, its id is the value sent back.</summary>
public sealed class FeedbackOptionEditor : ObservableObject
{
    private readonly Action _changed;
    private string _label;

    public FeedbackOptionEditor(string id, string label, Action changed, Action<FeedbackOptionEditor, int> move, Action<FeedbackOptionEditor> remove)
    {
        Id = id;
        _label = label;
        _changed = changed;
        MoveUpCommand = new RelayCommand(() => move(this, -1));
        MoveDownCommand = new RelayCommand(() => move(this, +1));
        RemoveCommand = new RelayCommand(() => remove(this));
    }

    public string Id { get; }

    public string Label
    {
        get => _label;
        set
        {
            if (SetProperty(ref _label, value ?? ""))
                _changed();
        }
    }

    public RelayCommand MoveUpCommand { get; }
    public RelayCommand MoveDownCommand { get; }
    public RelayCommand RemoveCommand { get; }

    /// <summary>
    /// Label cleaned by ApiText.CleanLine with a limit of 60; a null result keeps the raw label.
    /// </summary>
    public FeedbackOption Build() => new(Id, ApiText.CleanLine(_label, 60) ?? _label);
}
