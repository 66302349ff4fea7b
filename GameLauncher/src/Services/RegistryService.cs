/*
 * Records one game's installation for the current user in the registry, reads it back, moves an
 * older key layout to the current one, and removes it all again on uninstall. Each key path is
 * built from the publisher, the launcher's data folder name and the game id held in the config.
 * Write fills the game key, the launcher key and the Windows uninstall entry, and Read prefers the
 * current game key over the older one. Only an instance built with ownsLauncherInstance set
 * records the launcher's location. Delete clears the keys from deepest to shallowest so that empty
 * parent keys can go as well.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using GameLauncher.Core.Models;
using GameLauncher.Core.Utils;
using Microsoft.Win32;

namespace GameLauncher.Services;

/// <summary>
/// Inscription du jeu dans le registre utilisateur (HKCU). La sous-clé du jeu se trouve sous celle
/// du launcher et contient le chemin, la version et l'exécutable. La clé du launcher contient son
/// emplacement. L'entrée de la liste « Applications et fonctionnalités » de Windows se trouve sous
/// <c>Software\Microsoft\Windows\CurrentVersion\Uninstall</c>. L'ancienne clé
/// <c>HKCU\Software\&lt;Publisher&gt;\&lt;GameId&gt;</c> est déplacée vers la nouvelle.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class RegistryService : IRegistryService
{
    /// <summary>
    /// Keys under this root, inside HKCU, make up the per-user list of installed programs that
    /// Windows shows.
    /// </summary>
    private const string UninstallRoot = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";

    private const string LauncherPathValue = "LauncherPath";

    private readonly LauncherConfig _config;
    private readonly string _launcherPath;
    private readonly string _dataFolderName;
    /// <summary>
    /// When false, WriteLauncherPath only logs a warning and RefreshLauncherPath does nothing, so
    /// only one launcher instance writes the LauncherPath value.
    /// </summary>
    private readonly bool _ownsLauncherInstance;

    /// <param name="ownsLauncherInstance">Ce launcher est le launcher ouvert : lui seul écrit son
    /// emplacement dans le registre.</param>
    public RegistryService(LauncherConfig config, string launcherPath, string dataFolderName, bool ownsLauncherInstance)
    {
        _config = config;
        _launcherPath = launcherPath;
        _dataFolderName = dataFolderName;
        _ownsLauncherInstance = ownsLauncherInstance;
    }

    private string PublisherKeyPath => @"Software\" + _config.Publisher;

    private string LauncherKeyPath => $@"{PublisherKeyPath}\{_dataFolderName}";

    private string GamesKeyPath => $@"{LauncherKeyPath}\Games";

    /// <summary>
    /// For publisher P, data folder D and game G this is Software\P\D\Games\G. The older layout
    /// below is Software\P\G, and the uninstall entry ends in P.G.
    /// </summary>
    private string GameKeyPath => $@"{GamesKeyPath}\{_config.GameId}";

    private string LegacyGameKeyPath => $@"{PublisherKeyPath}\{_config.GameId}";

    private string UninstallKeyPath => $@"{UninstallRoot}\{_config.Publisher}.{_config.GameId}";

    /// <summary>
    /// Déplace une ancienne inscription <c>HKCU\Software\&lt;Publisher&gt;\&lt;GameId&gt;</c>
    /// vers la clé actuelle, puis retire l'ancienne. L'ancienne valeur LauncherPath n'est pas reprise.
    /// </summary>
    public void MigrateLegacyKey()
    {
        try
        {
            // With no older key there is nothing to move, and this is the usual case once the move
            // has been done.
            using var legacy = Registry.CurrentUser.OpenSubKey(LegacyGameKeyPath);
            if (legacy is null)
            {
                return;
            }

            using var existing = Registry.CurrentUser.OpenSubKey(GameKeyPath);
            // A current key that exists but has no values does not count, so the older values are
            // still copied into it.
            if (existing is not null && existing.ValueCount > 0)
            {
                // Une nouvelle clé existe déjà : l'ancienne ne compte plus pour l'emplacement du jeu.
                legacy.Close();
                Registry.CurrentUser.DeleteSubKeyTree(LegacyGameKeyPath, throwOnMissingSubKey: false);
                Log.Info($@"Ancienne clé de registre retirée (HKCU\{LegacyGameKeyPath}) : HKCU\{GameKeyPath} est utilisée.");
                return;
            }

            // LauncherPath is left out because the launcher's location now lives only under the
            // launcher key.
            var valueNames = legacy.GetValueNames()
                .Where(n => !string.Equals(n, LauncherPathValue, StringComparison.OrdinalIgnoreCase))
                .ToArray();
            using (var target = Registry.CurrentUser.CreateSubKey(GameKeyPath, writable: true))
            {
                foreach (var name in valueNames)
                {
                    // DoNotExpandEnvironmentNames keeps an expandable string as it is stored, with
                    // its %VAR% parts intact, and passing GetValueKind keeps its type when it is
                    // written again.
                    var value = legacy.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                    if (value is not null)
                    {
                        target.SetValue(name, value, legacy.GetValueKind(name));
                    }
                }
                // Each copied name is read back from the target. If any is missing, the exception
                // jumps to the catch, the older key is kept, and a later call can try again.
                if (valueNames.Any(name => target.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames) is null))
                {
                    throw new InvalidOperationException("copie incomplète");
                }
            }

            // The older key's handle is closed before its tree is deleted.
            legacy.Close();
            Registry.CurrentUser.DeleteSubKeyTree(LegacyGameKeyPath, throwOnMissingSubKey: false);
            Log.Info($@"Registre : HKCU\{LegacyGameKeyPath} déplacée vers HKCU\{GameKeyPath}");
        }
        catch (Exception ex)
        {
            Log.Warn($@"Déplacement de la clé de registre HKCU\{LegacyGameKeyPath} impossible : {ex.Message}");
        }
    }

    /// <summary>La clé à lire : la nouvelle, ou l'ancienne tant qu'elle n'est pas déplacée.</summary>
    private string ExistingGameKeyPath()
    {
        using var key = Registry.CurrentUser.OpenSubKey(GameKeyPath);
        if (key is not null)
        {
            return GameKeyPath;
        }

        using var legacy = Registry.CurrentUser.OpenSubKey(LegacyGameKeyPath);
        // When neither key exists the current path is returned, and opening it then gives null.
        return legacy is not null ? LegacyGameKeyPath : GameKeyPath;
    }

    public GameRegistration? Read()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(ExistingGameKeyPath());
            var installPath = key?.GetValue("InstallPath") as string;
            if (installPath is null || string.IsNullOrWhiteSpace(installPath))
            {
                return null;
            }

            // A missing Version becomes an empty string, and a missing Executable falls back to
            // the configured executable name.
            var version = key!.GetValue("Version") as string ?? "";
            var executable = key.GetValue("Executable") as string ?? _config.GameExecutable;
            // The date is stored in round-trip "o" format by Write and is parsed with the same
            // invariant culture. A missing or unparsable value gives null instead of a failure.
            DateTimeOffset? installedAt = DateTimeOffset.TryParse(
                key.GetValue("InstallDate") as string,
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var date)
                ? date
                : null;
            return new GameRegistration(installPath, version, executable, installedAt);
        }
        catch (Exception ex)
        {
            Log.Error("Lecture du registre impossible", ex);
            return null;
        }
    }

    public void Write(GameRegistration registration, long estimatedSizeBytes)
    {
        // This block is outside any try, so a failure while writing the game key reaches the
        // caller. The cleanup steps and the uninstall entry that follow are each wrapped and only
        // log their errors.
        using (var key = Registry.CurrentUser.CreateSubKey(GameKeyPath, writable: true))
        {
            key.SetValue("InstallPath", registration.InstallPath, RegistryValueKind.String);
            key.SetValue("Version", registration.Version ?? "", RegistryValueKind.String);
            key.SetValue("Executable", registration.Executable, RegistryValueKind.String);
            key.SetValue("InstallDate", (registration.InstalledAt ?? DateTimeOffset.Now).ToString("o", CultureInfo.InvariantCulture),
                RegistryValueKind.String);
            // L'emplacement du launcher n'est plus écrit dans la clé du jeu.
            key.DeleteValue(LauncherPathValue, throwOnMissingValue: false);
        }

        WriteLauncherPath();

        // La nouvelle clé est écrite : l'ancienne n'a plus lieu d'être.
        try
        {
            Registry.CurrentUser.DeleteSubKeyTree(LegacyGameKeyPath, throwOnMissingSubKey: false);
        }
        catch (Exception ex)
        {
            Log.Warn($@"Suppression de l'ancienne clé HKCU\{LegacyGameKeyPath} impossible : {ex.Message}");
        }

        // Entrée « Applications et fonctionnalités » (Paramètres > Applications > fonctionnalités).
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(UninstallKeyPath, writable: true);
            // Forward slashes in the stored executable are turned into backslashes, so
            // "Bin/Game.exe" becomes "Bin\Game.exe" under the install folder. The icon falls back
            // to the launcher itself when that file does not exist.
            var exePath = Path.Combine(registration.InstallPath, registration.Executable.Replace('/', '\\'));
            key.SetValue("DisplayName", _config.GameName);
            key.SetValue("DisplayVersion", registration.Version ?? "");
            key.SetValue("Publisher", _config.Publisher);
            key.SetValue("InstallLocation", registration.InstallPath);
            key.SetValue("DisplayIcon", File.Exists(exePath) ? exePath : _launcherPath);
            key.SetValue("UninstallString", $"\"{_launcherPath}\" --uninstall {_config.GameId}");
            // This date is the day the entry is written, not registration.InstalledAt.
            key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
            // The size is given in kilobytes and clamped to a DWORD's signed range. For example,
            // 5,368,709,120 bytes gives 5,242,880, and a negative estimate gives 0.
            key.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue, Math.Max(0, estimatedSizeBytes / 1024)),
                RegistryValueKind.DWord);
            key.SetValue("NoModify", 1, RegistryValueKind.DWord);
            key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            if (!string.IsNullOrWhiteSpace(_config.WebsiteUrl))
            {
                key.SetValue("URLInfoAbout", _config.WebsiteUrl);
            }
        }
        catch (Exception ex)
        {
            Log.Error("Création de l'entrée de désinstallation impossible", ex);
        }

        Log.Info($"Registre mis à jour : {registration.InstallPath} (version {registration.Version})");
    }

    /// <summary>
    /// Met à jour l'emplacement du launcher ouvert. L'ancienne valeur est retirée de la clé du jeu
    /// et l'emplacement est écrit sous la clé du launcher. La commande de désinstallation et l'icône
    /// de l'entrée « Applications et fonctionnalités » sont corrigées si besoin.
    /// </summary>
    public void RefreshLauncherPath()
    {
        if (!_ownsLauncherInstance)
        {
            return;
        }

        try
        {
            // The LauncherPath value is removed from whichever game key Read would use, the
            // current one or the older one.
            string? path = ExistingGameKeyPath();
            using (var legacy = Registry.CurrentUser.OpenSubKey(path, writable: true))
            {
                if (legacy is null)
                {
                    // When no game key exists the game is not installed, so neither the launcher
                    // key nor the uninstall entry is touched.
                    return;
                }
                legacy.DeleteValue(LauncherPathValue, throwOnMissingValue: false);
            }

            WriteLauncherPath();

            using var uninstall = Registry.CurrentUser.OpenSubKey(UninstallKeyPath, writable: true);
            if (uninstall is null)
            {
                return;
            }
            var command = $"\"{_launcherPath}\" --uninstall {_config.GameId}";
            // The comparison ignores case, so a path that differs only in letter case is not
            // rewritten.
            if (!string.Equals(uninstall.GetValue("UninstallString") as string, command, StringComparison.OrdinalIgnoreCase))
            {
                uninstall.SetValue("UninstallString", command);
            }
            // The icon is replaced only when it names a file that no longer exists, so a working
            // game executable icon is kept.
            if (uninstall.GetValue("DisplayIcon") is string icon && !File.Exists(icon))
            {
                uninstall.SetValue("DisplayIcon", _launcherPath);
            }
        }
        catch (Exception ex)
        {
            Log.Error("Mise à jour du chemin du launcher dans le registre impossible", ex);
        }
    }

    private void WriteLauncherPath()
    {
        if (!_ownsLauncherInstance)
        {
            Log.Warn("LauncherPath non écrit : ce launcher n'est pas le launcher ouvert.");
            return;
        }

        try
        {
            using var launcherKey = Registry.CurrentUser.CreateSubKey(LauncherKeyPath, writable: true);
            // An unchanged location, compared without regard to case, is neither written again nor
            // logged.
            if (string.Equals(launcherKey.GetValue(LauncherPathValue) as string, _launcherPath, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            launcherKey.SetValue(LauncherPathValue, _launcherPath, RegistryValueKind.String);
            Log.Info($@"Emplacement du launcher enregistré (HKCU\{LauncherKeyPath}\{LauncherPathValue}) : {_launcherPath}");
        }
        catch (Exception ex)
        {
            Log.Warn("Enregistrement de l'emplacement du launcher impossible : " + ex.Message);
        }
    }

    public void Delete()
    {
        try
        {
            // The game keys are deleted first, so SubKeyCount below counts only the games that are
            // still registered under this launcher.
            Registry.CurrentUser.DeleteSubKeyTree(GameKeyPath, throwOnMissingSubKey: false);
            Registry.CurrentUser.DeleteSubKeyTree(LegacyGameKeyPath, throwOnMissingSubKey: false);
            Registry.CurrentUser.DeleteSubKeyTree(UninstallKeyPath, throwOnMissingSubKey: false);
            using (var games = Registry.CurrentUser.OpenSubKey(GamesKeyPath))
            {
                // L'emplacement du launcher n'est retiré qu'avec son dernier jeu.
                if (games is null || games.SubKeyCount == 0)
                {
                    using var launcherKey = Registry.CurrentUser.OpenSubKey(LauncherKeyPath, writable: true);
                    launcherKey?.DeleteValue(LauncherPathValue, throwOnMissingValue: false);
                }
            }
            // The empty keys are pruned from child to parent. Each parent can only become empty
            // after its child has been removed, and any key that still holds values or subkeys is
            // kept.
            DeleteIfEmpty(GamesKeyPath);
            DeleteIfEmpty(LauncherKeyPath);
            DeleteIfEmpty(PublisherKeyPath);
            Log.Info("Entrées de registre supprimées.");
        }
        catch (Exception ex)
        {
            Log.Error("Suppression des entrées de registre impossible", ex);
        }
    }

    /// <summary>
    /// Supprime les réglages que le jeu écrit lui-même (Unity) sous
    /// <c>HKCU\Software\&lt;GameDataRelativePath&gt;</c>. Best-effort.
    /// </summary>
    public void DeleteGameUserSettings()
    {
        try
        {
            // Empty segments are dropped, so "\Studio\\Game\" gives Software\Studio\Game.
            var segments = _config.GameDataRelativePath.Split('\\', StringSplitOptions.RemoveEmptyEntries);
            var keyPath = @"Software\" + string.Join('\\', segments);
            // The key is refused when it has fewer than two segments (for example Software\Studio
            // alone), or when it equals the launcher key, contains it, or lies inside it. The
            // check adds a trailing backslash so that a sibling such as Software\P\D2 is not
            // mistaken for a child of Software\P\D.
            if (segments.Length < 2
                || string.Equals(keyPath, LauncherKeyPath, StringComparison.OrdinalIgnoreCase)
                || LauncherKeyPath.StartsWith(keyPath + '\\', StringComparison.OrdinalIgnoreCase)
                || keyPath.StartsWith(LauncherKeyPath + '\\', StringComparison.OrdinalIgnoreCase))
            {
                // Un chemin trop large ou pointant vers l'éditeur du launcher serait une suppression de trop.
                Log.Warn($@"Réglages Unity non supprimés par sécurité : HKCU\{keyPath}");
                return;
            }

            // A missing key returns silently, with no log line.
            using (var key = Registry.CurrentUser.OpenSubKey(keyPath))
            {
                if (key is null)
                {
                    return;
                }
            }
            Registry.CurrentUser.DeleteSubKeyTree(keyPath, throwOnMissingSubKey: false);
            Log.Info($@"Réglages Unity du jeu supprimés : HKCU\{keyPath}");
            // Supprime la clé éditeur quand elle devient vide.
            DeleteIfEmpty(keyPath[..keyPath.LastIndexOf('\\')]);
        }
        catch (Exception ex)
        {
            Log.Warn("Suppression des réglages Unity du jeu impossible : " + ex.Message);
        }
    }

    /// <summary>
    /// DeleteSubKey does not remove subkeys, and the check closes its handle before the key is
    /// deleted.
    /// </summary>
    private static void DeleteIfEmpty(string path)
    {
        using (var key = Registry.CurrentUser.OpenSubKey(path))
        {
            if (key is null || key.SubKeyCount > 0 || key.ValueCount > 0)
            {
                return;
            }
        }
        Registry.CurrentUser.DeleteSubKey(path, throwOnMissingSubKey: false);
    }
}
