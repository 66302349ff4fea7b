using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace GameLauncher.Contracts.Feedback;

/// <summary>
/// Validation et « nettoyage » des captures jointes aux signalements.
/// </summary>
/// <remarks>
/// <para>
/// Le nettoyage (<see cref="Sanitize"/>) produit les octets envoyés avec le signalement. Il ne
/// conserve que ce qui sert à afficher l'image. En PNG, ce sont les chunks IHDR, PLTE, tRNS, IDAT
/// et IEND. En JPEG, ce sont le début d'image, les segments APP0 et APP14, l'en-tête de trame, les
/// tables (DQT, DHT, DRI), les en-têtes de balayage avec leurs données compressées, puis la fin
/// d'image. Les pixels et les dimensions restent ceux de l'original.
/// </para>
/// <para>
/// Pour un PNG, les données d'image sont décompressées. Chaque ligne doit compter
/// <c>1 + (largeur × bits par pixel + 7) / 8</c> octets (adam7 compté par passe), son octet de
/// filtre ne doit pas dépasser 4, et aucune donnée ne doit rester en trop. Dans les deux formats,
/// les données qui suivent la fin d'image sont refusées.
/// </para>
/// </remarks>
public static class FeedbackImages
{
    /// <summary>Nombre maximal de captures jointes à un signalement.</summary>
    public const int MaxAttachments = 3;

    /// <summary>Taille maximale d'une capture, en octets.</summary>
    public const int MaxBytes = 4 * 1024 * 1024;

    /// <summary>
    /// Taille maximale du corps multipart de <c>POST /v1/feedback</c> : 4 Mio plus 16 Kio.
    /// </summary>
    public const int MaxRequestBytes = MaxBytes + 16 * 1024;

    /// <summary>Côté minimal, en pixels.</summary>
    public const int MinSide = 16;

    /// <summary>Côté maximal, en pixels.</summary>
    public const int MaxSide = 4096;

    /// <summary>Nombre maximal de pixels.</summary>
    public const long MaxPixels = 9_437_184;

    /// <summary>Plus grand côté visé lors de la normalisation des captures.</summary>
    public const int TargetMaxSide = 3840;

    /// <summary>Format détecté d'après les octets d'en-tête.</summary>
    public const string Png = "png", Jpeg = "jpg";

    /// <summary>Extensions des formats d'entrée reconnus.</summary>
    public static readonly IReadOnlyList<string> InputExtensions =
        [".png", ".jpg", ".jpeg", ".bmp", ".gif", ".webp"];

    /// <summary>Dimensions et format d'une image.</summary>
    /// <param name="Format">Format détecté : <see cref="Png"/> ou <see cref="Jpeg"/>.</param>
    /// <param name="Width">Largeur en pixels.</param>
    /// <param name="Height">Hauteur en pixels.</param>
    public sealed record ImageInfo(string Format, int Width, int Height);

    private static ReadOnlySpan<byte> PngSignature => [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];

    /// <summary>Format détecté d'après les octets d'en-tête, ou <c>null</c> s'il n'est pas décodable.</summary>
    public static string? DetectInputFormat(ReadOnlySpan<byte> data)
    {
        if (data.StartsWith(PngSignature)) return Png;
        if (data.Length >= 3 && data[0] == 0xFF && data[1] == 0xD8 && data[2] == 0xFF) return Jpeg;
        if (data.Length >= 6 && (data[..6].SequenceEqual("GIF87a"u8) || data[..6].SequenceEqual("GIF89a"u8))) return "gif";
        // BMP needs at least its 14-byte file header after "BM".
        if (data.Length >= 14 && data[0] == 0x42 && data[1] == 0x4D) return "bmp";
        if (data.Length >= 12 && data[..4].SequenceEqual("RIFF"u8) && data[8..12].SequenceEqual("WEBP"u8)) return "webp";
        return null;
    }

