/*
 * Browses the service's server folder one level at a time, deletes unused files, and prunes a
 * game's objects tree. LoadAsync fetches a folder and updates the path, the breadcrumbs and the
 * list of games. ApplyFolder then turns the folder's entries into ServerFileItem rows, filtered by
 * ShowOnlyUnused. Rows and crumbs keep a reference to this view model, calling OpenAsync or
 * DeleteAsync and reading IsBusy, which OnBusyChanged refreshes. Pruning takes two steps:
 * AnalyzeAsync stores a preview for the chosen game, then PruneAsync sends that preview's game and
 * manifest hash. Both kinds of deletion end with a reload that keeps the error they reported.
 */
using System.Globalization;
using GameLauncher.Contracts.Files;
using GameLauncher.Modules.Admin.Catalog;
using GameLauncher.Mvvm;

namespace GameLauncher.Modules.Admin.Files;

/// <summary>
/// Panel "Fichiers du serveur".
///
/// It browses the server folder by folder through the service's API. Every entry of the current
/// folder is shown, files and folders alike, with its status, and the files no manifest references
/// anymore can be deleted from here, one at a time. The service checks that a file is not in use
/// before deleting it.
///
/// An "objects" card handles the client files of one game: "prune" deletes every file of that
/// tree that the online version does not reference. The preview is asked first, and the deletion
/// is sent with the manifest it was computed from.
/// </summary>
public sealed class FilesPanelViewModel : AdminPanelViewModel
{
    public const string PanelId = "files.manage";

    /// <summary>
    /// The last answer from the service. Before the first load it is null, and the summary, disk
    /// and empty texts read empty.
    /// </summary>
    private ServerFolder? _folder;
    private IReadOnlyList<ServerFileItem> _entries = Array.Empty<ServerFileItem>();
    private IReadOnlyList<FolderCrumb> _crumbs = Array.Empty<FolderCrumb>();
    /// <summary>
    /// The relative path of the folder shown, with '/' separators and empty for the root. It is
    /// always taken from the service's answer, never from the request.
    /// </summary>
    private string _path = "";
    private bool _showOnlyUnused;
    private string? _statusMessage;

    public FilesPanelViewModel(IAdminContext context) : base(context)
    {
        RefreshCommand = new AsyncRelayCommand(
            ScrollingToTop(() => RunAsync(() => LoadAsync(_path))),
            () => !IsBusy);
        // Disabled at the root, where the path is empty.
        UpCommand = new AsyncRelayCommand(() => OpenAsync(Parent(_path)), () => !IsBusy && _path.Length > 0);
        // Analyze needs a chosen game. Prune needs a preview that has orphans and no publication
        // in progress.
        AnalyzeCommand = new AsyncRelayCommand(AnalyzeAsync, () => !IsBusy && _pruneGame is not null);
        PruneCommand = new AsyncRelayCommand(ScrollingToTop(PruneAsync), () => !IsBusy && CanPrune);
    }

    /// <summary>
    /// Falls back to "www" when the service sends no root name, as BuildCrumbs does.
    /// </summary>
    public string RootName => _folder?.RootName is { Length: > 0 } rootName ? rootName : "www";

    public string CurrentPath => _path;

    public IReadOnlyList<FolderCrumb> Crumbs
    {
        get => _crumbs;
        private set => SetProperty(ref _crumbs, value);
    }

    public IReadOnlyList<ServerFileItem> Entries
    {
        get => _entries;
        private set
        {
            if (!SetProperty(ref _entries, value)) return;
            OnPropertyChanged(nameof(EmptyText));
        }
    }

    /// <summary>
    /// Hide the files that are referenced, keep everything else visible (folders stay usable for
    /// navigation).
    /// </summary>
    public bool ShowOnlyUnused
    {
        get => _showOnlyUnused;
        set
        {
            if (!SetProperty(ref _showOnlyUnused, value)) return;
            ApplyFolder();
        }
    }

    /// <summary>
    /// Empty before any load. After a load it tells an empty folder apart from a filtered list that
    /// has no unused file.
    /// </summary>
    public string EmptyText =>
        _folder is not null && Entries.Count == 0
            ? _showOnlyUnused
                ? "Aucun fichier inutilisé dans ce dossier."
                : "Dossier vide."
            : string.Empty;

