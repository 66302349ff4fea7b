/*
 * Turns one published changelog entry into an editable tree: a version editor holds section
 * editors, and each section editor holds item editors. Every real field change and every
 * collection change calls back up to the version editor's Changed. Changed rebuilds the entry with
 * ToEntry, normalizes it and checks it through ChangelogLimits, then updates the preview, the
 * limit errors and IsDirty, and finally invokes the owner's callback. IsDirty comes from comparing
 * a JSON snapshot with the one taken at load. While Load rebuilds the rows, a loading flag
 * silences those callbacks, and a single Refresh runs at the end.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Text.RegularExpressions;
using GameLauncher.Contracts;
using GameLauncher.Contracts.Changelog;
using GameLauncher.Modules.Admin.Catalog;
using GameLauncher.Mvvm;

namespace GameLauncher.Modules.Admin.Changelog;

/// <summary>
/// One published version's notes, structured for editing. <see cref="Load"/> copies each
/// released item into an editable row and <see cref="ToEntry"/> copies the rows back out,
/// so loading and saving WITHOUT touching anything produces the same normalized document.
/// </summary>
public sealed class VersionEditor : ObservableObject
{
    /// <summary>
    /// Invoked at the end of every Refresh, including the one that ends Load, so the owner hears
    /// about each edit.
    /// </summary>
    private readonly Action _changed;
    /// <summary>
    /// Receives a title and a message; returning false keeps the section in place.
    /// </summary>
    private readonly Func<string, string, bool> _confirm;
    private string _title = "";
    private string _subtitle = "";
    private string _introduction = "";
    private bool _isDirty;
    private bool _showPreview;
    /// <summary>
    /// True only inside Load's try block, so building rows and clearing or adding sections does not
    /// trigger one Refresh per row.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// JSON of the normalized entry as loaded, or an empty string when normalization left nothing.
    /// </summary>
    private string _snapshot = "";
    /// <summary>
    /// Starts as a bare entry carrying only version and date, so Preview is never null before the
    /// first Refresh.
    /// </summary>
    private ChangelogEntry _preview;
    private IReadOnlyList<string> _limitErrors = [];

    public VersionEditor(ChangelogEntry published, Func<string, string, bool> confirm, Action changed)
    {
        Version = published.Version;
        Date = published.Date;
        _confirm = confirm;
        _changed = changed;
        _preview = new ChangelogEntry { Version = Version, Date = Date };

        // Subscribed before Load, so move buttons are refreshed even during loading, while Changed
        // itself is skipped until Load finishes.
        Sections.CollectionChanged += OnSectionsChanged;
        // Sections are capped at 40; AddSection checks the same cap again in case the command is
        // executed directly.
        AddSectionCommand = new RelayCommand(AddSection, () => Sections.Count < 40);
        Load(published);
    }

    public string Version { get; }
    public DateTimeOffset Date { get; }
    /// <summary>
    /// Empty for a default date; otherwise the formatting comes from the preview entry.
    /// </summary>
    public string DateText => Date == default ? "" : Preview.DateText;

    public ObservableCollection<SectionEditor> Sections { get; } = [];

    /// <summary>
    /// Set raises Changed only when the value actually differs, and null is stored as an empty
    /// string.
    /// </summary>
    public string Title { get => _title; set => Set(ref _title, value ?? ""); }
    public string Subtitle { get => _subtitle; set => Set(ref _subtitle, value ?? ""); }
    public string Introduction { get => _introduction; set => Set(ref _introduction, value ?? ""); }
    public RelayCommand AddSectionCommand { get; }

    /// <summary>Changed since the release was loaded, anywhere.</summary>
    public bool IsDirty
    {
        get => _isDirty;
        private set => SetProperty(ref _isDirty, value);
    }

    /// <summary>Show the preview, as the client shows it, instead of the editor.</summary>
    public bool ShowPreview
    {
        get => _showPreview;
        set
        {
            if (!SetProperty(ref _showPreview, value))
            {
                return;
            }

            OnPropertyChanged(nameof(IsEditMode));
            OnPropertyChanged(nameof(IsPreviewMode));
        }
    }

    /// <summary>The editing side: setting it switches into it, clearing it does nothing.</summary>
    public bool IsEditMode
    {
        get => !_showPreview;
        set { if (value) { ShowPreview = false; } }
    }

    /// <summary>See <see cref="IsEditMode"/>.</summary>
    public bool IsPreviewMode
    {
        get => _showPreview;
        set { if (value) { ShowPreview = true; } }
    }

    /// <summary>The draft as the client renders it.</summary>
    public ChangelogEntry Preview
    {
        get => _preview;
        private set => SetProperty(ref _preview, value);
    }

    /// <summary>What keeps this draft from being publishable, with the cap it breaks.</summary>
    public IReadOnlyList<string> LimitErrors
    {
        get => _limitErrors;
        // Notifies on every assignment, even an equal list, and also refreshes HasLimitErrors.
        private set { _limitErrors = value; OnPropertyChanged(); OnPropertyChanged(nameof(HasLimitErrors)); }
    }

    public bool HasLimitErrors => _limitErrors.Count > 0;

    /// <summary>How full this version is, in admin terms rather than as raw numbers.</summary>
    public string CountText
    {
        get
        {
            var items = Sections.Sum(s => s.Items.Count);
            // For example, two sections holding 3 and 1 items give "2 sections · 4 éléments (au
            // plus 600)".
            return $"{Sections.Count} section{(Sections.Count > 1 ? "s" : "")} · {items} élément{(items > 1 ? "s" : "")} " +
                   $"(au plus {600})";
        }
    }

    /// <summary>Replace the draft with a published version, discarding every edit.</summary>
    public void Load(ChangelogEntry entry)
    {
        _loading = true;
        try
        {
            // These fields are written directly to bypass Set and its Changed call; the
            // notifications are raised by hand a few lines below.
            _title = entry.Title ?? "";
            _subtitle = entry.Subtitle ?? "";
            // Paragraphs are joined with a blank line, which is exactly what Paragraphs splits on
            // again when saving.
            _introduction = string.Join("\n\n", entry.Introduction ?? []);

            Sections.Clear();
            // An entry without sections but with a flat Changes list is cut into untitled sections
            // of at most 200 items, the per-section cap; for example, 450 changes become sections
            // of 200, 200 and 50.
            var sections = entry.Sections.Count > 0
                ? entry.Sections
                : (entry.Changes ?? []).Chunk(200)
                    .Select(chunk => new ChangelogSection
                    {
                        Items = chunk.Select(c => new ChangelogItem { Text = c }).ToList()
                    }).ToList();

            foreach (var section in sections)
            {
                Sections.Add(new SectionEditor(section, this));
            }

            foreach (var name in new[] { nameof(Title), nameof(Subtitle), nameof(Introduction) })
            {
                OnPropertyChanged(name);
            }
        }
        finally
        {
            _loading = false;
        }

        // The snapshot goes through the same ToEntry and Normalized path that Refresh uses, so an
        // untouched draft compares equal and IsDirty stays false.
        _snapshot = Snapshot(Normalized(ToEntry()));
        Refresh();
    }

    /// <summary>The draft in the exact shape this version is published in.</summary>
    public ChangelogEntry ToEntry()
    {
        // Blank text becomes null through Clean, and the subtitle keeps its inner line breaks,
        // normalized to \n.
        var entry = new ChangelogEntry
        {
            Version = Version,
            Date = Date,
            Title = Clean(Title),
            Subtitle = Clean(Subtitle.Replace("\r\n", "\n")),
            Introduction = Paragraphs(Introduction),
            Sections = Sections.Select(s => s.ToSection()).ToList()
        };

        // A draft with no sections carries an empty Changes list rather than the one read at Load.
        if (entry.Sections.Count == 0)
        {
            entry.Changes = [];
        }

        return entry;
    }

    /// <summary>A row changed (called back up from the children).</summary>
    internal void Changed()
    {
        // Load performs its own single Refresh after the rows are built.
        if (_loading)
        {
            return;
        }

        Refresh();
    }

    private void Refresh()
    {
        var entry = ToEntry();
        var normalized = Normalized(entry);

        // Caps are checked on the raw draft, not the normalized one; the empty-notes message is
        // inserted at index 0 so it is listed first.
        var errors = ChangelogLimits.Check(entry).ToList();
        if (normalized is null)
        {
            errors.Insert(0, "Les notes ne peuvent pas être vides : gardez au moins un titre ou un élément.");
        }

        LimitErrors = errors;
        Preview = normalized ?? new ChangelogEntry { Version = Version, Date = Date };
        // An entry that normalizes to nothing snapshots as an empty string, so emptying a
        // non-empty release marks the draft dirty.
        IsDirty = Snapshot(normalized) != _snapshot;
        OnPropertyChanged(nameof(CountText));
        // Adding or removing a section can move the count across the 40 cap.
        AddSectionCommand.RaiseCanExecuteChanged();
        _changed();
    }

    /// <summary>
    /// CallerMemberName supplies the calling property's name as the notification name.
    /// </summary>
    private void Set<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        if (!SetProperty(ref field, value, name))
        {
            return;
        }

        Changed();
    }

    private void AddSection()
    {
        if (Sections.Count >= 40)
        {
            return;
        }

        // The new section gets one blank change row first; that row's addition runs a Refresh
        // before the section is in Sections, and Sections.Add then runs another.
        var section = new SectionEditor(new ChangelogSection(), this);
        section.AddChangeCommand.Execute(null);
        Sections.Add(section);
    }

    /// <summary>
    /// ListMoves ignores a move that would go past either end.
    /// </summary>
    internal void MoveSection(SectionEditor section, int delta) => ListMoves.Move(Sections, section, delta);

    internal void RemoveSection(SectionEditor section)
    {
        // A section whose items all lack text and details is removed without asking; the count in
        // the message includes the blank rows too.
        if (section.Items.Any(i => !i.IsEmpty) &&
            !_confirm("Retirer la section ?",
                $"La section « {(string.IsNullOrWhiteSpace(section.Title) ? "sans titre" : section.Title.Trim())} » " +
                $"et ses {section.Items.Count} élément(s) seront retirés de ces notes (rien n'est enregistré avant « Enregistrer »)."))
        {
            return;
        }

        Sections.Remove(section);
    }

    private void OnSectionsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Moving a section changes which of them can still move, in both directions.
        foreach (var section in Sections)
        {
            section.RefreshMoves();
        }

        Changed();
    }

    /// <summary>The normalized document for this draft, or null when nothing is left.</summary>
    private static ChangelogEntry? Normalized(ChangelogEntry entry) =>
        ChangelogLimits.Normalize([entry]).FirstOrDefault();

    private static string Snapshot(ChangelogEntry? entry) =>
        entry is null ? "" : JsonSerializer.Serialize(entry, ApiJson.Options);

    /// <summary>Blank text becomes null; anything else is trimmed.</summary>
    internal static string? Clean(string? text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();

    /// <summary>
    /// For example, "a\nb\n \nc" splits at the whitespace-only line into "a\nb" and "c", which
    /// become "a b" and "c"; blank paragraphs are dropped.
    /// </summary>
    private static List<string> Paragraphs(string? text) =>
        Regex.Split((text ?? "").Replace("\r\n", "\n"), @"\n[ \t]*\n")
            .Select(p => Clean(p.Replace('\n', ' ')))
            .OfType<string>()
            .ToList();

    /// <summary>
    /// Each non-blank line is trimmed and kept; for example, " x \n\n y" gives ["x", "y"].
    /// </summary>
    internal static List<string> Lines(string? text) =>
        (text ?? "").Replace("\r\n", "\n").Split('\n').Select(Clean).OfType<string>().ToList();
}

/// <summary>One section of a version's notes.</summary>
public sealed class SectionEditor : ObservableObject
{
    private readonly VersionEditor _version;
    private string _title;

    public SectionEditor(ChangelogSection section, VersionEditor version)
    {
        _version = version;
        _title = section.Title ?? "";

        // Both add commands share the 200-item cap that is checked in CanAdd.
        AddChangeCommand = new RelayCommand(() => Add(comment: false), CanAdd);
        AddCommentCommand = new RelayCommand(() => Add(comment: true), CanAdd);
        foreach (var item in section.Items ?? [])
        {
            Items.Add(new ItemEditor(item, this));
        }

        // Attached only after the initial rows are added, so building the section from published
        // items raises no notifications.
        Items.CollectionChanged += (_, _) =>
        {
            foreach (var item in Items)
            {
                item.RefreshMoves();
            }

            OnPropertyChanged(nameof(CountText));
            AddChangeCommand.RaiseCanExecuteChanged();
            AddCommentCommand.RaiseCanExecuteChanged();
            _version.Changed();
        };

        // Position is read from the version's Sections at each evaluation; the version calls
        // RefreshMoves after any reorder.
        MoveUpCommand = new RelayCommand(() => _version.MoveSection(this, -1), () => _version.Sections.IndexOf(this) > 0);
        MoveDownCommand = new RelayCommand(() => _version.MoveSection(this, 1),
            () => _version.Sections.IndexOf(this) is var i && i >= 0 && i < _version.Sections.Count - 1);
        RemoveCommand = new RelayCommand(() => _version.RemoveSection(this));
    }

    public ObservableCollection<ItemEditor> Items { get; } = [];

    public string Title
    {
        get => _title;
        // The title goes through the same Changed path as every other edit.
        set { if (SetProperty(ref _title, value ?? "")) { _version.Changed(); } }
    }

    public string CountText => $"{Items.Count} élément{(Items.Count > 1 ? "s" : "")}";

    public RelayCommand AddChangeCommand { get; }
    public RelayCommand AddCommentCommand { get; }
    public RelayCommand MoveUpCommand { get; }
    public RelayCommand MoveDownCommand { get; }
    public RelayCommand RemoveCommand { get; }

    internal VersionEditor Version => _version;

    internal ChangelogSection ToSection() => new()
    {
        Title = VersionEditor.Clean(Title),
        Items = Items.Select(i => i.ToItem()).ToList()
    };

    internal void RefreshMoves()
    {
        MoveUpCommand.RaiseCanExecuteChanged();
        MoveDownCommand.RaiseCanExecuteChanged();
    }

    internal void MoveItem(ItemEditor item, int delta) => ListMoves.Move(Items, item, delta);

    internal void RemoveItem(ItemEditor item) => Items.Remove(item);

    private bool CanAdd() => Items.Count < 200;

    private void Add(bool comment)
    {
        if (!CanAdd())
        {
            return;
        }

        // A comment is marked by Type "comment"; a change leaves Type null, and ItemEditor reads
        // the kind back from IsComment.
        Items.Add(new ItemEditor(new ChangelogItem { Type = comment ? "comment" : null }, this));
    }
}

/// <summary>One highlight: a change (text, optional tag/details/note) or a comment.</summary>
public sealed class ItemEditor : ObservableObject
{
    /// <summary>
    /// The constructor relies on this order: index 0 is a change and index 1 is a comment.
    /// </summary>
    public static readonly IReadOnlyList<Choice> Kinds = new Choice[]
    {
        new("change", "Modification"),
        new("comment", "Commentaire")
    };

    private readonly SectionEditor _section;
    private Choice _kind;
    private string _text;
    private string _tag;
    private string _details;
    private string _note;

    public ItemEditor(ChangelogItem item, SectionEditor section)
    {
        _section = section;
        _kind = item.IsComment ? Kinds[1] : Kinds[0];
        _text = item.Text ?? "";
        _tag = item.Tag ?? "";
        _details = string.Join("\n", item.Details ?? []);
        _note = item.Note ?? "";

        MoveUpCommand = new RelayCommand(() => _section.MoveItem(this, -1), () => _section.Items.IndexOf(this) > 0);
        MoveDownCommand = new RelayCommand(() => _section.MoveItem(this, 1),
            () => _section.Items.IndexOf(this) is var i && i >= 0 && i < _section.Items.Count - 1);
        RemoveCommand = new RelayCommand(() => _section.RemoveItem(this));
    }

    public IReadOnlyList<Choice> KindChoices => Kinds;

    public Choice Kind
    {
        get => _kind;
        set
        {
            // A null selection is ignored, so clearing the picker keeps the current kind.
            if (value is null || !SetProperty(ref _kind, value))
            {
                return;
            }

            // The two kinds show different fields; a comment leaves the tag, details and note
            // out of the saved item, but they are kept here in case the kind flips back.
            OnPropertyChanged(nameof(IsComment));
            OnPropertyChanged(nameof(IsChange));
            _section.Version.Changed();
        }
    }

    public bool IsComment => _kind.Value == "comment";
    public bool IsChange => !IsComment;

    public string Text { get => _text; set => Set(ref _text, value ?? "", nameof(Text)); }
    public string Tag { get => _tag; set => Set(ref _tag, value ?? "", nameof(Tag)); }
    public string Details { get => _details; set => Set(ref _details, value ?? "", nameof(Details)); }
    public string Note { get => _note; set => Set(ref _note, value ?? "", nameof(Note)); }

    public RelayCommand MoveUpCommand { get; }
    public RelayCommand MoveDownCommand { get; }
    public RelayCommand RemoveCommand { get; }

    /// <summary>
    /// Tag and note are ignored here; RemoveSection uses this to decide whether to ask for
    /// confirmation.
    /// </summary>
    internal bool IsEmpty => string.IsNullOrWhiteSpace(Text) && string.IsNullOrWhiteSpace(Details);

    /// <summary>
    /// Text is trimmed but never turned into null, unlike the other fields, so an empty text stays
    /// an empty string.
    /// </summary>
    internal ChangelogItem ToItem()
    {
        if (IsComment)
        {
            return new ChangelogItem { Type = "comment", Text = Text.Trim() };
        }

        return new ChangelogItem
        {
            Text = Text.Trim(),
            Tag = VersionEditor.Clean(Tag),
            Details = VersionEditor.Lines(Details),
            Note = VersionEditor.Clean(Note)
        };
    }

    internal void RefreshMoves()
    {
        MoveUpCommand.RaiseCanExecuteChanged();
        MoveDownCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Like the version's Set, this reports upward only when the value really changed.
    /// </summary>
    private void Set(ref string field, string value, string name)
    {
        if (!SetProperty(ref field, value, name))
        {
            return;
        }

        _section.Version.Changed();
    }
}

internal static class ListMoves
{
    /// <summary>
    /// For example, in a list of 3, the item at index 0 with delta -1 gives a target of -1 and
    /// nothing happens, while the item at index 1 with delta 1 moves to index 2; an item not in the
    /// list has index -1 and is also ignored.
    /// </summary>
    public static void Move<T>(ObservableCollection<T> list, T item, int delta)
    {
        var from = list.IndexOf(item);
        var to = from + delta;
        if (from < 0 || to < 0 || to >= list.Count)
        {
            return;
        }

        list.Move(from, to);
    }
}