    /// <summary>
    /// Vérifie une image et produit ses octets nettoyés : seul le nécessaire pour l'afficher à
    /// l'identique est conservé, donc les pixels et les dimensions sont ceux de l'original.
    /// </summary>
    /// <returns>Erreur en français, ou <c>null</c> si l'image est acceptée.</returns>
    public static string? Sanitize(ReadOnlySpan<byte> data, out ImageInfo? info, out byte[]? clean)
    {
        info = null;
        clean = null;

        if (data.Length == 0) return "Fichier vide.";
        // MaxBytes / 1 MiB shows as 4 Mo.
        if (data.Length > MaxBytes) return $"Image trop volumineuse : {MaxBytes / (1024 * 1024)} Mo au plus.";

        string? error;
        if (data.StartsWith(PngSignature)) (info, clean, error) = SanitizePng(data);
        else if (data.Length >= 3 && data[0] == 0xFF && data[1] == 0xD8 && data[2] == 0xFF)
            (info, clean, error) = SanitizeJpeg(data);
        else return "Ce fichier n'est pas une image PNG ou JPEG.";

        // On any error both outputs are null, so a caller never receives a partial result.
        if (error != null) { info = null; clean = null; return error; }
        // The product is taken in long to avoid overflow. Both sides can be in range and still
        // exceed MaxPixels: 4096 × 4096 is 16,777,216.
        if (info!.Width is < MinSide or > MaxSide || info.Height is < MinSide or > MaxSide ||
            info.Width * (long)info.Height > MaxPixels)
        {
            // The dimensions are kept for the message before info is cleared.
            var (_, w, h) = info;
            info = null;
            clean = null;
            return $"Dimensions refusées : {w} × {h} px ({MinSide} à {MaxSide} px de côté).";
        }
        return null;
    }

    // -------------------------------------------------------------- PNG

