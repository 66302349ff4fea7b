using GameLauncher.Contracts.Feedback;
using GameLauncher.Mvvm;

namespace GameLauncher.Modules.Feedback;

/// <summary>
/// Une case de la liste a cocher : elle previent son champ quand elle change.
/// </summary>
public sealed class FeedbackCheckOption : ObservableObject
{
    private readonly Action _changed;
    private bool _isChecked;

    public FeedbackCheckOption(FeedbackOption option, Action changed)
    {
        Option = option;
        _changed = changed;
    }

    public FeedbackOption Option { get; }

    public string Label => Option.Label;

    public bool IsChecked
    {
        get => _isChecked;
        // The field is told only when the value really changes, so setting the same state twice
        // does not clear its error.
        set { if (SetProperty(ref _isChecked, value)) _changed(); }
    }
}
