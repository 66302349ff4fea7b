using System.Collections.Generic;
using GameLauncher.Core.Utils;

namespace GameLauncher.Core.Models;

/// <summary>
/// État d'installation local d'un jeu (fichier install.json). Sert d'index pour ne pas
/// re-hasher les fichiers dont la taille et la date n'ont pas changé.
/// </summary>
public sealed class InstallState
{
    public string Version { get; set; } = "";
    public string Executable { get; set; } = "";
    /// <summary>
    /// Set at construction; deserialization overwrites both dates with stored values when present.
    /// </summary>
    public DateTimeOffset InstalledAt { get; set; } = DateTimeOffset.Now;
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.Now;

    /// <summary>Clé : chemin relatif POSIX (séparateur "/").</summary>
    public Dictionary<string, FileRecord> Files { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Unlike GameManifest.TotalSize this is not marked JsonIgnore.
    /// </summary>
    public long TotalSize => Files.Values.Sum(f => f.Size);

    /// <summary>
    /// Reconstruit l'index en casse insensible après chargement. Entre deux entrées qui ne diffèrent que
    /// par la casse, la plus récemment écrite est gardée.
    /// </summary>
    internal void NormalizeAfterLoad()
    {
        // The deserializer may build Files with the default ordinal comparer, so the index is
        // rebuilt to restore case-insensitive lookup.
        var normalized = new Dictionary<string, FileRecord>(StringComparer.OrdinalIgnoreCase);
        // A null Files from JSON yields an empty index instead of throwing.
        foreach (var (path, record) in Files ?? new())
            if (!normalized.TryGetValue(path, out var existing)
                || (record?.LastWriteUtcTicks ?? 0) > (existing?.LastWriteUtcTicks ?? 0))
                normalized[path] = record!;
        Files = normalized;
    }
}

public sealed class FileRecord
{
    public long Size { get; set; }
    public long LastWriteUtcTicks { get; set; }
    public string Sha256 { get; set; } = "";

    public FileRecord() { }

    public FileRecord(long size, long lastWriteUtcTicks, string sha256)
    {
        Size = size;
        LastWriteUtcTicks = lastWriteUtcTicks;
        Sha256 = sha256;
    }
}
