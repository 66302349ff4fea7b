/*
 * Turns an image picked from disk or taken from the clipboard into a PNG or JPEG byte array no
 * larger than 4 MB, or into a refusal that carries a reason to show the user. A picked file goes
 * through a size check, a check of its format by content, and WPF decoding of its first frame
 * before both sources reach Encode. Encode limits the pixel count, scales the image down, and
 * tries one or both formats, shrinking further until the output fits. A null result means nothing
 * was chosen, not that an error occurred.
 */
using System;
using System.IO;
using System.Linq;
using GameLauncher.Contracts.Feedback;
using GameLauncher.Core.Utils;
using GameLauncher.Modules.Feedback;
using Microsoft.Win32;

namespace GameLauncher.Services;

/// <summary>
/// Source d'images du formulaire de contact : sélection de fichier ou presse-papiers.
/// Décode via WPF, puis recompresse en PNG ou JPEG sous les limites d'envoi. Seul le
/// contenu réencodé est transmis.
/// </summary>
public sealed class ScreenshotSource : IScreenshotSource
{
    // Entrée bornée avant décodage, et dimensions bornées avant de formater le résultat.
    private const long MaxInputBytes = 30L * 1024 * 1024;
    /// <summary>
    /// This is a limit on width times height and is checked in Encode before any scaling.
    /// </summary>
    private const long MaxInputPixels = 120_000_000;
    /// <summary>
    /// The owner window is fetched at the moment the dialog opens, so it can change over the
    /// lifetime of this object.
    /// </summary>
    private readonly Func<System.Windows.Window?> _owner;

    public ScreenshotSource(Func<System.Windows.Window?> owner) => _owner = owner;

