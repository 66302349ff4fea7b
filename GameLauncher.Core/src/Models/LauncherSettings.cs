/*
 * Game settings persisted as JSON: Load returns defaults when the file is missing, unreadable or
 * deserializes to null, and clamps the download count; the nullable launch flags remain only so
 * LauncherPreferences.Load can migrate them.
 */
using System.Text.Json;
using GameLauncher.Core.Utils;

namespace GameLauncher.Core.Models;

public sealed class LauncherSettings
{
    public bool AutoUpdate { get; set; } = true;
    public bool VerifyAfterInstall { get; set; } = true;
    public int MaxParallelDownloads { get; set; } = 4;

    /// <summary>
    /// Anciennes préférences de lancement (avant les préférences communes à tous les jeux), lues
    /// une seule fois pour les reprendre. Voir <see cref="LauncherPreferences"/>.
    /// </summary>
    public bool? MinimizeOnLaunch { get; set; }
    public bool? CloseOnLaunch { get; set; }

    /// <summary>
    /// All properties are value types, so the memberwise copy shares nothing with the original.
    /// </summary>
    public LauncherSettings Clone() => (LauncherSettings)MemberwiseClone();

    public static LauncherSettings Load(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                var loaded = JsonSerializer.Deserialize<LauncherSettings>(
                    File.ReadAllText(path), JsonDefaults.Options);
                if (loaded is not null)
                {
                    // Out-of-range values are pulled into 1..16, e.g. 0 becomes 1 and 32 becomes
                    // 16.
                    loaded.MaxParallelDownloads = Math.Clamp(loaded.MaxParallelDownloads, 1, 16);
                    return loaded;
                }
            }
        }
        catch (Exception exception)
        {
            Log.Warn($"Paramètres illisibles, valeurs par défaut utilisées : {exception.Message}");
        }

        return new LauncherSettings();
    }

    /// <summary>
    /// Unlike Load, failures here are not caught and reach the caller.
    /// </summary>
    public void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        FileUtil.WriteAllTextAtomic(path, JsonSerializer.Serialize(this, JsonDefaults.Options));
    }
}
