using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using GameLauncher.Core.Models;
using GameLauncher.Core.Utils;
using Marshal = System.Runtime.InteropServices.Marshal;

namespace GameLauncher.Services;

/// <summary>Raccourcis Bureau vers le launcher.</summary>
[SupportedOSPlatform("windows")]
public sealed class ShortcutService : IShortcutService
{
    /// <summary>
    /// Raccourcis examinés sur le Bureau au maximum, pour chaque recherche. Au-delà,
    /// sur un Bureau truffé de fichiers .lnk, chaque analyse ouvrirait autant de liens
    /// via le Shell COM. Un joueur qui n'a pas 300 raccourcis de jeux, ça va.
    /// </summary>
    private const int MaxScannedShortcuts = 300;

    private readonly LauncherConfig _config;
    private readonly string _launcherPath;
    private readonly IRegistryService? _registry;

    /// <summary>SHCNE_UPDATEITEM : "l'élément existe déjà, actualisez son affichage".</summary>
    private const int SHCNE_UPDATEITEM = 0x00002000;

    /// <summary>SHCNF_PATHW : l'élément notifié est désigné par son chemin (chaîne Unicode terminée par nul).</summary>
    private const uint SHCNF_PATHW = 0x0005;

    /// <summary>
    /// Declared with shell32's exported name; SHChangeNotify returns nothing, so a failure can only
    /// surface as an exception from the call itself.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("shell32.dll", EntryPoint = "SHChangeNotify")]
    private static extern void SHChangeNotify(int eventId, uint flags, IntPtr item1, IntPtr item2);

    public ShortcutService(LauncherConfig config, string launcherPath,
        IRegistryService? registry = null)
    {
        _config = config;
        // Normalised once so that every later SamePath comparison against the target stored in a
        // .lnk compares two full paths.
        _launcherPath = Path.GetFullPath(launcherPath);
        _registry = registry;
    }

    /// <summary>Chemin du launcher cible (pour les tests et le debug).</summary>
    public string LauncherPath => _launcherPath;

    /// <summary>Arguments passés au launcher.</summary>
    private string Arguments => $"--game {_config.GameId}";

