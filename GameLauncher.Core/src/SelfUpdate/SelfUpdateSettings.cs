using System.Text.Json;
using GameLauncher.Core.Utils;

namespace GameLauncher.Core.SelfUpdate;

/// <summary>
/// Préférences et mémoire de la vérification automatique du launcher.
/// </summary>
public sealed class SelfUpdateSettings
{
    /// <summary>
    /// Defaults apply both to a new install and to any file that fails to load.
    /// </summary>
    public bool AutoUpdate { get; set; } = true;

    /// <summary>Version dont la mise à niveau automatique a échoué ; null si aucun échec gardé en mémoire.</summary>
    public string? FailedVersion { get; set; }

    /// <summary>Dernier contrôle réussi, pour ne pas interroger le serveur à chaque démarrage.</summary>
    public DateTimeOffset? LastCheck { get; set; }

    public static string GetPath(string dataDirectory)
        => Path.Combine(dataDirectory, "self-update.json");

    /// <summary>Un fichier illisible ou absent redonne les valeurs par défaut : les préférences ne valent pas qu'on bloque le lancement.</summary>
    public static SelfUpdateSettings Load(string path)
    {
        try
        {
            // A JSON literal null deserializes to null, which falls back to defaults like a
            // missing file.
            if (File.Exists(path))
                return JsonSerializer.Deserialize<SelfUpdateSettings>(File.ReadAllText(path), JsonDefaults.Options)
                       ?? new SelfUpdateSettings();
        }
        catch (Exception e)
        {
            // Any exception, including I/O and access errors, is swallowed so a bad settings file
            // never blocks startup.
            Log.Warn($"Préférences de mise à jour du launcher illisibles ({e.Message}) : valeurs par défaut.");
        }
        return new SelfUpdateSettings();
    }

    public void Save(string path)
    {
        try
        {
            // The data directory may not exist yet on first run; creation is a no-op when it does.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Atomic write keeps the previous file intact if the process stops mid-write, so Load
            // never sees half a file.
            FileUtil.WriteAllTextAtomic(path, JsonSerializer.Serialize(this, JsonDefaults.Options));
        }
        catch (Exception e)
        {
            Log.Warn($"Enregistrement de {path} impossible : {e.Message}");
        }
    }
}
