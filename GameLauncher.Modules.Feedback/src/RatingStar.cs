using GameLauncher.Mvvm;

namespace GameLauncher.Modules.Feedback;

/// <summary>
/// Une etoile de la note : elle sait quelle valeur elle choisit dans son champ.
/// </summary>
public sealed class RatingStar : ObservableObject
{
    private bool _isOn;

    /// <summary>
    /// Max defaults to 5, the only ceiling with worded tooltips; any other ceiling shows "3 / 7"
    /// style text.
    /// </summary>
    public RatingStar(int value, Action<int> select, int max = 5)
    {
        Value = value;
        Max = max;
        // The captured rank, not IsOn, is what the field receives, so clicking a star always sets
        // exactly that rating.
        SelectCommand = new RelayCommand(() => select(value));
    }

    /// <summary>Le rang de l'etoile, de 1 au plafond du champ.</summary>
    public int Value { get; }

    /// <summary>Le plafond du champ.</summary>
    public int Max { get; }

    /// <summary>L'info-bulle « N étoiles : …» sur 5 etoiles ; un autre plafond : le numero.</summary>
    public string ToolTip => Max != 5
        ? $"{Value} / {Max}"
        : Value switch
        {
            1 => "1 étoile : décevant",
            2 => "2 étoiles : moyen",
            3 => "3 étoiles : bien",
            4 => "4 étoiles : très bien",
            _ => "5 étoiles : excellent",
        };

    public bool IsOn { get => _isOn; set => SetProperty(ref _isOn, value); }

    public RelayCommand SelectCommand { get; }
}