    /// <summary>
    /// Read on every access rather than cached, so a Desktop folder moved while the launcher runs
    /// is still found.
    /// </summary>
    private static string DesktopDirectory =>
        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);

    /// <summary>
    /// Nom du raccourci sur le Bureau : le nom d'affichage de launcher.json
    /// (<c>ShownName</c>), nettoyé pour le système de fichiers. Ainsi, renommer
    /// le jeu dans launcher.json renomme aussi le raccourci, sans toucher au code.
    /// </summary>
    public string ShortcutName => PathHelper.SanitizeFolderName(_config.ShownName);

    /// <summary>Nom déclaré par le jeu.</summary>
    private string DeclaredShortcutName => PathHelper.SanitizeFolderName(_config.GameName);

    /// <summary>
    /// Built from ShownName, so it changes as soon as launcher.json changes; code that must find
    /// the same file twice should keep the value it read.
    /// </summary>
    private string ShortcutPath => LinkPath(ShortcutName);

    private static string LinkPath(string name) =>
        Path.Combine(DesktopDirectory, name + ".lnk");

    /// <summary>
    /// Exécutable du jeu, s'il peut servir d'icône. Zéro supposition : doit être
    /// un chemin absolu, un .exe qui existe et pas une liste d'exécutables (Shell_Link
    /// n'accepte qu'UN fichier d'icône, une virgule peut donc appartenir à un nom de
    /// fichier légitime : on l'écarte plutôt que de la couper).
    /// </summary>
    private string? GameExecutablePath
    {
        get
        {
            try
            {
                // No registry service means no game icon, and the caller falls back to the
                // launcher's own icon.
                var registration = _registry?.Read();
                if (registration is null)
                    return null;
                // Chemin relatif au dossier d'installation du jeu.
                var combined = Path.GetFullPath(
                    Path.Combine(registration.InstallPath, registration.Executable.Replace('/', Path.DirectorySeparatorChar)));
                // GetFullPath already roots the path, so the IsPathRooted test only guards against
                // an unusual result; the comma test matters because the value later gets ",0"
                // appended and is split at its last comma.
                return Path.IsPathRooted(combined)
                       && string.Equals(Path.GetExtension(combined), ".exe", StringComparison.OrdinalIgnoreCase)
                       && !combined.Contains(',')
                       && File.Exists(combined)
                    ? combined
                    : null;
            }
            catch (Exception ex)
            {
                // Le repli vers GameLauncher.exe est acceptable, mais le motif est gardé.
                Log.Warn($"Exécutable du jeu introuvable pour l'icône du raccourci : {ex.Message}");
                // Returning null here makes DesiredIconLocation use the launcher path, e.g.
                // "C:\Games\GameLauncher.exe,0".
                return null;
            }
        }
    }

    /// <summary>Emplacement d'icône « chemin,index » attendu pour les raccourcis de ce jeu.</summary>
    private string DesiredIconLocation => (GameExecutablePath ?? _launcherPath) + ",0";

    public bool CreateDesktopShortcut()
    {
        string shortcutPath;
        string icon;
        try
        {
            // Both values are computed before the shell is opened: the icon reads the registry and
            // may log a warning, and neither should run inside the COM callback.
            icon = DesiredIconLocation;
            shortcutPath = ShortcutPath;

            // Un autre raccourci porte déjà le nom d'affichage : on n'écrase pas
            // son .lnk, on se rabat sur le nom déclaré par le jeu.
            var declaredPath = LinkPath(DeclaredShortcutName);
            // The fallback applies only when the displayed name differs from the declared name and
            // the file there belongs to another game; a .lnk that is already this game's shortcut
            // is simply overwritten.
            if (!SamePath(shortcutPath, declaredPath) && File.Exists(shortcutPath) &&
                !IsShortcutForThisGame(shortcutPath))
            {
                Log.Warn($"Un autre raccourci « {Path.GetFileName(shortcutPath)} » existe déjà sur le Bureau : nom de launcher.json utilisé.");
                shortcutPath = declaredPath;
            }

            // CreateShortcut on an existing path loads that link, so every property set here
            // replaces the old value, while properties not set (hotkey, window style) keep theirs.
            WithShell(shell => WithLink(shell, shortcutPath, link =>
            {
                link.TargetPath = _launcherPath;
                link.Arguments = Arguments;
                link.WorkingDirectory = Path.GetDirectoryName(_launcherPath);
                link.IconLocation = icon;
                // La description sert à reconnaître le nom du raccourci (voir
                // IsLauncherNamed) : le nom du fichier peut rester celui déclaré par
                // le jeu, ou avoir été changé à la main par le joueur.
                link.Description = _config.ShownName;
                link.Save();
                return true;
            }));
            // The notification follows Save, otherwise Explorer could reread the file before the
            // new icon is written.
            NotifyShellUpdated(shortcutPath);

            Log.Info($"Raccourci créé : {shortcutPath} (icône : {icon})");
            return true;
        }
        catch (Exception ex)
        {
            Log.Error("Création du raccourci impossible", ex);
            return false;
        }
    }

    public void RefreshDesktopShortcut()
    {
        // Tous les raccourcis vers ce jeu : le nom par défaut, un ancien nom par défaut
        // (jeu renommé, remis au nom d'origine) ou un nom choisi par le joueur.
        // Un lien dont la cible a disparu (le launcher a été déplacé) est rebranché
        // sur l'emplacement actuel.
        foreach (var shortcut in FindDesktopShortcuts())
        {
            // A link whose target is another existing program is left pointing there; only a
            // missing target is treated as a moved launcher.
            if (!shortcut.PointsToThisLauncher && !shortcut.TargetExists)
            {
                Log.Info($"Raccourci « {shortcut.Name} » vers un launcher disparu ({shortcut.TargetPath}) : mise à jour vers {_launcherPath}");
                // RetargetDesktopShortcut already renames, so continue prevents a second
                // RefreshIcon and rename on a path that may have just changed.
                RetargetDesktopShortcut(shortcut);
                continue;
            }

            // Cible présente : l'icône est rafraîchie si elle est gérée par ce launcher,
            // et le lien renommé s'il pointe vers ce launcher.
            RefreshIcon(shortcut);
            if (shortcut.PointsToThisLauncher)
                RenameIfLauncherNamed(shortcut);
        }
    }

    public int RenameDesktopShortcuts()
    {
        var renamed = 0;
        foreach (var shortcut in FindDesktopShortcuts())
        {
            // Ne renomme que les raccourcis qui pointent vers CE launcher : un lien
            // vers un autre programme n'est pas le raccourci du jeu.
            if (!shortcut.PointsToThisLauncher)
                continue;
            // Counts only successful moves; a clash with an existing file or an IO error leaves
            // the count unchanged.
            if (RenameIfLauncherNamed(shortcut))
                renamed++;
        }
        return renamed;
    }

    public IReadOnlyList<DesktopShortcut> FindDesktopShortcuts()
    {
        var found = new List<DesktopShortcut>();
        List<string> files;
        try
        {
            var desktop = DesktopDirectory;
            // An empty or missing Desktop yields an empty list, never an exception, so callers can
            // loop over the result without checks.
            if (string.IsNullOrEmpty(desktop) || !Directory.Exists(desktop))
                return found;
            // Combien de raccourcis on ouvre avant de baisser les bras : un Bureau
            // avec cinq cents fichiers .lnk (certains en sont pleins) ne doit pas
            // déclencher cinq cents ouvertures du Shell à chaque analyse.
            files = Directory.EnumerateFiles(desktop, "*.lnk", SearchOption.TopDirectoryOnly)
                .Take(MaxScannedShortcuts)
                .OrderBy(file => !SamePath(file, ShortcutPath))
                .ToList();
        }
        catch (Exception ex)
        {
            Log.Warn($"Lecture du Bureau impossible : {ex.Message}");
            return found;
        }
        // Skips creating the COM object when there is nothing to read.
        if (files.Count == 0)
            return found;

        try
        {
            // Une seule instance WScript.Shell pour lire tous les liens, au lieu d'une
            // par fichier .lnk.
            WithShell(shell =>
            {
                foreach (var file in files)
                {
                    string target;
                    string arguments;
                    string iconLocation;
                    string description;
                    try
                    {
                        // Typage dynamique : les objets WScript.Shell sont des
                        // COM, liés à l'exécution au moment de l'appel.
                        (target, arguments, iconLocation, description) = WithLink(shell, file, link =>
                            ((string)link.TargetPath,
                             (string)link.Arguments,
                             (string)link.IconLocation,
                             (string)link.Description));
                    }
                    catch (Exception ex)
                    {
                        // Un raccourci illisible (lien cassé, autorisations) ne doit pas
                        // empêcher la création d'un nouveau raccourci du jeu, mais le
                        // motif reste dans le log.
                        Log.Warn($"Lecture du raccourci impossible ({file}) : {ex.Message}");
                        continue;
                    }

                    // Links without a target (for example URL-style or broken links) and links for
                    // other game ids are dropped here, so every returned item carries this game's
                    // --game argument.
                    if (string.IsNullOrWhiteSpace(target) || !IsForThisGame(arguments))
                        continue;
                    found.Add(new DesktopShortcut(file, target,
                        pointsToThisLauncher: SamePath(target, _launcherPath),
                        targetExists: File.Exists(target))
                    {
                        IconLocation = iconLocation,
                        Description = description
                    });
                }
                return true;
            });
        }
        catch (Exception ex)
        {
            Log.Warn($"Recherche des raccourcis du Bureau impossible : {ex.Message}");
        }

        return found;
    }

    public bool RetargetDesktopShortcut(DesktopShortcut shortcut)
    {
        string desiredIcon;
        try
        {
            desiredIcon = DesiredIconLocation;
            WithShell(shell => WithLink(shell, shortcut.FilePath, link =>
            {
                // Une icône personnalisée (autre fichier que celui attendu et que le
                // launcher ne reconnaît pas comme devant lui) est préservée ; tout le
                // reste est aligné sur ce launcher.
                var keepIcon = !IsLauncherManagedIcon((string)link.IconLocation, shortcut.TargetPath);
                link.TargetPath = _launcherPath;
                link.Arguments = Arguments;
                link.WorkingDirectory = Path.GetDirectoryName(_launcherPath);
                if (!keepIcon)
                    link.IconLocation = desiredIcon;
                link.Save();
                return true;
            }));
            // Only reached after a successful save; on failure the rename below is skipped and
            // false is returned.
            NotifyShellUpdated(shortcut.FilePath);
            Log.Info($"Raccourci « {shortcut.Name} » mis à jour : {shortcut.TargetPath} → {_launcherPath}");
        }
        catch (Exception ex)
        {
            Log.Error($"Mise à jour du raccourci impossible ({shortcut.FilePath})", ex);
            return false;
        }
        // La cible est désormais du bon côté, le raccourci peut s'appeler comme le
        // jeu s'il portait un autre nom.
        RenameIfLauncherNamed(shortcut);
        return true;
    }

    public void RemoveDesktopShortcut()
    {
        // Le raccourci sous le nom déclaré par le jeu est supprimé aussi, en plus
        // de ceux gérés par le launcher.
        FileUtil.TryDeleteFile(LinkPath(DeclaredShortcutName));

        // Les raccourcis vers ce jeu qui portent un des noms du launcher (nom par
        // défaut, nom déclaré, ou nom tiré de leur description).
        foreach (var shortcut in FindDesktopShortcuts())
        {
            // Shortcuts with a player-chosen name that matches neither a launcher name nor their
            // own description survive removal.
            if (IsLauncherNamed(shortcut))
                FileUtil.TryDeleteFile(shortcut.FilePath);
        }
    }

    /// <summary>Le raccourci porte-t-il un des noms « canoniques » du launcher ?</summary>
    private bool IsLauncherNamed(DesktopShortcut shortcut)
    {
        var name = shortcut.Name;
        // Comparisons ignore case like Windows file names; a description equal to the file name is
        // taken as proof the launcher named the file, e.g. description "My Game" and file "My
        // Game.lnk".
        return string.Equals(name, DeclaredShortcutName, StringComparison.OrdinalIgnoreCase)
               || string.Equals(name, ShortcutName, StringComparison.OrdinalIgnoreCase)
               || (!string.IsNullOrWhiteSpace(shortcut.Description)
                   && string.Equals(name,
                       PathHelper.SanitizeFolderName(shortcut.Description), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Renomme un raccourci pour s'appeler comme le jeu (launcher.json), s'il
    /// porte encore un des noms du launcher. La cible et les arguments sont inchangés :
    /// seul le nom affiché sur le Bureau suit la configuration.
    /// </summary>
    private bool RenameIfLauncherNamed(DesktopShortcut shortcut)
    {
        var desired = ShortcutPath;
        // Already at the desired path, or renamed by the player: nothing to do.
        if (SamePath(shortcut.FilePath, desired) || !IsLauncherNamed(shortcut))
            return false;
        if (File.Exists(desired))
        {
            // Un fichier du même nom existe déjà (autre jeu, lien cassé…) :
            // on ne l'écrase pas.
            Log.Info($"Raccourci « {shortcut.Name} » non renommé : « {Path.GetFileName(desired)} » existe déjà sur le Bureau.");
            return false;
        }

        try
        {
            // The checks above and Move are not atomic; a file appearing in between makes Move
            // throw IOException, which is caught below.
            File.Move(shortcut.FilePath, desired);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warn($"Raccourci « {shortcut.Name} » non renommé : {ex.Message}");
            return false;
        }
        // Le lien renommé porte aussi le nom du jeu comme titre : s'il avait été
        // décrit avec l'ancien nom par défaut, la description est sinon périmée.
        try
        {
            // The description is rewritten only after a successful move; if this fails the rename
            // still counts as done.
            WithShell(shell => WithLink(shell, desired, link =>
            {
                link.Description = _config.ShownName;
                link.Save();
                return true;
            }));
        }
        catch (Exception ex)
        {
            Log.Warn($"Commentaire du raccourci « {Path.GetFileName(desired)} » non mis à jour : {ex.Message}");
        }
        NotifyShellUpdated(desired);
        Log.Info($"Raccourci renommé : « {shortcut.Name} » → « {ShortcutName} »");
        return true;
    }

    // ---------------------------------------------------------------- reconnaissance

    /// <summary>
    /// Le raccourci est-il celui créé pour CE jeu ? Le jeu se reconnaît au
    /// couple <c>--game &lt;id&gt;</c> : l'id est stable (dans launcher.json), alors que
    /// le nom affiché peut changer.
    /// </summary>
    private bool IsShortcutForThisGame(string path)
    {
        try
        {
            return WithShell(shell =>
                WithLink(shell, path, link => IsForThisGame((string)link.Arguments)));
        }
        catch (Exception ex)
        {
            Log.Warn($"Lecture du raccourci impossible ({path}) : {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Met à jour l'icône d'un raccourci si elle n'est pas celle attendue (icône ajoutée
    /// ou remplacée plus tard, icône gérée par une ancienne version du launcher).
    /// Une icône choisie par l'utilisateur est conservée.
    /// </summary>
    private void RefreshIcon(DesktopShortcut shortcut)
    {
        var desired = DesiredIconLocation;
        // The case-insensitive comparison avoids rewriting a link whose icon differs only in
        // letter case.
        if (string.Equals(shortcut.IconLocation, desired, StringComparison.OrdinalIgnoreCase) ||
            !IsLauncherManagedIcon(shortcut.IconLocation, shortcut.TargetPath))
        {
            return;
        }

        try
        {
            WithShell(shell => WithLink(shell, shortcut.FilePath, link =>
            {
                link.IconLocation = desired;
                link.Save();
                return true;
            }));
            NotifyShellUpdated(shortcut.FilePath);
            Log.Info($"Icône du raccourci « {shortcut.Name} » : {desired}");
        }
        catch (Exception ex)
        {
            Log.Warn($"Mise à jour de l'icône du raccourci impossible ({shortcut.FilePath}) : {ex.Message}");
        }
    }

    /// <summary>
    /// Icône posée par ce launcher (actuelle ou précédente) ou par ce jeu (l'exécutable
    /// actuel ou l'ancien, sous le même nom de fichier) : icônes que le launcher a le
    /// droit de remplacer. Les autres fichiers d'icône sont choisis par l'utilisateur
    /// et respectés.
    /// </summary>
    private bool IsLauncherManagedIcon(string? iconLocation, string? previousTarget)
    {
        var iconFile = IconFile(iconLocation);
        // A missing or unreadable icon file is always replaced, even if the player once chose it.
        if (iconFile is null || !File.Exists(iconFile))
            return true;
        if (SamePath(iconFile, _launcherPath) || SamePath(iconFile, previousTarget))
            return true;
        var fileName = Path.GetFileName(iconFile);
        var executable = GameExecutablePath;
        // Matching on file name alone also recognises the game executable from an older install
        // folder, e.g. "D:\Old\Game.exe" versus the current "C:\Games\Game.exe".
        return (executable is not null && SamePath(iconFile, executable))
               || string.Equals(fileName, Path.GetFileName(_config.GameExecutable), StringComparison.OrdinalIgnoreCase)
               || (executable is not null &&
                   string.Equals(fileName, Path.GetFileName(executable), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Prévient l'Explorateur d'un changement de raccourci, pour que l'icône
    /// soit mise à jour sans attendre son prochain rafraîchissement spontané.
    /// Geste bénin : en cas d'échec, l'icône finit quand même par se mettre à jour.
    /// </summary>
    private static void NotifyShellUpdated(string path)
    {
        try
        {
            // The string is copied to unmanaged memory because SHChangeNotify keeps only a pointer
            // for the duration of the call; the finally releases it even if the call throws.
            var pathPtr = Marshal.StringToHGlobalUni(path);
            try
            {
                SHChangeNotify(SHCNE_UPDATEITEM, SHCNF_PATHW, pathPtr, IntPtr.Zero);
            }
            finally
            {
                Marshal.FreeHGlobal(pathPtr);
            }
        }
        catch (Exception ex)
        {
            Log.Warn($"Actualisation de l'icône du raccourci : {ex.Message}");
        }
    }

    /// <summary>
    /// Les arguments désignent-ils CE jeu (options <c>--game &lt;GameId&gt;</c>) ?
    /// Faux quand il n'y a pas d'identifiant : le lien appartient à un jeu non identifié,
    /// pas au jeu courant.
    /// </summary>
    private bool IsForThisGame(string? arguments)
    {
        if (string.IsNullOrWhiteSpace(arguments))
            return false;

        // A null separator splits on any whitespace, so an id containing spaces can never match,
        // even when quoted.
        var tokens = arguments.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .Select(token => token.Trim('"')).ToArray();
        // --game <GameId> : l'option peut apparaître à n'importe quelle position.
        for (var i = 0; i < tokens.Length - 1; i++)
        {
            if (string.Equals(tokens[i], "--game", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(tokens[i + 1], _config.GameId, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    private static string? IconFile(string? iconLocation)
    {
        if (string.IsNullOrWhiteSpace(iconLocation))
            return null;
        var comma = iconLocation.LastIndexOf(',');
        // comma > 0 keeps a leading comma as part of the name; "C:\x.exe,0" gives "C:\x.exe", and
        // a location without a comma is taken whole.
        var file = (comma > 0 ? iconLocation[..comma] : iconLocation).Trim().Trim('"');
        return file.Length == 0 ? null : Environment.ExpandEnvironmentVariables(file);
    }

    private static bool SamePath(string? first, string? second)
    {
        // Empty paths never match, so a link without a target or icon is never treated as the
        // launcher.
        if (string.IsNullOrWhiteSpace(first) || string.IsNullOrWhiteSpace(second))
            return false;
        try
        {
            // Invalid path characters make GetFullPath throw, which is reported as "not the same"
            // rather than propagated.
            return string.Equals(Path.GetFullPath(first), Path.GetFullPath(second), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static T WithShell<T>(Func<object, T> action)
    {
        object? shell = null;
        try
        {
            // Created and released per call, so no COM object outlives a single operation; both
            // null checks give one clear error when WScript.Shell is unavailable.
            shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")
                        ?? throw new InvalidOperationException("WScript.Shell indisponible."))
                    ?? throw new InvalidOperationException("WScript.Shell indisponible.");
            return action(shell);
        }
        finally
        {
            Release(shell);
        }
    }

    private static T WithLink<T>(object shell, string path, Func<dynamic, T> action)
    {
        object? link = null;
        try
        {
            // Only the object reference is passed to the action; the link must not be kept beyond
            // it, because it is released right after.
            link = ((dynamic)shell).CreateShortcut(path);
            return action(link);
        }
        finally
        {
            Release(link);
        }
    }

    private static void Release(object? com)
    {
        if (com is not null && Marshal.IsComObject(com))
            Marshal.FinalReleaseComObject(com);
    }
}
