/*
 * Builds the view models for the admin detail panel of one feedback submission. FeedbackDetailView
 * wraps a FeedbackDetail, derives display text from its summary, form and technical info, and
 * creates one FeedbackAttachmentView per attachment plus a defanged list of the links found in the
 * title and field values. Each attachment view starts out loading and leaves that state once the
 * caller passes it bytes through Load or a message through Fail. Edits to Status and Note update
 * HasChanges and call back the owner through the action it supplied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameLauncher.Contracts.Feedback;
using GameLauncher.Mvvm;

namespace GameLauncher.Modules.Admin.Feedback;

public sealed record FeedbackFieldLine(string Label, string Value, bool IsLong, bool HasLink = false);

/// <summary>
/// Loading state is implicit: IsLoading holds while neither _content nor _error is set, and Load or
/// Fail moves the view out of it.
/// </summary>
public sealed class FeedbackAttachmentView : ObservableObject
{
    string? _error;
    byte[]? _content;
    bool _isExpanded;

    public FeedbackAttachmentView(FeedbackAttachmentInfo info)
    {
        Info = info;
        // The toggle can only run once content exists; the Content setter raises CanExecuteChanged
        // so a bound button enables itself when the image arrives.
        ToggleCommand = new RelayCommand(() => IsExpanded = !IsExpanded, () => HasContent);
    }

    public FeedbackAttachmentInfo Info { get; }

    /// <summary>
    /// Size uses integer division with a floor of 1, so 300 bytes shows 1 Ko and 2560 bytes shows 2
    /// Ko.
    /// </summary>
    public string Label => $"Capture {Info.Index} · {Info.Width} × {Info.Height} · {Info.Format.ToUpperInvariant()} · {Math.Max(1L, Info.Bytes / 1024)} Ko";

    public byte[]? Content
    {
        get => _content;
        private set
        {
            // SetProperty returns false when the value is unchanged, so the dependent
            // notifications fire only on a real change; HasContent and IsLoading are both computed
            // from _content.
            if (!SetProperty(ref _content, value)) return;
            OnPropertyChanged(nameof(HasContent));
            OnPropertyChanged(nameof(IsLoading));
            ToggleCommand.RaiseCanExecuteChanged();
        }
    }

    public bool HasContent => _content != null;

    public string? Error
    {
        get => _error;
        private set
        {
            if (!SetProperty(ref _error, value)) return;
            OnPropertyChanged(nameof(HasError));
            OnPropertyChanged(nameof(IsLoading));
        }
    }

    public bool HasError => !string.IsNullOrEmpty(_error);
    public bool IsLoading => _content == null && _error == null;

    public bool IsExpanded
    {
        get => _isExpanded;
        set { if (SetProperty(ref _isExpanded, value)) OnPropertyChanged(nameof(ToggleText)); }
    }

    public string ToggleText => _isExpanded ? "Réduire" : "Agrandir";
    public RelayCommand ToggleCommand { get; }

    /// <summary>
    /// Content only ever receives the sanitized bytes, not the received ones, and only when
    /// sanitizing succeeds and the decoded size matches the announced one; an 800 × 600
    /// announcement with an 800 × 601 image is refused.
    /// </summary>
    public void Load(byte[] received)
    {
        string? error = FeedbackImages.Sanitize(received, out FeedbackImages.ImageInfo? info, out byte[]? clean);
        if (error != null || info == null)
        {
            Error = "Image refusée : " + error;
        }
        else if (info.Width != Info.Width || info.Height != Info.Height)
        {
            Error = "Image refusée : dimensions différentes de celles annoncées.";
        }
        else
        {
            Content = clean;
        }
    }

    public void Fail(string message) => Error = message;
}

/// <summary>One entry of the status combo box.</summary>
public sealed record FeedbackStatusChoice(string Value, string Label);

/// <summary>The detail panel bound to the selected feedback.</summary>
public sealed class FeedbackDetailView : ObservableObject
{
    /// <summary>
    /// Built once and shared by every instance; its order is the combo order, and its first entry
    /// is the fallback for an unknown status.
    /// </summary>
    static readonly IReadOnlyList<FeedbackStatusChoice> AllStatuses = FeedbackStatuses.All
        .Select(s => new FeedbackStatusChoice(s, FeedbackStatuses.Label(s))).ToList();

    readonly Action _changed;
    FeedbackDetail _detail;
    FeedbackStatusChoice _status;
    string _note;

    public FeedbackDetailView(FeedbackDetail detail, bool canManage, Action changed, Action<string>? copy = null)
    {
        _detail = detail;
        _changed = changed;
        CanManage = canManage;
        // Captures the constructor's detail; with no copy action the command does nothing.
        CopyReferenceCommand = new RelayCommand(() => copy?.Invoke(detail.Summary.Reference));
        // An unrecognised status selects the first choice, so HasChanges reports true from the
        // start because the values differ.
        _status = AllStatuses.FirstOrDefault(s => s.Value == detail.Summary.Status) ?? AllStatuses[0];
        _note = detail.AdminNote ?? "";
        Lines = BuildLines(detail);
        Attachments = detail.Attachments.Select(a => new FeedbackAttachmentView(a)).ToList();

        // Every URL and address found in the submission, so the admin knows in one glance
        // whether there is anything to distrust in it.
        string scanned = detail.Summary.Title + "\n" + string.Join("\n", detail.Fields.Values);
        // Find reports the total number of links through count, which may exceed the returned
        // entries; LinksText adds the remainder as a trailing line.
        Links = FeedbackLinks.Find(scanned, out int count).Select(FeedbackLinks.Defang).ToList();
        LinkCount = count;
    }

    /// <summary>One entry for each URL or address present in the submission, neutralised so
    /// the admin can read it without being able to follow it.</summary>
    public IReadOnlyList<string> Links { get; }

    /// <summary>How many links the player submitted. May exceed <see cref="Links"/> count of
    /// entries.</summary>
    public int LinkCount { get; }

    public bool HasLinks => LinkCount > 0;

    /// <summary>The warning shown above the links.</summary>
    public string LinksWarning => LinkCount == 0 ? ""
        : "Cette demande contient " + (LinkCount == 1 ? "un lien ou une adresse" : $"{LinkCount} liens ou adresses")
        + ". Elle vient d'un inconnu : n'ouvrez pas ces liens et ne les copiez pas dans un navigateur, ils peuvent mener à un site d'hameçonnage ou à un fichier malveillant. En cas de doute, supprimez la demande.";

    /// <summary>The links, one per line, for display.</summary>
    public string LinksText => string.Join("\n", Links.Select(l => "• " + l))
                               + (LinkCount > Links.Count ? $"\n… et {LinkCount - Links.Count} autre(s)" : "");

    public IReadOnlyList<FeedbackAttachmentView> Attachments { get; }
    public bool HasAttachments => Attachments.Count > 0;

    public IReadOnlyList<FeedbackStatusChoice> Statuses => AllStatuses;
    public RelayCommand CopyReferenceCommand { get; }
    public FeedbackDetail Detail => _detail;
    public string Id => _detail.Summary.Id;
    public long Revision => _detail.Summary.Revision;
    public bool CanManage { get; }

    public string Title => _detail.Summary.Title;
    public string Reference => _detail.Summary.Reference;
    /// <summary>
    /// The attached form wins; otherwise the label comes from the kind alone.
    /// </summary>
    public string KindLabel => _detail.Form?.Label ?? FeedbackForms.KindLabel(_detail.Summary.Kind);
    /// <summary>
    /// Falls back from the attached form to the registered form for the kind, then to the Forum
    /// key.
    /// </summary>
    public string KindIconKey => _detail.Form?.IconKey ?? FeedbackForms.Find(_detail.Summary.Kind)?.IconKey ?? "Forum";
    public byte[]? KindCustomIcon => _detail.Form?.CustomIconBytes();
    public bool HasKindCustomIcon => KindCustomIcon != null;

    /// <summary>
    /// Converted to local time, then formatted with a fixed pattern and the invariant culture so
    /// the text does not depend on the machine's culture.
    /// </summary>
    public string ReceivedText => "Reçue le " + _detail.Summary.ReceivedAt.ToLocalTime().ToString("dd/MM/yyyy 'à' HH:mm",
        System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Null when the status was never changed; the author suffix is added only when a name is
    /// recorded.
    /// </summary>
    public string? StatusChangedText => _detail.Summary.StatusChangedAt is { } at
        ? "Dernière modification le " + at.ToLocalTime().ToString("dd/MM/yyyy 'à' HH:mm", System.Globalization.CultureInfo.InvariantCulture)
          + (string.IsNullOrEmpty(_detail.StatusChangedBy) ? "" : " par " + _detail.StatusChangedBy)
        : null;

    /// <summary>Message fields, labelled.</summary>
    public IReadOnlyList<FeedbackFieldLine> Lines { get; }

    public bool HasTech => _detail.Tech is not null;

    public string TechText
    {
        get
        {
            var t = _detail.Tech;
            // Optional items become null and are filtered out, while the game line always appears,
            // with a fallback when no version is known.
            return t is null
                ? "Non jointes par le joueur."
                : string.Join('\n', new[]
                {
                    t.LauncherVersion is null ? null : $"Launcher : {t.LauncherVersion}",
                    $"Jeu : {t.GameVersion ?? "non installé"}",
                    t.Os is null ? null : $"Système : {t.Os}",
                    t.Language is null ? null : $"Langue : {t.Language}",
                }.Where(l => l is not null));
        }
    }

    public FeedbackStatusChoice Status
    {
        get => _status;
        set
        {
            // A null assignment, as a combo can push while its items refresh, is ignored and does
            // not notify the owner.
            if (value is null || !SetProperty(ref _status, value)) return;
            OnPropertyChanged(nameof(HasChanges));
            _changed();
        }
    }

    public string Note
    {
        get => _note;
        set
        {
            // Null is stored as an empty string so the Trim and comparison code below never sees
            // null.
            if (!SetProperty(ref _note, value ?? "")) return;
            OnPropertyChanged(nameof(HasChanges));
            OnPropertyChanged(nameof(NoteLengthText));
            _changed();
        }
    }

    public int NoteMaxLength => 500;
    /// <summary>
    /// Counts the trimmed length, so leading and trailing spaces do not count towards the limit.
    /// </summary>
    public string NoteLengthText => $"{_note.Trim().Length} / {500}";

    /// <summary>
    /// The note is cleaned with a very large limit so only normalisation, not truncation, affects
    /// the comparison; a null result compares as an empty note.
    /// </summary>
    public bool HasChanges => _status.Value != _detail.Summary.Status
                              || (FeedbackRules.CleanMultiline(_note, 536870911, out _) ?? "") != (_detail.AdminNote ?? "");

    /// <summary>The note as it should be sent, or null to clear it.</summary>
    public string? NoteToSend => string.IsNullOrWhiteSpace(_note) ? null : _note;

    /// <summary>
    /// Known form fields come first, in form order, with their labels and display values; any
    /// remaining submitted keys follow with the raw key as label.
    /// </summary>
    static IReadOnlyList<FeedbackFieldLine> BuildLines(FeedbackDetail detail)
    {
        FeedbackForm? form = detail.Form ?? FeedbackForms.Find(detail.Summary.Kind);
        var lines = new List<FeedbackFieldLine>();
        // Without a form this loop is empty and every submitted field goes through the second
        // loop, since the form lookup there yields null.
        foreach (FeedbackField field in form?.Fields ?? Array.Empty<FeedbackField>())
        {
            if (!detail.Fields.TryGetValue(field.Id, out string? value) || string.IsNullOrEmpty(value)) continue;
            lines.Add(new FeedbackFieldLine(field.Label, field.DisplayValue(value),
                IsLong: field.Kind == FeedbackFieldKind.Multiline,
                HasLink: field.IsText && FeedbackLinks.Contains(value)));
        }
        // Unlike the first loop, empty values are kept here; a value is shown as long past 60
        // characters or when it contains a line break, so a 61-character value is long.
        foreach ((string key, string value) in detail.Fields.Where(f => form?.Field(f.Key) is null))
            lines.Add(new FeedbackFieldLine(key, value, IsLong: value.Length > 60 || value.Contains('\n'),
                HasLink: FeedbackLinks.Contains(value)));
        return lines;
    }
}