    public string SummaryText
    {
        get
        {
            var folder = _folder;
            if (folder is null) return string.Empty;
            // Counts and sizes come from every entry of the folder, not from the filtered list.
            // For example, unused files of 1024, 2048 and 1024 bytes show "4 Ko".
            var unused = folder.Entries.Where(e => e.Status == "unused").ToList();
            var text = $"{folder.Entries.Count} élément(s)";
            if (unused.Count > 0)
                text += $" · {unused.Count} fichier(s) inutilisé(s) : {Bytes(unused.Sum(e => e.Size))}";
            return text + (folder.Truncated ? $" · seuls les {2000} premiers sont affichés" : "");
        }
    }

    // The service reports how much room is left on its disk; an unknown volume leaves it out.
    public string DiskText
    {
        get
        {
            var folder = _folder;
            // A negative free size or a total of zero or less marks an unknown volume. The same
            // test keeps the ratio below from dividing by zero.
            if (folder is null || folder.FreeBytes < 0 || folder.TotalBytes <= 0) return string.Empty;
            return "Espace libre sur le serveur : " + Bytes(folder.FreeBytes) + " sur " + Bytes(folder.TotalBytes);
        }
    }

    public double DiskUsedRatio
    {
        get
        {
            var folder = _folder;
            if (folder is null || folder.FreeBytes < 0 || folder.TotalBytes <= 0) return 0;
            // For example, 25 Go free out of 100 Go gives 0.75.
            return 1 - (double)folder.FreeBytes / folder.TotalBytes;
        }
    }

    public string? StatusMessage
    {
        get => _statusMessage;
        private set
        {
            if (SetProperty(ref _statusMessage, value))
                OnPropertyChanged(nameof(HasStatus));
        }
    }

    public bool HasStatus => !string.IsNullOrEmpty(StatusMessage);

    public AsyncRelayCommand RefreshCommand { get; }
    public AsyncRelayCommand UpCommand { get; }

    // -- "Fichiers du client" / "objects" ---------------------------------------------

    private IReadOnlyList<Choice> _pruneGames = Array.Empty<Choice>();
    public IReadOnlyList<Choice> PruneGames
    {
        get => _pruneGames;
        private set
        {
            if (!SetProperty(ref _pruneGames, value)) return;
            OnPropertyChanged(nameof(HasPruneGames));
        }
    }

    public bool HasPruneGames => _pruneGames.Count > 0;

    private Choice? _pruneGame;
    public Choice? PruneGame
    {
        get => _pruneGame;
        set
        {
            if (!SetProperty(ref _pruneGame, value)) return;
            // Last answer belonged to the other game: ask again before any deletion.
            Prune = null;
            AnalyzeCommand.RaiseCanExecuteChanged();
        }
    }

    private ObjectsPrunePreview? _prune;
    public ObjectsPrunePreview? Prune
    {
        get => _prune;
        private set
        {
            // Every text that depends on the preview, and the prune command, refresh together.
            if (!SetProperty(ref _prune, value)) return;
            OnPropertyChanged(nameof(HasPrune));
            OnPropertyChanged(nameof(PruneText));
            OnPropertyChanged(nameof(PruneDetail));
            OnPropertyChanged(nameof(CanPrune));
            OnPropertyChanged(nameof(PruneButtonText));
            PruneCommand.RaiseCanExecuteChanged();
        }
    }

    public bool HasPrune => Prune is not null;

    /// <summary>
    /// A publication in progress blocks pruning even when orphans exist.
    /// </summary>
    public bool CanPrune => Prune is { OrphanCount: > 0, PublicationInProgress: false };

    public string PruneButtonText =>
        Prune is { OrphanCount: > 0 } preview ? $"Supprimer {preview.OrphanCount} fichier(s) ({Bytes(preview.OrphanBytes)})" : "Supprimer les fichiers inutilisés";

    /// <summary>
    /// The cases are tried in order, so a publication in progress is reported even when the preview
    /// also counts orphans.
    /// </summary>
    public string PruneText => Prune switch
    {
        null => string.Empty,
        { PublicationInProgress: true } p =>
            "Une publication de " + p.GameId + " est en cours : nettoyage possible une fois la version en ligne (ou la publication abandonnée).",
        { OrphanCount: 0 } p =>
            $"Rien à nettoyer : les {p.ReferencedCount} fichier(s) du dossier « objects » sont tous utilisés par la version {p.Version}.",
        var p =>
            $"{p.OrphanCount} fichier(s) ne sont plus utilisés par la version en ligne ({p.Version}) : {Bytes(p.OrphanBytes)} à libérer.",
    };

