/*
 * Exposes the WPF main window, a Windows Forms notification-area icon and shell launching through
 * one interface. HideToTray builds the icon on first use, shows it and hides the window; Restore
 * hides the icon and brings the window back. The icon's menu items and double-click queue their
 * work on the window's Dispatcher with BeginInvoke rather than running it inline. Shell launch
 * failures are logged, not thrown.
 */
using System.Diagnostics;
using System.Windows;
using GameLauncher.Controls;
using GameLauncher.Core.Utils;
using GameLauncher.Views;
using Forms = System.Windows.Forms;

namespace GameLauncher.Services;

/// <summary>Actions sur la fenêtre du launcher et sur le shell.</summary>
public interface IWindowService
{
    void Minimize();
    void HideToTray();
    void Restore();
    void OpenFolder(string path);
    void OpenUrl(string url);
    void Shutdown();
}

/// <summary>
/// Fenêtre principale, icône de la zone de notification et shell de Windows.
/// </summary>
public sealed class MainWindowService : IWindowService, IDisposable
{
    private readonly MainWindow _window;
    private readonly string _toolTip;
    private readonly Action _quit;
    /// <summary>
    /// Null until the first HideToTray, reused by later calls, and set back to null by Dispose.
    /// </summary>
    private Forms.NotifyIcon? _tray;

    /// <param name="quit">Bouton « Quitter » de l'icône : <c>LauncherViewModel.Quit</c>.</param>
    public MainWindowService(MainWindow window, string toolTip, Action quit)
    {
        _window = window;
        _toolTip = toolTip;
        _quit = quit;
    }

    public void Minimize() => _window.WindowState = WindowState.Minimized;

    public void HideToTray()
    {
        ShowTrayIcon();
        _window.Hide();
    }

    public void Restore()
    {
        // The null check lets Restore run before any icon has been created.
        if (_tray is not null) _tray.Visible = false;
        _window.Show();
        WindowModeAssist.RestoreFromMinimized(_window);
        _window.Activate();
    }

    public void OpenFolder(string path)
    {
        try
        {
            // The quotes keep a path containing spaces as a single explorer argument.
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + path + "\"") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Log.Error("Ouverture du dossier impossible : " + path, ex);
        }
    }

    public void OpenUrl(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Log.Error("Ouverture du lien impossible : " + url, ex);
        }
    }

    public void Shutdown() => Application.Current.Shutdown();

    private void ShowTrayIcon()
    {
        if (_tray is null)
        {
            var menu = new Forms.ContextMenuStrip();
            menu.Items.Add("Ouvrir", null, (_, _) => _window.Dispatcher.BeginInvoke(Restore));
            menu.Items.Add("Quitter", null, (_, _) => _window.Dispatcher.BeginInvoke(_quit));
            _tray = new Forms.NotifyIcon
            {
                Icon = LauncherIcon(),
                // La bulle de Windows est limitée à 127 caractères.
                Text = _toolTip.Length > 127 ? _toolTip[..127] : _toolTip,
                ContextMenuStrip = menu,
            };
            _tray.DoubleClick += (_, _) => _window.Dispatcher.BeginInvoke(Restore);
        }
        // Runs on every call, so a reused icon hidden by Restore becomes visible again.
        _tray.Visible = true;
    }

    private static System.Drawing.Icon LauncherIcon()
    {
        try
        {
            // Falls back to the stock application icon when the process path is null, extraction
            // returns null, or extraction throws.
            if (Environment.ProcessPath is { } exe && System.Drawing.Icon.ExtractAssociatedIcon(exe) is { } icon)
                return icon;
        }
        catch (Exception ex)
        {
            Log.Warn("Icône du launcher illisible : " + ex.Message);
        }
        return System.Drawing.SystemIcons.Application;
    }

    public void Dispose()
    {
        _tray?.Dispose();
        // Clearing the field makes a later HideToTray build a new icon.
        _tray = null;
    }
}