    public ScreenshotResult? PickFile()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Ajouter une capture d'écran",
            Filter = "Images (PNG, JPEG, BMP, GIF, WebP)|"
                + string.Join(";", FeedbackImages.InputExtensions.Select(e => "*" + e)),
            CheckFileExists = true,
            Multiselect = false,
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
        };
        // Closing or cancelling the dialog returns null, not a refusal.
        if (dialog.ShowDialog(_owner()) != true)
        {
            return null;
        }
        var name = Path.GetFileName(dialog.FileName);
        try
        {
            // Taille lue avant le chargement du fichier complet en mémoire.
            if (new FileInfo(dialog.FileName).Length > MaxInputBytes)
            {
                return ScreenshotResult.Refused(name, "fichier trop volumineux (30 Mo au plus).");
            }
            // The file is read once into memory, and both the format check and the decoder work
            // from this same buffer.
            var data = File.ReadAllBytes(dialog.FileName);
            // Format déclaré par le contenu, pas par l'extension : un .exe renommé est refusé.
            var format = FeedbackImages.DetectInputFormat(data);
            if (format is null)
            {
                return ScreenshotResult.Refused(name, "ce fichier n'est pas une image PNG, JPEG, BMP, GIF ou WebP.");
            }
            using var stream = new MemoryStream(data, writable: false);
            var decoded = System.Windows.Media.Imaging.BitmapDecoder.Create(
                stream,
                System.Windows.Media.Imaging.BitmapCreateOptions.IgnoreColorProfile,
                System.Windows.Media.Imaging.BitmapCacheOption.Default);
            // Only the first frame is used, so an animated GIF sends only its first image.
            if (decoded.Frames.Count == 0)
            {
                return ScreenshotResult.Refused(name, "image vide.");
            }
            // A source detected as JPEG is encoded only as JPEG, and every other format tries PNG
            // first.
            return Encode(name, decoded.Frames[0], format == "jpg");
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException
            or NotSupportedException or System.IO.FileFormatException or ArgumentException
            or InvalidOperationException or OverflowException or System.Runtime.InteropServices.COMException)
        {
            Log.Warn($"Capture refusée ({name}) : {ex.Message}");
            return ScreenshotResult.Refused(name, "image illisible ou format non pris en charge par Windows.");
        }
    }

    public ScreenshotResult? FromClipboard()
    {
        try
        {
            if (!System.Windows.Clipboard.ContainsImage())
            {
                return null;
            }
            var image = System.Windows.Clipboard.GetImage();
            // Clipboard images are always treated as screenshots, so PNG is tried first.
            return image is null ? null : Encode("Image collée", image, preferJpeg: false);
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException
            or System.Runtime.InteropServices.ExternalException or NotSupportedException
            or ArgumentException or InvalidOperationException)
        {
            Log.Warn($"Capture du presse-papiers refusée : {ex.Message}");
            return ScreenshotResult.Refused("Image collée", "image du presse-papiers illisible.");
        }
    }

    /// <summary>
    /// Réduit l'image à 3840 px de côté et environ 9,25 Mpx au plus, puis l'encode en PNG ou JPEG.
    /// Tant que le résultat dépasse 4 Mo, l'image est encore réduite, en 5 essais au plus.
    /// Passé ce nombre, l'image est refusée.
    /// </summary>
    private static ScreenshotResult? Encode(string name, System.Windows.Media.Imaging.BitmapSource source, bool preferJpeg)
    {
        if (source.PixelWidth <= 0 || source.PixelHeight <= 0
            || (long)source.PixelWidth * source.PixelHeight > MaxInputPixels)
        {
            return ScreenshotResult.Refused(name, "dimensions de l'image refusées.");
        }

        // The scale is the smallest of 1, the side limit and the pixel limit. For a 4000×3000
        // image, 3840/4000 gives 0.96 and √(9.24844032e6/12e6) gives about 0.878, so the image is
        // scaled to about 3512×2634.
        double scale = Math.Min(1.0, Math.Min(
            3840d / Math.Max(source.PixelWidth, source.PixelHeight),
            Math.Sqrt(9.24844032e6 / ((double)source.PixelWidth * source.PixelHeight))));
        for (var attempt = 0; attempt < 5; attempt++)
        {
            System.Windows.Media.Imaging.BitmapSource frame = scale < 1.0
                ? new System.Windows.Media.Imaging.TransformedBitmap(
                    source,
                    new System.Windows.Media.ScaleTransform(scale, scale))
                : source;
            // Any other pixel format is converted to Bgra32, and Freeze then makes the frame
            // read-only for reuse by both encoders.
            if (frame.Format != System.Windows.Media.PixelFormats.Bgra32
                && frame.Format != System.Windows.Media.PixelFormats.Bgr32)
            {
                frame = new System.Windows.Media.Imaging.FormatConvertedBitmap(
                    frame, System.Windows.Media.PixelFormats.Bgra32, null, 0);
            }
            frame.Freeze();
            // Photo : JPEG seulement. Capture : PNG d'abord, puis JPEG.
            foreach (var jpeg in preferJpeg ? new[] { true } : new[] { false, true })
            {
                System.Windows.Media.Imaging.BitmapEncoder encoder = jpeg
                    ? new System.Windows.Media.Imaging.JpegBitmapEncoder { QualityLevel = 88 }
                    : (System.Windows.Media.Imaging.BitmapEncoder)new System.Windows.Media.Imaging.PngBitmapEncoder();
                encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(
                    jpeg ? new System.Windows.Media.Imaging.FormatConvertedBitmap(
                        frame, System.Windows.Media.PixelFormats.Bgr24, null, 0) : frame));
                using var output = new MemoryStream();
                encoder.Save(output);
                if (output.Length <= 4L * 1024 * 1024)
                {
                    return new ScreenshotResult(output.ToArray(), name, null);
                }
            }
            // Each failed round shrinks the scale by a quarter, so the fifth and last try uses
            // 0.75⁴, about 0.32 of the first scale.
            scale *= 0.75;
        }
        return ScreenshotResult.Refused(name, "image trop lourde, même réduite.");
    }
}
