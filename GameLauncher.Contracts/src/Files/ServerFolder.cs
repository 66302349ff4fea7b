/*
 * Immutable records for listing a server folder's entries, deleting single files, and previewing
 * or running a prune of stored objects for one game. String properties default to empty strings
 * and lists to new empty lists, so an instance built without them never holds null there unless
 * null is assigned explicitly.
 */
using System.Collections.Generic;

namespace GameLauncher.Contracts.Files;

public sealed record ServerFolder
{
    public string Path { get; init; } = "";
    public string RootName { get; init; } = "";
    public List<ServerFileEntry> Entries { get; init; } = new();
    public bool Truncated { get; init; }
    /// <summary>
    /// Both byte counts default to -1 rather than 0 when left unset, which keeps a real zero
    /// distinguishable from a value that was never filled in.
    /// </summary>
    public long FreeBytes { get; init; } = -1;
    public long TotalBytes { get; init; } = -1;
    public List<string> PrunableGames { get; init; } = new();
}

public sealed record ServerFileDeleteRequest
{
    public string Path { get; init; } = "";
    public long Size { get; init; }
}

public sealed record ServerFileDeleteResult
{
    public string Path { get; init; } = "";
    public long FreedBytes { get; init; }
}

public sealed record ObjectsPrunePreview
{
    public string GameId { get; init; } = "";
    public string Version { get; init; } = "";
    public string ManifestSha256 { get; init; } = "";
    public int ReferencedCount { get; init; }
    public int MissingCount { get; init; }
    public int OrphanCount { get; init; }
    public long OrphanBytes { get; init; }
    public List<string> Examples { get; init; } = new();
    public bool PublicationInProgress { get; init; }
}

public sealed record ObjectsPruneRequest
{
    public string ManifestSha256 { get; init; } = "";
}

public sealed record ObjectsPruneResult
{
    public string GameId { get; init; } = "";
    public int Deleted { get; init; }
    public long FreedBytes { get; init; }
    public int Failed { get; init; }
}
