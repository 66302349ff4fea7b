using System.Text.Json;
using GameLauncher.Core.Utils;

namespace GameLauncher.Core.Models;

/// <summary>
/// Préférences du launcher lui-même, communes à tous les jeux (<c>launcher-settings.json</c> à la
/// racine des données). Indépendantes de la session : elles s'appliquent à chaque lancement.
/// </summary>
public sealed class LauncherPreferences
{
    /// <summary>Réduire la fenêtre juste après l'ouverture du jeu. <b>Par défaut.</b></summary>
    public bool MinimizeOnLaunch { get; set; } = true;

    /// <summary>Fermer complètement le launcher en lançant le jeu (prime sur la réduction).</summary>
    public bool CloseOnLaunch { get; set; }

    /// <summary>Réduire le launcher dans la barre d'état système au lieu de le fermer.</summary>
    public bool MinimizeToTray { get; set; }

    /// <summary>
    /// Bouton de fermeture : réduire dans la barre d'état système au lieu de fermer le launcher
    /// quand l'icône est disponible. Les téléchargements continuent alors hors écran.
    /// </summary>
    public bool CloseToTray { get; set; }

    public static string GetPath(string dataDirectory) =>
        Path.Combine(dataDirectory, "launcher-settings.json");

    /// <summary>
    /// Reads the shared preferences, or on first use builds them from the old per-game launch
    /// choices in migrateFrom and saves them at once, so the carry-over happens only while the file
    /// is absent. Any failure yields defaults without throwing.
    /// </summary>
    public static LauncherPreferences Load(string path, LauncherSettings? migrateFrom = null)
    {
        bool hasContent;
        try
        {
            if (File.Exists(path))
            {
                var loaded = JsonSerializer.Deserialize<LauncherPreferences>(
                    File.ReadAllText(path), JsonDefaults.Options);
                if (loaded is not null)
                {
                    // Normalized makes CloseOnLaunch win over MinimizeOnLaunch, so a hand-edited
                    // file with both set still loads consistently.
                    return loaded.Normalized();
                }

                // A file holding the JSON literal null deserializes to null; defaults are returned
                // without rewriting the file.
                return new LauncherPreferences();
            }

            // Première utilisation : reprend l'ancienne valeur stockée avec les paramètres du jeu,
            // sinon démarre avec les valeurs par défaut (minimiser).
            hasContent = migrateFrom?.MinimizeOnLaunch is not null || migrateFrom?.CloseOnLaunch is not null;
            // With no old values, MinimizeOnLaunch defaults to true and CloseOnLaunch to false,
            // which matches a fresh instance.
            var migrated = new LauncherPreferences
            {
                MinimizeOnLaunch = migrateFrom?.MinimizeOnLaunch ?? true,
                CloseOnLaunch = migrateFrom?.CloseOnLaunch == true,
            }.Normalized();
            // Saving even when nothing was carried over creates the file, so the migration branch
            // is not taken again on later loads.
            migrated.Save(path);
            // Logs only when an old value really existed, not for a plain first start.
            if (hasContent)
            {
                Log.Info("Préférences de lancement reprises des paramètres du jeu (désormais communes à tous les jeux).");
            }

            return migrated;
        }
        catch (Exception exception)
        {
            Log.Warn($"Préférences du launcher illisibles ({exception.Message}) : valeurs par défaut.");
            return new LauncherPreferences();
        }
    }

    public void Save(string path)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Save swallows and logs its own errors, so Load's migration path does not fall into
            // the catch when the write fails.
            FileUtil.WriteAllTextAtomic(path, JsonSerializer.Serialize(this, JsonDefaults.Options));
        }
        catch (Exception exception)
        {
            Log.Warn($"Enregistrement de {path} impossible : {exception.Message}");
        }
    }

    /// <summary>
    /// Mutates this instance and returns it, so it can be chained after construction or
    /// deserialization.
    /// </summary>
    private LauncherPreferences Normalized()
    {
        if (CloseOnLaunch)
        {
            MinimizeOnLaunch = false;
        }

        return this;
    }
}