    /// <summary>
    /// Missing files take priority over examples. The examples are the last path segment of at most
    /// three entries; names longer than 16 characters are cut to 12 followed by an ellipsis.
    /// </summary>
    public string PruneDetail => Prune switch
    {
        { MissingCount: > 0 } p => $"Attention : {p.MissingCount} fichier(s) de la version {p.Version} sont absents du serveur. Republiez la version.",
        { OrphanCount: > 0 } p => "Exemples : " + string.Join(", ", p.Examples.Take(3).Select(e => Shorten(e.Split('/').Last()))),
        _ => string.Empty,
    };

    public AsyncRelayCommand AnalyzeCommand { get; }
    public AsyncRelayCommand PruneCommand { get; }

    protected override void OnBusyChanged()
    {
        RefreshCommand.RaiseCanExecuteChanged();
        UpCommand.RaiseCanExecuteChanged();
        AnalyzeCommand.RaiseCanExecuteChanged();
        PruneCommand.RaiseCanExecuteChanged();
        // Rows and crumbs check IsBusy in their own predicates, so they must be refreshed as well.
        foreach (var item in _entries) item.RaiseCanExecuteChanged();
        foreach (var crumb in _crumbs) crumb.OpenCommand.RaiseCanExecuteChanged();
    }

    protected override Task OnActivatedAsync(bool firstTime)
    {
        // Only the first activation loads: the deletions already reload themselves.
        return !firstTime ? Task.CompletedTask : RunAsync(() => LoadAsync(""));
    }

    internal async Task OpenAsync(string path)
    {
        StatusMessage = null;
        await RunAsync(() => LoadAsync(path));
    }

    private async Task LoadAsync(string path)
    {
        var folder = await Context.Session.GetServerFolderAsync(path);
        _folder = folder;
        // The view follows the path that the service reports having served.
        _path = folder.Path;
        Crumbs = BuildCrumbs(folder.RootName, folder.Path);
        var games = folder.PrunableGames.Select(id => new Choice(id, GameLabel(id))).ToList();
        // Games are compared by id and in order. Only a change replaces the list and resets the
        // choice.
        if (!games.Select(g => g.Value).SequenceEqual(_pruneGames.Select(g => g.Value)))
        {
            // The list of games may change between two visits: follow it, reset a choice that
            // no longer exists.
            PruneGames = games;
            // A single game is selected at once; otherwise the user has to pick one.
            PruneGame = games.Count == 1 ? games[0] : null;
        }
        ApplyFolder();
        OnPropertyChanged(nameof(CurrentPath));
        OnPropertyChanged(nameof(RootName));
        OnPropertyChanged(nameof(DiskText));
        OnPropertyChanged(nameof(DiskUsedRatio));
        UpCommand.RaiseCanExecuteChanged();
    }

    private void ApplyFolder()
    {
        if (_folder is null) return;
        // With the filter on, folders stay so navigation keeps working, and only unused files
        // remain. Every call creates new row objects.
        Entries = _folder.Entries
            .Where(e => !_showOnlyUnused || e.IsDirectory || e.Status == "unused")
            .Select(e => new ServerFileItem(this, e))
            .ToList();
        OnPropertyChanged(nameof(SummaryText));
        OnPropertyChanged(nameof(EmptyText));
    }

    internal async Task DeleteAsync(ServerFileItem item)
    {
        // Only unused files get past this point, matching the row's DeleteCommand guard.
        if (!item.CanDelete) return;
        var path = Combine(_path, item.Name);
        if (!Context.Dialogs.Confirm(
                "Supprimer ce fichier",
                $"« {item.Name} » ({item.SizeText}) va être supprimé définitivement du serveur.\n\n" +
                "Le serveur vérifie d'abord qu'aucun manifest ne l'utilise : un fichier encore utilisé n'est jamais supprimé.",
                confirmText: "Supprimer", destructive: true))
        {
            return;
        }
        StatusMessage = null;
        ServerFileDeleteResult? result = null;
        // The size shown in the list is sent along with the path. The freed amount is reported
        // only when RunAsync returns true.
        if (await RunAsync(async () => result = await Context.Session.DeleteServerFileAsync(path, item.Entry.Size)))
            StatusMessage = $"« {item.Name} » supprimé : {Bytes(result!.FreedBytes)} libéré(s).";
        RequestScrollToTop();
        // The folder is reloaded whether or not the deletion succeeded.
        await ReloadKeepingErrorAsync();
    }

