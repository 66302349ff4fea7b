namespace GameLauncher.Core.Utils;

public static class FileInfoExtensions
{
    /// <summary>Date de dernière écriture (UTC) en ticks, telle que gardée dans install.json.</summary>
    public static long LastWriteUtcTicks(this FileInfo file) => file.LastWriteTimeUtc.Ticks;
}
