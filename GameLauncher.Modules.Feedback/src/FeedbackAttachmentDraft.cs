using GameLauncher.Contracts.Feedback;
using GameLauncher.Mvvm;

namespace GameLauncher.Modules.Feedback;

/// <summary>
/// Une capture jointe a la demande : son nom, son contenu et ses
/// caracteristiques d'image.
/// </summary>
public sealed class FeedbackAttachmentDraft
{
    public FeedbackAttachmentDraft(string name, byte[] content,
        FeedbackImages.ImageInfo info, Action<FeedbackAttachmentDraft> remove)
    {
        Name = name;
        Content = content;
        Info = info;
        // The command hands this instance back to the owner, which decides how the draft leaves
        // its list.
        RemoveCommand = new RelayCommand(() => remove(this));
    }

    /// <summary>Le nom de la piece jointe.</summary>
    public string Name { get; }

    public byte[] Content { get; }

    public FeedbackImages.ImageInfo Info { get; }

    /// <summary>Une ligne sous le nom : dimensions, format, poids.</summary>
    public string Details =>
        $"{Info.Width} × {Info.Height} · {Info.Format.ToUpperInvariant()} · {Math.Max(1, Content.Length / 1024)} Ko";

    /// <summary>Le retrait de la capture.</summary>
    public RelayCommand RemoveCommand { get; }
}