    // Reload after a mutation while keeping the error that mutation reported.
    private async Task ReloadKeepingErrorAsync()
    {
        // The error is saved first and put back when the reload ends without an error of its own,
        // so a successful reload does not hide the failure of the deletion.
        var error = ErrorMessage;
        await RunAsync(() => LoadAsync(_path));
        if (error is not null && ErrorMessage is null) ErrorMessage = error;
    }

    private async Task AnalyzeAsync()
    {
        var gameId = PruneGame?.Value;
        if (gameId is null) return;
        // The old preview is dropped before asking, so a failed analysis leaves no preview and
        // Prune stays disabled.
        Prune = null;
        ObjectsPrunePreview? preview = null;
        if (await RunAsync(async () => preview = await Context.Session.GetObjectsPruneAsync(gameId)))
            Prune = preview;
    }

    private async Task PruneAsync()
    {
        // The preview is captured once, so the dialog and the request use the same game, version
        // and manifest hash.
        var preview = _prune;
        if (preview is not { OrphanCount: > 0 }) return;
        if (!Context.Dialogs.Confirm(
                "Nettoyer le dossier « objects »",
                $"{preview.OrphanCount} fichier(s) que la version en ligne de {preview.GameId} ({preview.Version}) n'utilise plus vont être " +
                $"supprimés définitivement ({Bytes(preview.OrphanBytes)}).\n\n" +
                "Les joueurs qui ont déjà la version en ligne ne sont pas concernés. Une version plus ancienne ne pourra plus être republiée sans renvoyer ces fichiers.",
                confirmText: "Supprimer", destructive: true))
        {
            return;
        }
        StatusMessage = null;
        ObjectsPruneResult? result = null;
        if (await RunAsync(async () => result = await Context.Session.PruneObjectsAsync(preview.GameId, preview.ManifestSha256)))
        {
            StatusMessage = $"Dossier « objects » de {result!.GameId} nettoyé : {result.Deleted} fichier(s) supprimé(s), {Bytes(result.FreedBytes)} libéré(s)." +
                            (result.Failed > 0 ? $" {result.Failed} fichier(s) n'ont pas pu être supprimés (journal du serveur)." : "");
        }
        // The preview is cleared in every case, so another prune needs a new analysis.
        Prune = null;
        await ReloadKeepingErrorAsync();
    }

    private string GameLabel(string gameId)
    {
        // Ids are matched case-insensitively, and an unknown id is shown as the bare id.
        var game = Context.Games.FirstOrDefault(g => string.Equals(g.GameId, gameId, StringComparison.OrdinalIgnoreCase));
        return game is null ? gameId : game.GameName + " (" + gameId + ")";
    }

    private IReadOnlyList<FolderCrumb> BuildCrumbs(string rootName, string path)
    {
        // The root crumb has an empty path, and each segment adds a crumb with the accumulated
        // path. For example, "a/b" gives root, "a" and "a/b", and the last one is marked current
        // so it cannot be opened.
        var crumbs = new List<FolderCrumb> { new(this, string.IsNullOrEmpty(rootName) ? "www" : rootName, "") };
        var accumulated = "";
        foreach (var part in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            accumulated = Combine(accumulated, part);
            crumbs.Add(new(this, part, accumulated));
        }
        crumbs[^1].IsCurrent = true;
        return crumbs;
    }

    internal static string Combine(string folder, string name) => folder.Length == 0 ? name : folder + "/" + name;

    private static string Parent(string path)
    {
        var cut = path.LastIndexOf('/');
        // For example, "a/b/c" gives "a/b", "a" gives the root, and "/a" also gives the root.
        return cut <= 0 ? "" : path[..cut];
    }

    public static string Bytes(long bytes)
    {
        // Negative sizes print "?". Division stops at To, and below 1024 the raw byte count is
        // shown. Above that, values under 100 keep one decimal with a comma: 1536 gives "1,5 Ko"
        // and 153600 gives "150 Ko".
        if (bytes < 0) return "?";
        string[] units = { "o", "Ko", "Mo", "Go", "To" };
        var size = (double)bytes;
        var index = 0;
        while (size >= 1024 && index < units.Length - 1)
        {
            size /= 1024;
            index++;
        }
        return index == 0
            ? $"{bytes} o"
            : size.ToString(size >= 100 ? "0" : "0.#", CultureInfo.InvariantCulture).Replace('.', ',') + " " + units[index];
    }

