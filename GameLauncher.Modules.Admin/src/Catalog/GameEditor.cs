/*
 * Edits one game's catalog overrides against the values declared in launcher.json (Declared). Load
 * copies a stored CatalogGame into backing fields and raises every notification at the end.
 * ToCatalog turns the fields back into a CatalogGame, adding parse errors to the caller's list.
 * LinkEditor rows live in Links, report edits through the shared changed callback and remove
 * themselves through RemoveLink. An UploadedImagePreview stays attached only while the Icon or
 * Background field still holds its URL.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using GameLauncher.Contracts.Catalog;
using GameLauncher.Core.Models;
using GameLauncher.Mvvm;

namespace GameLauncher.Modules.Admin.Catalog;

public sealed class GameEditor : CatalogEditor
{
    private const int MaxLinks = 8;

    private Choice _theme;
    private bool _hidden;
    private UploadedImagePreview? _iconPreview;
    private UploadedImagePreview? _backgroundPreview;
    /// <summary>
    /// Built once in the constructor: a null-valued "default" entry followed by each theme name.
    /// Load resets ThemeChoices to this list before it may append an unknown stored theme.
    /// </summary>
    private readonly IReadOnlyList<Choice> _builtInThemeChoices;

    public GameEditor(LauncherConfig declared, IReadOnlyList<string> themes, Action changed, Func<GameEditor, string, Task>? browseImage = null)
        : base(changed)
    {
        Declared = declared;
        // The null Value means "no override", which ToCatalog writes as Theme null; with a blank
        // declared Theme the label reads "Par défaut (default)".
        _builtInThemeChoices = new[] { new Choice(null, "Par défaut (" + ThemeOf(declared) + ")") }
            .Concat(themes.Select(t => new Choice(t, t))).ToList();
        ThemeChoices = _builtInThemeChoices;
        _theme = ThemeChoices[0];
        LinkKinds = CatalogLinkKinds.All.Select(k => new Choice(k, CatalogLinkKinds.DefaultLabel(k))).ToList();
        AddLinkCommand = new RelayCommand(AddLink, () => Links.Count < MaxLinks);
        CanBrowseImages = browseImage is not null;
        // Without a browse callback CanBrowseImages is false, so both commands stay disabled. The
        // callback receives this editor and the kind "icon" or "background", the same kinds
        // SetUploadedImage tests.
        BrowseIconCommand = new AsyncRelayCommand(() => browseImage?.Invoke(this, "icon") ?? Task.CompletedTask, () => CanBrowseImages);
        BrowseBackgroundCommand = new AsyncRelayCommand(() => browseImage?.Invoke(this, "background") ?? Task.CompletedTask, () => CanBrowseImages);
        ClearIconCommand = new RelayCommand(() => Icon = "", () => Icon.Length > 0);
        ClearBackgroundCommand = new RelayCommand(() => Background = "", () => Background.Length > 0);
        // Every change to Links re-evaluates AddLinkCommand, refreshes HasLinks and calls Changed,
        // including the Clear and each Add performed by Load.
        Links.CollectionChanged += (_, _) => { AddLinkCommand.RaiseCanExecuteChanged(); OnPropertyChanged(nameof(HasLinks)); Changed(); };
    }

    public LauncherConfig Declared { get; }
    public string GameId => Declared.GameId;
    /// <summary>
    /// A blank override falls back to the declared name, so GameName "  " shows Declared.GameName,
    /// while " Foo " shows "Foo".
    /// </summary>
    public override string Title =>
        string.IsNullOrWhiteSpace(GameName) ? Declared.GameName : GameName.Trim();
    public override string Subtitle => Hidden ? GameId + " · masqué" : GameId;
    public override string IconKey => Hidden ? "EyeOffOutline" : "Gamepad";
    public ObservableCollection<LinkEditor> Links { get; } = new();

    private string _gameName = "", _tagline = "", _description = "", _websiteUrl = "",
        _icon = "", _background = "", _interval = "";

    /// <summary>
    /// Title is derived from GameName, so it is re-notified only when the stored value actually
    /// differs.
    /// </summary>
    public string GameName { get => _gameName; set { if (Set(ref _gameName, value ?? "")) OnPropertyChanged(nameof(Title)); } }
    public string Tagline { get => _tagline; set => Set(ref _tagline, value ?? ""); }
    public string Description { get => _description; set => Set(ref _description, value ?? ""); }
    public string WebsiteUrl { get => _websiteUrl; set => Set(ref _websiteUrl, value ?? ""); }
    public string Icon
    {
        get => _icon;
        set
        {
            if (!Set(ref _icon, value ?? "")) return;
            // A preview belongs to one exact URL: typing or clearing a different address drops it,
            // while re-entering the same URL keeps it.
            if (_iconPreview is not null && _iconPreview.Url != _icon) IconPreview = null;
            ClearIconCommand?.RaiseCanExecuteChanged();
        }
    }
    public string Background
    {
        get => _background;
        set
        {
            if (!Set(ref _background, value ?? "")) return;
            if (_backgroundPreview is not null && _backgroundPreview.Url != _background) BackgroundPreview = null;
            ClearBackgroundCommand?.RaiseCanExecuteChanged();
        }
    }
    public bool CanBrowseImages { get; }
    public AsyncRelayCommand BrowseIconCommand { get; }
    public AsyncRelayCommand BrowseBackgroundCommand { get; }
    public RelayCommand ClearIconCommand { get; }
    public RelayCommand ClearBackgroundCommand { get; }
    public UploadedImagePreview? IconPreview { get => _iconPreview; private set => SetProperty(ref _iconPreview, value); }
    public UploadedImagePreview? BackgroundPreview { get => _backgroundPreview; private set => SetProperty(ref _backgroundPreview, value); }

    internal void SetUploadedImage(string kind, UploadedImagePreview preview)
    {
        // Any kind other than "icon" is treated as the background.
        if (kind == "icon") { Icon = preview.Url; IconPreview = preview; }
        else { Background = preview.Url; BackgroundPreview = preview; }
    }

    public string UpdateInterval { get => _interval; set => Set(ref _interval, value ?? ""); }

    public IReadOnlyList<Choice> ThemeChoices { get; private set; }
    /// <summary>
    /// Null is ignored, so Theme always holds a choice and ToCatalog can read Theme.Value without a
    /// null check.
    /// </summary>
    public Choice Theme { get => _theme; set { if (value is not null) Set(ref _theme, value); } }

    public bool Hidden
    {
        get => _hidden;
        set
        {
            // Subtitle and IconKey both depend on Hidden, so they are re-notified only on a real
            // change.
            if (!Set(ref _hidden, value)) return;
            OnPropertyChanged(nameof(Subtitle));
            OnPropertyChanged(nameof(IconKey));
        }
    }

    public bool HasLinks => Links.Count > 0;

    public IReadOnlyList<Choice> LinkKinds { get; }
    public RelayCommand AddLinkCommand { get; }

    public string NameHint => "Vide : « " + Declared.GameName + " ». Le raccourci du Bureau prend le nom affiché" +
        " (au démarrage du launcher, bouton « Raccourci » ou « Réparer ») ; « Applications installées » garde celui" +
        " de launcher.json.";
    public string TaglineHint => string.IsNullOrWhiteSpace(Declared.Tagline) ? "Vide : aucune accroche."
        : "Vide : « " + Declared.Tagline + " ».";
    public string WebsiteHint => string.IsNullOrWhiteSpace(Declared.WebsiteUrl) ? "Adresse https. Vide : aucun site."
        : "Adresse https. Vide : " + Declared.WebsiteUrl;
    public string IntervalHint =>
        "0 : désactivé, ou 5 à 1440 minutes."
        + $" Vide : {Declared.UpdateCheckIntervalMinutes} (launcher.json).";
    public string ImageHint => "« Parcourir… » : choisissez une image .png ou .jpg sur ce PC (4 Mo au plus)"
        + " ; elle est contrôlée, envoyée au serveur du catalogue sous un nom unique, puis son adresse est renseignée ici."
        + " Elle n'est visible des joueurs qu'après « Publier »."
        + " Une adresse https du serveur du catalogue peut aussi être saisie. Vide : image de launcher.json.";
    public string IconBoundsHint => BoundsText("icon")
        + " Carrée de préférence. Affichée sur la tuile du jeu, dans la liste des jeux à gauche de la fenêtre : visible"
        + " seulement quand le launcher propose plusieurs jeux (avec un seul jeu, le logo en haut à gauche vient du thème)."
        + " Prise en compte au prochain démarrage du launcher, après « Publier ».";
    public string BackgroundBoundsHint => BoundsText("background") + " Format 16:9 conseillé (1920 × 1080 ou plus).";

    private static string BoundsText(string kind)
    {
        // The limits come from CatalogImages per kind; the 4 Mo figure is fixed text here and is
        // not read from those bounds.
        var (minW, minH, maxW, maxH) = CatalogImages.Bounds(kind);
        return $"De {minW} × {minH} à {maxW} × {maxH} px, 4 Mo au plus.";
    }

    private static string ThemeOf(LauncherConfig config) => string.IsNullOrWhiteSpace(config.Theme) ? "default" : config.Theme!;

    private void AddLink()
    {
        if (Links.Count >= MaxLinks) return;
        // New rows start as kind "website" with empty label and URL; rows left empty are dropped
        // by ToCatalog.
        Links.Add(new LinkEditor(LinkKinds, "website", "", "", Changed, RemoveLink));
    }

    private void RemoveLink(LinkEditor link) => Links.Remove(link);

    internal void Load(CatalogGame? game)
    {
        // Writing the backing fields directly bypasses the setters, so no per-field side effects
        // run; all notifications are raised together at the end.
        _gameName = game?.GameName ?? "";
        _tagline = game?.Tagline ?? "";
        _description = game?.Description ?? "";
        _websiteUrl = game?.WebsiteUrl ?? "";
        _icon = game?.Icon ?? "";
        _background = game?.Background ?? "";
        // A preview survives a reload only when the loaded URL equals the preview's URL, for
        // example after reloading an entry whose icon was just uploaded.
        if (_iconPreview?.Url != _icon) IconPreview = null;
        if (_backgroundPreview?.Url != _background) BackgroundPreview = null;
        // Written with the invariant culture so the text round-trips through the invariant parse
        // in ToCatalog, e.g. 60 becomes "60".
        _interval = game?.UpdateCheckIntervalMinutes?.ToString(CultureInfo.InvariantCulture) ?? "";
        _hidden = game?.Hidden == true;

        ThemeChoices = _builtInThemeChoices;
        // Only non-null choices are compared, case-insensitively, so a stored "Dark" selects the
        // choice "dark"; no match falls back to the default entry.
        _theme = ThemeChoices.FirstOrDefault(c => c.Value is not null
            && string.Equals(c.Value, game?.Theme, StringComparison.OrdinalIgnoreCase)) ?? ThemeChoices[0];
        // A stored theme this launcher does not list gets its own choice, so saving keeps it
        // instead of resetting it to the default.
        if (_theme.Value is null && game?.Theme is { } orphan)
        {
            _theme = new Choice(orphan, orphan + " (inconnu de ce launcher)");
            ThemeChoices = _builtInThemeChoices.Append(_theme).ToList();
        }

        Links.Clear();
        foreach (var link in game?.Links ?? new())
            Links.Add(new LinkEditor(LinkKinds, link.Kind, link.Label ?? "", link.Url, Changed, RemoveLink));

        // These names cover every field set above plus the derived Title, Subtitle and IconKey,
        // since the setters were bypassed.
        foreach (var name in new[] { nameof(GameName), nameof(Tagline), nameof(Description), nameof(WebsiteUrl),
            nameof(Icon), nameof(Background), nameof(UpdateInterval), nameof(Hidden), nameof(ThemeChoices), nameof(Theme),
            nameof(Title), nameof(Subtitle), nameof(IconKey) }) OnPropertyChanged(name);
        ClearIconCommand.RaiseCanExecuteChanged();
        ClearBackgroundCommand.RaiseCanExecuteChanged();
    }

    internal CatalogGame? ToCatalog(List<string> errors)
    {
        int? interval = null;
        if (!string.IsNullOrWhiteSpace(UpdateInterval))
        {
            // NumberStyles.None rejects signs and separators, so "-5" or "1,000" add an error and
            // leave interval null. The 0 or 5–1440 range from IntervalHint is not checked here.
            if (int.TryParse(UpdateInterval.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var minutes))
                interval = minutes;
            else errors.Add($"Jeu « {GameId} » : intervalle de mise à jour : nombre de minutes attendu.");
        }
        // Rows with blank URL and label are skipped; a kind with a null Value is written as
        // "other".
        var links = Links.Where(l => !l.IsEmpty)
            .Select(l => new CatalogLink { Kind = l.Kind.Value ?? "other", Label = Clean(l.Label), Url = l.Url.Trim() })
            .ToList();
        // An empty link list and a false Hidden are both stored as null, so they count as "no
        // exception" in the check below.
        var entry = new CatalogGame
        {
            GameName = Clean(GameName),
            Tagline = Clean(Tagline),
            Description = Clean(Description),
            WebsiteUrl = Clean(WebsiteUrl),
            Links = links.Count == 0 ? null : links,
            Theme = Theme.Value,
            Icon = Clean(Icon),
            Background = Clean(Background),
            UpdateCheckIntervalMinutes = interval,
            Hidden = Hidden ? true : null,
        };
        // Un jeu identique à launcher.json n'est pas écrit : le catalogue ne garde que les exceptions.
        return entry is { GameName: null, Tagline: null, Description: null, WebsiteUrl: null, Links: null,
            Theme: null, Icon: null, Background: null, UpdateCheckIntervalMinutes: null, Hidden: null }
            ? null : entry;
    }
}

/// <summary>
/// One editable link row. Each setter calls the shared changed callback only when the value really
/// changes, and RemoveCommand passes this row to the owner's remove delegate.
/// </summary>
public sealed class LinkEditor : ObservableObject
{
    private readonly Action _changed;
    private Choice _kind;
    private string _label;
    private string _url;

    public LinkEditor(IReadOnlyList<Choice> kinds, string kind, string label, string url, Action changed, Action<LinkEditor> remove)
    {
        Kinds = kinds;
        // An unknown stored kind falls back to the last entry of kinds, so the list must not be
        // empty.
        _kind = kinds.FirstOrDefault(k => k.Value == kind) ?? kinds[^1];
        _label = label;
        _url = url;
        _changed = changed;
        RemoveCommand = new RelayCommand(() => remove(this));
    }

    public IReadOnlyList<Choice> Kinds { get; }
    public Choice Kind { get => _kind; set { if (value is not null && SetProperty(ref _kind, value)) _changed(); } }
    public string Label { get => _label; set { if (SetProperty(ref _label, value ?? "")) _changed(); } }
    public string Url { get => _url; set { if (SetProperty(ref _url, value ?? "")) _changed(); } }
    public RelayCommand RemoveCommand { get; }
    /// <summary>
    /// A row that has only a kind chosen still counts as empty and is not saved.
    /// </summary>
    internal bool IsEmpty => string.IsNullOrWhiteSpace(Url) && string.IsNullOrWhiteSpace(Label);
}

/// <summary>
/// Image envoyée au serveur du catalogue, pas encore publiée : l'adresse est déjà renseignée dans le champ,
/// l'aperçu de l'éditeur en est dérivé.
/// </summary>
public sealed record UploadedImagePreview(string Url, byte[] Content, int Width, int Height, long Bytes, string FileName)
{
    /// <summary>
    /// The size is shown in Ko with no decimals, e.g. 2,500,000 bytes is 2441.4 Ko, shown as
    /// "2441".
    /// </summary>
    public string Text => $"{FileName} · {Width} × {Height} px · {Bytes / 1024.0:0} Ko · envoyée, à publier";
}