    /// <remarks>
    /// Ne reprend que les chunks IHDR, PLTE, tRNS, IDAT et IEND. Les chunks auxiliaires inconnus
    /// sont écartés. Sont refusés les chunks critiques inconnus, une palette en niveaux de gris, un
    /// tRNS placé après les IDAT, des IDAT non contigus, un IEND non vide et toute donnée après
    /// IEND.
    /// </remarks>
    private static (ImageInfo? Info, byte[]? Clean, string? Error) SanitizePng(ReadOnlySpan<byte> data)
    {
        // The output only copies chunks from the input, so it never outgrows data.Length.
        var clean = new MemoryStream(data.Length);
        clean.Write(PngSignature);
        var imageData = new MemoryStream();
        int width = 0, height = 0, depth = 0, colorType = 0, interlace = 0;
        bool haveHeader = false, havePalette = false, ended = false, idatRun = false, afterIdat = false;
        int pos = 8;
        while (pos < data.Length)
        {
            // Any byte after IEND, even a valid chunk, is refused.
            if (ended) return (null, null, "Image PNG suivie de données étrangères à l'image.");
            if (pos + 12 > data.Length) return (null, null, "Image PNG invalide ou incomplète.");
            uint length = BinaryPrimitives.ReadUInt32BigEndian(data[pos..]);
            // Adding an int to a uint is done in long arithmetic, so a length near 0x7FFFFFFF
            // cannot wrap the bounds check. The 0x7FFFFFFF cap also keeps the (int) casts below
            // valid.
            if (length > 0x7FFFFFFF || pos + 12 + length > data.Length) return (null, null, "Image PNG invalide ou incomplète.");
            var type = data.Slice(pos + 4, 4);
            foreach (byte b in type)
            {
                // Only ASCII letters are accepted, so the ASCII name decoded below matches the
                // type bytes exactly.
                if (!(b is >= (byte)'a' and <= (byte)'z' || b is >= (byte)'A' and <= (byte)'Z'))
                    return (null, null, "Image PNG invalide ou incomplète.");
            }
            var body = data.Slice(pos + 8, (int)length);
            // The CRC covers the type and the body but not the length field.
            uint crc = BinaryPrimitives.ReadUInt32BigEndian(data[(pos + 8 + (int)length)..]);
            if (Crc32(type, body) != crc) return (null, null, "Image PNG endommagée (somme de contrôle incorrecte).");
            var chunk = data.Slice(pos, 12 + (int)length);
            pos += 12 + (int)length;
            string name = Encoding.ASCII.GetString(type);
            if (!haveHeader && name != "IHDR") return (null, null, "Image PNG invalide ou incomplète.");
            // Any chunk other than IDAT after an IDAT run sets afterIdat, so a later IDAT is
            // refused. This keeps IDAT chunks contiguous.
            if (idatRun && name != "IDAT") afterIdat = true;
            idatRun = false;
            switch (name)
            {
                case "IHDR":
                    if (haveHeader || length != 13) return (null, null, "Image PNG invalide ou incomplète.");
                    haveHeader = true;
                    uint w = BinaryPrimitives.ReadUInt32BigEndian(body);
                    uint h = BinaryPrimitives.ReadUInt32BigEndian(body[4..]);
                    // Zero and oversized sides are refused before the pixel rows are sized. The
                    // minimum side is checked later in Sanitize.
                    if (w is > (uint)MaxSide or 0 || h is > (uint)MaxSide or 0)
                        return (null, null, $"Dimensions refusées ({MinSide} à {MaxSide} px de côté).");
                    (width, height) = ((int)w, (int)h);
                    (depth, colorType, interlace) = (body[8], body[9], body[12]);
                    bool depthOk = colorType switch
                    {
                        0 => depth is 1 or 2 or 4 or 8 or 16,
                        3 => depth is 1 or 2 or 4 or 8,
                        2 or 4 or 6 => depth is 8 or 16,
                        _ => false,
                    };
                    // Compression and filter methods must be 0, and interlace must be 0 (none) or
                    // 1 (adam7).
                    if (!depthOk || body[10] != 0 || body[11] != 0 || interlace > 1)
                        return (null, null, "Image PNG invalide ou incomplète.");
                    clean.Write(chunk);
                    break;
                case "PLTE":
                    // The palette must come before any image data and is refused for grey types 0
                    // and 4. 768 bytes is 256 entries of 3.
                    if (!haveHeader || havePalette || imageData.Length > 0 || length == 0 || length % 3 != 0 || length > 768 ||
                        colorType is 0 or 4)
                        return (null, null, "Image PNG invalide ou incomplète.");
                    havePalette = true;
                    clean.Write(chunk);
                    break;
                case "tRNS":
                    if (imageData.Length > 0) return (null, null, "Image PNG invalide ou incomplète.");
                    clean.Write(chunk);
                    break;
                case "IDAT":
                    if (afterIdat) return (null, null, "Image PNG invalide ou incomplète.");
                    idatRun = true;
                    imageData.Write(body);
                    clean.Write(chunk);
                    break;
                case "IEND":
                    // IEND must be empty and must follow at least some image data.
                    if (length != 0 || imageData.Length == 0) return (null, null, "Image PNG invalide ou incomplète.");
                    ended = true;
                    clean.Write(chunk);
                    break;
                default: // chunk inconnu : écarté s'il est auxiliaire, refusé s'il est critique
                    // An upper-case first letter marks a critical chunk, which cannot be dropped
                    // without changing the image.
                    if (char.IsUpper(name[0])) return (null, null, "Image PNG non standard.");
                    break;
            }
        }
        if (!ended) return (null, null, "Image PNG incomplète.");
        // A palette image (type 3) with no PLTE cannot be displayed.
        if (colorType == 3 && !havePalette) return (null, null, "Image PNG invalide ou incomplète.");

        // Bits per pixel are channels times depth. Example: RGBA at 8 bits gives 32, so a 100 px
        // row takes 1 + 400 = 401 bytes. A 4-bit palette image 5 px wide takes 1 + (20 + 7) / 8 =
        // 4 bytes.
        int bitsPerPixel = (colorType switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, _ => 4 }) * depth;
        if (!CheckPixels(imageData.ToArray(), width, height, bitsPerPixel, interlace == 1))
            return (null, null, "Image PNG endommagée (données de l'image incorrectes).");

