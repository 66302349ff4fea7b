/*
 * Editors that keep a modifiable copy of catalog settings and turn it back into contract objects,
 * where null means leave the value alone. Each setter reports a real change through the shared
 * callback, and IsDirty is set only from inside the assembly. LauncherEditor builds a list of
 * default-game choices whose first entry has a null Value. Load fills fields without firing the
 * callback. ToCatalog then compares the edited values with the declared ones.
 */
using System.Runtime.CompilerServices;
using GameLauncher.Contracts.Catalog;
using GameLauncher.Core.Models;
using GameLauncher.Mvvm;

namespace GameLauncher.Modules.Admin.Catalog;

// Éditeurs du panneau catalogue : miroir modifiable du catalogue public, avec
// détection des modifications et conversion vers le format du contrat
// (null = ne pas toucher).
public sealed record Choice(string? Value, string Label)
{
    public override string ToString() => Label;
}

public abstract class CatalogEditor : ObservableObject
{
    private readonly Action _changed;
    private bool _isDirty;

    protected CatalogEditor(Action changed) => _changed = changed;

    public abstract string Title { get; }
    public abstract string Subtitle { get; }
    public abstract string IconKey { get; }

    public bool IsDirty
    {
        get => _isDirty;
        internal set => SetProperty(ref _isDirty, value);
    }

    /// <summary>
    /// The change callback runs only when SetProperty reports a new value, so reassigning an equal
    /// value raises nothing.
    /// </summary>
    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (!SetProperty(ref field, value, name))
        {
            return false;
        }
        _changed();
        return true;
    }

    protected void Changed() => _changed();

    /// <summary>
    /// Blank or whitespace text becomes null, so it is treated as unset; " Foo " becomes "Foo".
    /// </summary>
    protected static string? Clean(string? text)
        => string.IsNullOrWhiteSpace(text) ? null : text.Trim();
}

public sealed class LauncherEditor : CatalogEditor
{
    private Choice _defaultGame;
    private string _launcherName = "";

    public LauncherEditor(string declaredName, string? declaredDefault,
        IReadOnlyList<LauncherConfig> games, Action changed) : base(changed)
    {
        DeclaredName = declaredName;
        // The first choice has a null Value, meaning keep the declared default; its label names
        // declaredDefault, or the first game when there is none.
        GameChoices = new[] { new Choice(null, declaredDefault == null
                ? "Par défaut (premier jeu)"
                : "Par défaut (" + declaredDefault + ")") }
            .Concat(games.Select(g => new Choice(g.GameId, g.GameName + " (" + g.GameId + ")")))
            .ToList();
        _defaultGame = GameChoices[0];
    }

    public override string Title => "Launcher";
    public override string Subtitle => "Nom, jeu affiché au démarrage, ordre des jeux";
    public override string IconKey => "Tune";

    public string DeclaredName { get; }
    public string DefaultNameHint => "Vide : « " + DeclaredName + " » (launcher.json).";

    public string LauncherName { get => _launcherName; set => Set(ref _launcherName, value ?? ""); }

    public IReadOnlyList<Choice> GameChoices { get; }

    /// <summary>
    /// Null assignments are ignored, so DefaultGame is never null.
    /// </summary>
    public Choice DefaultGame { get => _defaultGame; set { if (value != null) { Set(ref _defaultGame, value); } } }

    internal void Load(CatalogLauncher? launcher)
    {
        // Fields are written directly rather than through Set, so loading does not call the change
        // callback.
        _launcherName = launcher?.LauncherName ?? "";
        // Matching ignores case; an unknown or missing game id falls back to the first choice.
        _defaultGame = GameChoices.FirstOrDefault(c => c.Value != null
                && string.Equals(c.Value, launcher?.DefaultGame, StringComparison.OrdinalIgnoreCase))
            ?? GameChoices[0];
        OnPropertyChanged(nameof(LauncherName));
        OnPropertyChanged(nameof(DefaultGame));
    }

    internal CatalogLauncher ToCatalog(IReadOnlyList<string> order, IReadOnlyList<string> declaredOrder)
    {
        var name = Clean(LauncherName);
        // An order that equals the declared one ignoring case is not stored: ["A","b"] against
        // ["a","B"] gives null.
        var gameOrder = order.SequenceEqual(declaredOrder, StringComparer.OrdinalIgnoreCase)
            ? null
            : order.ToList();
        // When name, default game and order are all null, the method returns null, meaning nothing
        // to override.
        return name == null && DefaultGame.Value == null && gameOrder == null
            ? null!
            : new CatalogLauncher { LauncherName = name, DefaultGame = DefaultGame.Value, GameOrder = gameOrder };
    }
}
