/*
 * Checks feedback-button icons and converts them to a cleaned 64 × 64 PNG of at most 20 KB. An
 * uploaded .ico goes through FromIco, which walks its image directory. The first 64 × 64 entry is
 * sent to FromPng if it is an embedded PNG, or to FromBitmap otherwise. FromBitmap decodes the
 * bitmap to RGBA and re-encodes it with EncodePng, WriteChunk and Crc32. Both paths end in
 * FeedbackImages.Sanitize, which returns the bytes that get kept. CheckCustom is for icons already
 * held as base64, and it accepts only those that Sanitize leaves unchanged. Every check returns
 * null on success or a French refusal message.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace GameLauncher.Contracts.Feedback;

/// <summary>
/// Icônes des boutons d'avis dans les jeux : quatre icônes par défaut, et l'icône personnalisée
/// d'un jeu, contrôlée puis convertie en image PNG 64 × 64 nettoyée.
/// </summary>
public static class FeedbackIcons
{
    /// <summary>Taille attendue d'une icône, en pixels.</summary>
    public const int Size = 64;

    /// <summary>Poids maximal d'un .ico fourni par l'administrateur.</summary>
    public const int MaxIcoBytes = 1024 * 1024;

    /// <summary>
    /// Poids maximal de l'image 64 × 64 de l'icône, une fois nettoyée (PNG). Plafond identique
    /// côté nettoyage du .ico et du .png.
    /// </summary>
    public const int MaxPngBytes = 20 * 1024;

    /// <summary>Les icônes par défaut, en ordre d'affichage de l'administration.</summary>
    public static readonly IReadOnlyList<string> DefaultIcons =
        ["Star", "Lightbulb", "Bug", "Forum"];

    /// <summary>Libellé lisible d'une clé d'icône par défaut.</summary>
    public static string DefaultIconLabel(string key) => key switch
    {
        "Star" => "Étoile",
        "Lightbulb" => "Ampoule",
        "Bug" => "Insecte (bug)",
        "Forum" => "Bulles de discussion",
        _ => key ?? "",
    };

    /// <summary>
    /// FromIco compares this to the start of each 64 × 64 entry to tell an embedded PNG from a
    /// bitmap, and EncodePng writes it first.
    /// </summary>
    private static readonly byte[] PngSignature =
        [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];

    // CRC-32 des fragments PNG, table standard.
    private static readonly uint[] CrcTable = Enumerable.Range(0, 256).Select(n =>
    {
        var c = (uint)n;
        // Each of the 256 entries comes from eight shift-and-conditional-XOR steps on its own
        // index, so Crc32 can process a whole byte with one lookup.
        for (var k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
        return c;
    }).ToArray();

    /// <summary>
    /// Ce qui reste d'une icône .ico : l'image 64 × 64 (nettoyée) qui servira, ou le motif de refus.
    /// </summary>
    public static string? FromIco(ReadOnlySpan<byte> ico, out byte[]? png)
    {
        png = null;
        if (ico.Length > MaxIcoBytes) return $"Fichier trop volumineux (au plus {MaxIcoBytes / 1024} Ko).";
        // The six-byte header must hold a reserved word of 0 and a type of 1. Files shorter than
        // six bytes are refused before anything is read.
        if (ico.Length < 6 || BinaryPrimitives.ReadUInt16LittleEndian(ico) != 0
            || BinaryPrimitives.ReadUInt16LittleEndian(ico[2..]) != 1)
            return "Ce fichier n'est pas une icône .ico.";

        var images = BinaryPrimitives.ReadUInt16LittleEndian(ico[4..]);
        // A 16-byte directory entry per image follows the header. Three images, for example, need
        // at least 6 + 48 = 54 bytes. A count of zero or above 64 is refused.
        if (images is > Size or 0 || ico.Length < 6 + images * 16)
            return "Icône .ico endommagée (répertoire des images).";

        var sizes = new List<string>();
        string? refusal = null;
        for (var i = 0; i < images; i++)
        {
            var entry = ico.Slice(6 + i * 16, 16);
            // In an entry, a size byte of 0 means 256.
            var width = entry[0] == 0 ? 256 : entry[0];
            var height = entry[1] == 0 ? 256 : entry[1];
            sizes.Add($"{width} × {height}");
            // The first usable 64 × 64 entry is used; the others are listed only for the refusal
            // message.
            if (width != Size || height != Size) continue;

            var length = BinaryPrimitives.ReadUInt32LittleEndian(entry[8..]);
            var offset = BinaryPrimitives.ReadUInt32LittleEndian(entry[12..]);
            // The data must start after the directory and end inside the file. The ulong sum stops
            // the uint addition from wrapping. Because the file is at most 1 MB, the int casts
            // below fit.
            if (length <= 0 || offset < 6 + images * 16 || offset + (ulong)length > (ulong)ico.Length)
                return "Icône .ico endommagée (image 64 × 64 hors du fichier).";
            var image = ico.Slice((int)offset, (int)length);
            var result = image.StartsWith(PngSignature) ? FromPng(image, out png) : FromBitmap(image, out png);
            // The first entry that converts wins. On failure, only the first refusal is kept and
            // the loop moves on to the next 64 × 64 entry.
            if (result is null) return null;
            refusal ??= result;
        }
        if (refusal is not null) return refusal;
        // This is reached only when no entry is 64 × 64. The distinct sizes are listed, e.g. "32 ×
        // 32, 256 × 256".
        return $"Le fichier .ico doit contenir une image de {Size} × {Size} pixels "
            + $"(images trouvées : {string.Join(", ", sizes.Distinct())}).";
    }

    /// <summary>Contrôle de ce qui peut servir d'icône servie : PNG carré 64 × 64, nettoyé.</summary>
    public static string? CheckCustom(string base64)
    {
        var png = Decode(base64);
        if (png is null) return "Icône importée illisible.";
        if (png.Length > MaxPngBytes)
            return $"Icône importée trop volumineuse (au plus {MaxPngBytes / 1024} Ko).";
        var refusal = FeedbackImages.Sanitize(png, out var info, out var clean);
        if (refusal is not null) return "Icône importée refusée : " + refusal;
        if (info.Format != "png" || info.Width != Size || info.Height != Size)
            return $"L'icône importée doit être une image PNG de {Size} × {Size} pixels.";
        // Sanitize must return exactly the input bytes, so a stored icon has to be already
        // cleaned, as FromIco produces it.
        return clean.AsSpan().SequenceEqual(png) ? null : "Icône importée non nettoyée (métadonnées).";
    }

    /// <summary>Le contenu d'un champ base64 du contrat, ou <c>null</c> s'il est vide ou illisible.</summary>
    public static byte[]? Decode(string? base64)
    {
        // A limit of 40 960 characters decodes to at most 30 720 bytes. Callers such as
        // CheckCustom then apply the 20 KB cap.
        if (string.IsNullOrEmpty(base64) || base64.Length > 40 * 1024) return null;
        try { return Convert.FromBase64String(base64); }
        catch (FormatException) { return null; }
    }

    private static string? FromPng(ReadOnlySpan<byte> image, out byte[]? png)
    {
        png = null;
        var refusal = FeedbackImages.Sanitize(image, out var info, out var clean);
        if (refusal is not null) return "Image 64 × 64 de l'icône refusée : " + refusal;
        if (info.Width != Size || info.Height != Size)
            return $"L'image de l'icône doit faire {Size} × {Size} pixels.";
        // The cap applies to the cleaned output, not to the bytes found in the .ico.
        if (clean.Length > MaxPngBytes)
            return $"Image de l'icône trop volumineuse (au plus {MaxPngBytes / 1024} Ko une fois nettoyée).";
        png = clean;
        return null;
    }
    private static string? FromBitmap(ReadOnlySpan<byte> image, out byte[]? png)
    {
        png = null;
        // The bitmap must start with a 40-byte info header, whose first field is its own length.
        if (image.Length < 40 || BinaryPrimitives.ReadUInt32LittleEndian(image) != 40)
            return "Image de l'icône dans un format non pris en charge (PNG ou bitmap 24/32 bits seulement).";

        var width = BinaryPrimitives.ReadInt32LittleEndian(image[4..]);
        var bitmapHeight = BinaryPrimitives.ReadInt32LittleEndian(image[8..]);
        var planes = BinaryPrimitives.ReadUInt16LittleEndian(image[12..]);
        var bpp = BinaryPrimitives.ReadUInt16LittleEndian(image[14..]);
        var compression = BinaryPrimitives.ReadUInt32LittleEndian(image[16..]);
        // In an .ico the stored height counts the colour rows plus the AND-mask rows, hence 128
        // for a 64-pixel image.
        if (width != Size || bitmapHeight != Size * 2 || planes != 1)
            return $"L'image de l'icône doit faire {Size} × {Size} pixels.";
        if (compression != 0 || bpp != 24 && bpp != 32)
            return "Image de l'icône en 256 couleurs ou moins : enregistrez l'icône en couleurs 24 ou 32 bits (ou PNG).";

        // Rows are padded to four bytes. At 24 bpp: (192 + 3) / 4 * 4 = 192. At 32 bpp: 256.
        var rowSize = (Size * bpp / 8 + 3) / 4 * 4;
        var masky = Size / 8;
        var pixels = image[40..];
        if (pixels.Length < rowSize * Size) return "Icône .ico endommagée (image incomplète).";
        // A missing or truncated AND mask becomes an empty span, and the mask is then ignored.
        var mask = pixels.Length >= rowSize * Size + masky * Size
            ? pixels.Slice(rowSize * Size, masky * Size) : [];

        var rgba = new byte[Size * Size * 4];
        var hasAlpha = false;
        for (var y = 0; y < Size; y++)
        {
            // Bitmap rows are stored bottom-up, so output row 0 reads stored row 63.
            var src = pixels.Slice((Size - 1 - y) * rowSize, rowSize); // lignes du haut en dernier
            for (var x = 0; x < Size; x++)
            {
                var s = x * (bpp / 8);
                var o = (y * Size + x) * 4;
                rgba[o] = src[s + 2];       // BGR → RGB
                rgba[o + 1] = src[s + 1];
                rgba[o + 2] = src[s];
                rgba[o + 3] = bpp == 32 ? src[s + 3] : (byte)255;
                // A 32-bit image whose alpha bytes are all zero counts as having no alpha, so the
                // mask or full opacity applies instead.
                if (bpp == 32 && src[s + 3] != 0) hasAlpha = true;
            }
        }
        // Sans canal alpha, le masque AND donne la transparence.
        if (!hasAlpha && !mask.IsEmpty)
        {
            for (var y = 0; y < Size; y++)
            {
                var src = mask.Slice((Size - 1 - y) * masky, masky);
                for (var x = 0; x < Size; x++)
                    rgba[(y * Size + x) * 4 + 3] = (src[x / 8] & (0x80 >> x % 8)) != 0 ? (byte)0 : (byte)255;
            }
        }
        else if (!hasAlpha)
        {
            // This only matters at 32 bpp with all-zero alpha and no mask, which would otherwise
            // be fully invisible.
            for (var i = 3; i < rgba.Length; i += 4) rgba[i] = 255;
        }

        // The generated PNG goes through the same Sanitize step as embedded PNGs.
        var refusal = FeedbackImages.Sanitize(EncodePng(rgba), out _, out var clean);
        if (refusal is not null) return "Conversion de l'icône impossible : " + refusal;
        if (clean.Length > MaxPngBytes) return $"Icône trop détaillée (au plus {MaxPngBytes / 1024} Ko une fois convertie en PNG).";
        png = clean;
        return null;
    }

    private static byte[] EncodePng(byte[] rgba)
    {
        // Filtre Sub sur chaque ligne.
        var raw = new byte[Size * (1 + Size * 4)];
        for (var y = 0; y < Size; y++)
        {
            var o = y * (1 + Size * 4);
            // Filter type 1 (Sub): each byte is stored minus the same channel of the pixel to its
            // left. The first pixel has zero on its left.
            raw[o] = 1;
            for (var i = 0; i < Size * 4; i++)
            {
                var value = rgba[y * Size * 4 + i];
                var left = i >= 4 ? rgba[y * Size * 4 + i - 4] : (byte)0;
                // Byte subtraction wraps modulo 256, e.g. 10 − 250 gives 16.
                raw[o + 1 + i] = (byte)(value - left);
            }
        }
        byte[] deflated;
        using (var memory = new MemoryStream())
        {
            // leaveOpen keeps memory usable. Disposing the ZLibStream flushes the final compressed
            // block, which must happen before ToArray.
            using (var zlib = new ZLibStream(memory, CompressionLevel.SmallestSize, true)) zlib.Write(raw);
            deflated = memory.ToArray();
        }
        using var png = new MemoryStream();
        png.Write(PngSignature);
        // Bytes 10 to 12 stay zero, which selects the default compression, filter and interlace
        // methods.
        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, Size);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), Size);
        header[8] = 8;  // 8 bits par composante
        header[9] = 6;  // couleur + alpha (RGBA)
        WriteChunk(png, "IHDR", header);
        WriteChunk(png, "IDAT", deflated);
        WriteChunk(png, "IEND", []);
        return png.ToArray();
    }

    private static void WriteChunk(Stream stream, string type, byte[] body)
    {
        // The same four bytes are reused for the CRC afterwards. The CRC covers type and body but
        // not the length.
        Span<byte> length = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(length, body.Length);
        stream.Write(length);
        var kind = System.Text.Encoding.ASCII.GetBytes(type);
        stream.Write(kind);
        stream.Write(body);
        BinaryPrimitives.WriteUInt32BigEndian(length, Crc32(kind, body));
        stream.Write(length);
    }

    private static uint Crc32(ReadOnlySpan<byte> type, ReadOnlySpan<byte> body)
    {
        // The register starts with all bits set and is inverted at the end, so that leading zero
        // bytes still change the result.
        var crc = 0xFFFFFFFFu;
        foreach (var b in type) crc = CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
        foreach (var b in body) crc = CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
        return crc ^ 0xFFFFFFFFu;
    }
}
