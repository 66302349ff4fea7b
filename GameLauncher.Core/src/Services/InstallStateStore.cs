using System.Text.Json;
using GameLauncher.Core.Models;
using GameLauncher.Core.Utils;

namespace GameLauncher.Core.Services;

/// <summary>
/// Lecture et écriture de l'état d'installation d'un jeu : <c>.launcher\install.json</c> dans le
/// dossier du jeu (le dossier <c>.launcher</c> n'est jamais extrait des archives).
/// </summary>
public static class InstallStateStore
{
    private const string MetaFolderName = ".launcher";
    private const string FileName = "install.json";

    /// <summary>Dossier des métadonnées du launcher dans le dossier du jeu.</summary>
    public static string GetMetaDirectory(string installDir) => Path.Combine(installDir, MetaFolderName);

    /// <summary>L'état enregistré ; <c>null</c> s'il est absent ou illisible.</summary>
    public static InstallState? Load(string installDir)
    {
        var path = Path.Combine(GetMetaDirectory(installDir), FileName);
        try
        {
            if (!File.Exists(path)) return null;
            var state = JsonSerializer.Deserialize<InstallState>(File.ReadAllText(path), JsonDefaults.Options);
            state?.NormalizeAfterLoad();
            return state;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            Log.Warn($"État d'installation illisible ({path}) : {ex.Message}");
            return null;
        }
    }

    /// <summary>Enregistre l'état (écriture atomique) ; les erreurs d'écriture remontent à l'appelant.</summary>
    public static void Save(string installDir, InstallState state)
    {
        var metaDir = GetMetaDirectory(installDir);
        Directory.CreateDirectory(metaDir);
        FileUtil.TryHide(metaDir);
        FileUtil.WriteAllTextAtomic(Path.Combine(metaDir, FileName), JsonSerializer.Serialize(state, JsonDefaults.Options));
    }
}