    /// <summary>
    /// Names up to 16 characters are kept whole; longer ones become their first 12 characters plus
    /// an ellipsis.
    /// </summary>
    private static string Shorten(string name) => name.Length <= 16 ? name : name[..12] + "…";
}

/// <summary>One segment of the path bar above the file list.</summary>
public sealed class FolderCrumb
{
    internal FolderCrumb(FilesPanelViewModel page, string label, string path)
    {
        Label = label;
        Path = path;
        // A crumb cannot be opened while busy or when it is the current folder. BuildCrumbs sets
        // IsCurrent after construction.
        OpenCommand = new(() => page.OpenAsync(path), () => !page.IsBusy && !IsCurrent);
    }

    public string Label { get; }
    public string Path { get; }
    public bool IsCurrent { get; internal set; }
    public AsyncRelayCommand OpenCommand { get; }
}

/// <summary>One line of the file browser: a folder to open or a file that can be deleted.</summary>
public sealed class ServerFileItem
{
    internal ServerFileItem(FilesPanelViewModel page, ServerFileEntry entry)
    {
        Entry = entry;
        Name = entry.Name;
        // A row opens as a folder only when the entry is a directory and its status is
        // "directory", so a directory with any other status cannot be navigated into.
        IsDirectory = entry.IsDirectory && entry.Status == "directory";
        // A negative directory size means the service did not compute it.
        SizeText = entry.IsDirectory
            ? entry.Size >= 0 ? $"{FilesPanelViewModel.Bytes(entry.Size)} · {entry.FileCount} fichier(s)" : "taille non calculée (trop de fichiers)"
            : FilesPanelViewModel.Bytes(entry.Size);
        DateText = entry.Modified.ToLocalTime().ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture);
        OpenCommand = new(() => page.OpenAsync(FilesPanelViewModel.Combine(page.CurrentPath, entry.Name)),
            () => IsDirectory && !page.IsBusy);
        DeleteCommand = new(() => page.DeleteAsync(this), () => CanDelete && !page.IsBusy);
    }

    public ServerFileEntry Entry { get; }
    public string Name { get; }
    public bool IsDirectory { get; }
    public string SizeText { get; }
    public string DateText { get; }
    public string Status => Entry.Status;

    /// <summary>
    /// Deletion is offered only for the "unused" status.
    /// </summary>
    public bool CanDelete => Entry.Status == "unused";

    public string StatusText => Entry.Status switch
    {
        "directory" => "",
        "protected" => "Protégé",
        "in_use" => "Utilisé",
        "unused" => "Inutilisé",
        "link" => "Lien",
        _ => "Non vérifiable",
    };

    /// <summary>
    /// Other statuses show the service's reason with its first letter uppercased, or a generic
    /// message when there is no reason.
    /// </summary>
    public string ToolTipText => Entry.Status switch
    {
        "directory" => "Ouvrir le dossier",
        "unused" => "Aucun manifest ni fichier de description n'utilise ce fichier : il peut être supprimé.",
        _ => Capitalize(Entry.Reason ?? "Ce fichier ne peut pas être supprimé depuis le menu."),
    };

    public string IconKey
    {
        get
        {
            // Uses Entry.IsDirectory, so any directory gets the folder icon, even one that cannot
            // be opened.
            if (Entry.IsDirectory) return "Folder";
            if (Name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) return "PackageVariant";
            if (Name.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) return "FileDocument";
            if (Name.EndsWith(".png", StringComparison.OrdinalIgnoreCase) || Name.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase))
                return "ImageOutline";
            return "TextBoxOutline";
        }
    }

    public AsyncRelayCommand OpenCommand { get; }
    public AsyncRelayCommand DeleteCommand { get; }

    internal void RaiseCanExecuteChanged()
    {
        OpenCommand.RaiseCanExecuteChanged();
        DeleteCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// An empty reason is returned unchanged.
    /// </summary>
    private static string Capitalize(string text) =>
        text.Length > 0 ? char.ToUpper(text[0], CultureInfo.InvariantCulture) + text[1..] : text;
}