        return (new ImageInfo(Png, width, height), clean.ToArray(), null);
    }

    private static readonly uint[] CrcTable = BuildCrcTable();

    private static uint[] BuildCrcTable()
    {
        var table = new uint[256];
        for (uint n = 0; n < 256; n++)
        {
            uint c = n;
            // This is the standard reflected CRC-32 table used by PNG and zlib.
            for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
            table[n] = c;
        }
        return table;
    }

    private static uint Crc32(ReadOnlySpan<byte> type, ReadOnlySpan<byte> body)
    {
        uint crc = 0xFFFFFFFF;
        foreach (byte b in type) crc = CrcTable[(byte)(crc ^ b)] ^ (crc >> 8);
        foreach (byte b in body) crc = CrcTable[(byte)(crc ^ b)] ^ (crc >> 8);
        return crc ^ 0xFFFFFFFF;
    }

    /// <summary>
    /// Décompresse les fragments d'image (adam7 pour un PNG entrelacé), chaque ligne comptée
    /// <c>1 + (largeur × bits par pixel + 7) / 8</c> octets, et contrôle l'absence de données en
    /// trop à la fin du flux. Un octet de filtre supérieur à 4 (type inconnu) est refusé.
    /// </summary>
    private static bool CheckPixels(byte[] compressed, int width, int height, int bitsPerPixel, bool interlaced)
    {
        var rows = new List<long>();
        if (!interlaced) AddRows(rows, width, height, bitsPerPixel);
        else
        {
            int[] offX = [0, 4, 0, 2, 0, 1, 0], offY = [0, 0, 4, 0, 2, 0, 1];
            int[] stepX = [8, 8, 4, 4, 2, 2, 1], stepY = [8, 8, 8, 4, 4, 2, 2];
            for (int p = 0; p < 7; p++)
            {
                // Pass size is the number of columns from the offset stepping by stepX. Example:
                // width 10 gives 2 columns in pass 0 and (10 - 4 + 7) / 8 = 1 in pass 1. Empty
                // passes add no rows at all, not even a filter byte.
                int pw = width > offX[p] ? (width - offX[p] + stepX[p] - 1) / stepX[p] : 0;
                int ph = height > offY[p] ? (height - offY[p] + stepY[p] - 1) / stepY[p] : 0;
                if (pw > 0 && ph > 0) AddRows(rows, pw, ph, bitsPerPixel);
            }
        }
        try
        {
            using var raw = new ZLibStream(new MemoryStream(compressed, writable: false), CompressionMode.Decompress);
            var buffer = new byte[64 * 1024];
            int ri = 0;
            long left = rows.Count > 0 ? rows[0] : 0;
            int read;
            while ((read = raw.Read(buffer, 0, buffer.Length)) > 0)
            {
                int off = 0;
                while (off < read)
                {
                    if (ri >= rows.Count) return false; // données décompressées en trop
                    // A row starts only when left still equals the full row size, so only the
                    // filter byte is tested, even when a row spans two 64 KiB reads.
                    if (left == rows[ri] && buffer[off] > 4) return false; // octet de filtre inconnu
                    int take = (int)Math.Min(left, read - off);
                    off += take;
                    left -= take;
                    if (left == 0 && ++ri < rows.Count) left = rows[ri];
                }
            }
            // A stream that ends before the last row is filled also fails, just like surplus data
            // caught above.
            return ri == rows.Count;
        }
        catch (InvalidDataException)
        {
            return false;
        }
    }

    private static void AddRows(List<long> rows, int width, int height, int bitsPerPixel)
    {
        long rowBytes = 1 + ((long)width * bitsPerPixel + 7) / 8;
        for (int y = 0; y < height; y++) rows.Add(rowBytes);
    }

    // -------------------------------------------------------------- JPEG

    /// <remarks>
    /// Ne reprend que le début et la fin d'image, les segments APP0 et APP14, l'en-tête de trame
    /// (SOF0 à SOF2), les tables (DQT, DHT, DRI), les en-têtes de balayage (SOS) et les données
    /// compressées. Les autres segments d'application et les commentaires sont écartés. Les autres
    /// types de trame sont refusés, de même que les marqueurs hors image et les données après EOI.
    /// </remarks>
    private static (ImageInfo? Info, byte[]? Clean, string? Error) SanitizeJpeg(ReadOnlySpan<byte> data)
    {
        var clean = new MemoryStream(data.Length);
        // The SOI marker was already checked by the caller.
        clean.Write(data[..2]);
        int width = 0, height = 0, scans = 0;
        bool haveFrame = false, haveTables = false, ended = false;
        int pos = 2;
        while (pos < data.Length)
        {
            if (ended) return (null, null, "Image JPEG suivie de données étrangères à l'image.");
            if (pos + 2 > data.Length || data[pos] != 0xFF) return (null, null, "Image JPEG invalide ou incomplète.");
            byte marker = data[pos + 1];
            // Extra FF bytes before a marker are fill. Advancing one byte lets the next pass read
            // the marker again.
            if (marker == 0xFF) { pos++; continue; } // remplissage avant un marqueur (JPEG_B.1.1.2)
            if (marker == 0xD9) // EOI
            {
                if (!haveFrame || scans == 0) return (null, null, "Image JPEG invalide ou incomplète.");
                clean.Write(data.Slice(pos, 2));
                pos += 2;
                ended = true;
                continue;
            }
            // Restart markers are only valid inside scan data. A second SOI and TEM are refused as
            // well.
            if (marker is >= 0xD0 and <= 0xD7 or 0xD8 or 0x01)
                return (null, null, "Image JPEG invalide ou incomplète.");
            if (pos + 4 > data.Length) return (null, null, "Image JPEG invalide ou incomplète.");
            ushort segLength = BinaryPrimitives.ReadUInt16BigEndian(data[(pos + 2)..]);
            // The segment length counts its own two bytes but not the marker, so the full segment
            // is 2 + segLength bytes.
            if (segLength < 2 || pos + 2 + segLength > data.Length) return (null, null, "Image JPEG invalide ou incomplète.");
            var segment = data.Slice(pos, 2 + segLength);
            var payload = data.Slice(pos + 4, segLength - 2);
            pos += 2 + segLength;
            switch (marker)
            {
                case 0xE0 or 0xEE: // APP0 et APP14 : conservés
                    clean.Write(segment);
                    break;
                case 0xE1 or 0xE2 or 0xE3 or 0xE4 or 0xE5 or 0xE6 or 0xE7 or 0xE8 or 0xE9 or 0xEA or 0xEB
                    or 0xEC or 0xED or 0xEF or 0xFE: // autres APPn et commentaires : écartés
                    continue;
                case 0xC0 or 0xC1 or 0xC2: // images de base, séquentielles et progressives
                    if (haveFrame || payload.Length < 6) return (null, null, "Image JPEG invalide ou incomplète.");
                    haveFrame = true;
                    if (payload[0] != 8) return (null, null, "Image JPEG non prise en charge (précision).");
                    height = BinaryPrimitives.ReadUInt16BigEndian(payload[1..]);
                    width = BinaryPrimitives.ReadUInt16BigEndian(payload[3..]);
                    byte components = payload[5];
                    // A frame header holds 6 bytes plus 3 per component. Example: 3 components
                    // give a 15-byte payload and segLength 17.
                    if (width == 0 || height == 0 || components is not (1 or 3) || payload.Length != 6 + 3 * components)
                        return (null, null, "Image JPEG invalide ou incomplète.");
                    clean.Write(segment);
                    break;
                case 0xC4 or 0xDB or 0xDD: // DHT, DQT, DRI
                    // DRI alone does not satisfy the table requirement checked at SOS. Only DQT or
                    // DHT does.
                    if (marker != 0xDD) haveTables = true;
                    clean.Write(segment);
                    break;
                case 0xDA: // SOS : les données compressées suivent, jusqu'au prochain marqueur
                    if (!haveFrame || !haveTables || payload.Length < 6) return (null, null, "Image JPEG invalide ou incomplète.");
                    scans++;
                    clean.Write(segment);
                    int dataStart = pos;
                    // Inside scan data, FF 00 (stuffed byte), FF D0 to FF D7 (restart) and FF FF
                    // (fill) are kept. The first other FF xx is a real marker and ends the scan
                    // with pos left on it.
                    while (true) // JPEG_F.1.2.3 : un octet à bits à 1 doit être suivi d'un remplissage (00) ou d'un RSTm
                    {
                        // A marker needs two bytes, so reaching the last byte without one means
                        // the file is cut short.
                        if (pos + 1 >= data.Length) return (null, null, "Image JPEG incomplète.");
                        if (data[pos] == 0xFF && data[pos + 1] != 0x00 &&
                            data[pos + 1] is not (>= 0xD0 and <= 0xD7) and not 0xFF) break;
                        pos++;
                    }
                    // A scan with no compressed data is refused.
                    if (pos == dataStart) return (null, null, "Image JPEG invalide ou incomplète.");
                    clean.Write(data.Slice(dataStart, pos - dataStart));
                    break;
                default: // autres trames (hiérarchiques, arithmétiques), DNL et marqueurs inconnus
                    return (null, null, "Image JPEG non prise en charge.");
            }
        }
        if (!ended) return (null, null, "Image JPEG incomplète.");

        return (new ImageInfo(Jpeg, width, height), clean.ToArray(), null);
    }
}
