using System.IO;
using System.Text.Json;
using GameLauncher.Core.Utils;

namespace GameLauncher.Modules.Admin.Services;

/// <summary>
/// Préférences d'ADMINISTRATION, stockées à part de la configuration du launcher.
///
/// <para>Elles ne contiennent ni mot de passe ni jeton — seulement les CHEMINS des clés
/// utilisées récemment.</para>
/// </summary>
public sealed class AdminSettings
{
    public const string FileName = "admin.json";
    private const int MaxRememberedKeys = 10;

    /// <summary>Clés privées vues récemment, de la plus récente à la plus ancienne.</summary>
    public List<string> KeyPaths { get; set; } = new();

    /// <summary>La dernière clé utilisée.</summary>
    public string? LastKeyPath { get; set; }

    public static AdminSettings Load(string path)
    {
        try
        {
            // A missing file or one larger than 64 KB yields empty settings rather than an error.
            if (!File.Exists(path) || new FileInfo(path).Length > 64 * 1024) return new();
            var settings = JsonSerializer.Deserialize<AdminSettings>(File.ReadAllText(path),
                               JsonDefaults.Options) ?? new AdminSettings();
            // Tolérant comme le reste des préférences : une entrée absurde (vide) est écartée
            // au lieu de faire échouer le chargement.
            settings.KeyPaths = (settings.KeyPaths ?? [])
                .Where(p => !string.IsNullOrWhiteSpace(p)).Take(MaxRememberedKeys).ToList();
            return settings;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            Log.Warn($"Préférences d'administration illisibles ({path}) : {ex.Message}");
            return new();
        }
    }

    public void Forget(string keyPath)
    {
        // Comparison ignores case, so paths differing only by letter case count as the same key.
        KeyPaths.RemoveAll(p => string.Equals(p, keyPath, StringComparison.OrdinalIgnoreCase));
        if (string.Equals(LastKeyPath, keyPath, StringComparison.OrdinalIgnoreCase)) LastKeyPath = null;
    }

    public void Remember(string keyPath)
    {
        // The full path is stored so relative and absolute spellings of one file are not
        // remembered twice.
        var full = Path.GetFullPath(keyPath);
        LastKeyPath = full;
        KeyPaths.RemoveAll(p => string.Equals(p, full, StringComparison.OrdinalIgnoreCase));
        KeyPaths.Insert(0, full);
        // The list is most-recent-first; a remembered path is moved to the front and anything past
        // 10 entries is dropped.
        if (KeyPaths.Count > MaxRememberedKeys) KeyPaths.RemoveRange(MaxRememberedKeys, KeyPaths.Count - MaxRememberedKeys);
    }

    public void Save(string path)
    {
        try
        {
            // The full path is resolved first so a bare file name still has a directory to create.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            FileUtil.WriteAllTextAtomic(path, JsonSerializer.Serialize(this, JsonDefaults.Options));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warn($"Préférences d'administration non enregistrées ({path}) : {ex.Message}");
        }
    }
}
