using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;

namespace GameLauncher.Controls;

/// <summary>Déplacement, restauration et zone de travail des fenêtres sans bordure système.</summary>
public static class WindowModeAssist
{
    /// <summary>Déplace la fenêtre avec la souris ; une fenêtre agrandie est d'abord restaurée sous le curseur.</summary>
    public static void DragMove(Window window)
    {
        if (Mouse.LeftButton != MouseButtonState.Pressed)
            return;

        if (window.WindowState == WindowState.Maximized)
        {
            // La fenêtre restaurée garde le curseur au même x relatif : elle ne saute pas ailleurs.
            var cursor = window.PointToScreen(Mouse.GetPosition(window));
            var ratio = window.ActualWidth > 0 ? Mouse.GetPosition(window).X / window.ActualWidth : 0.5;
            var dpi = VisualTreeHelper.GetDpi(window);
            window.WindowState = WindowState.Normal;
            window.Left = cursor.X / dpi.DpiScaleX - window.RestoreBounds.Width * ratio;
            window.Top = cursor.Y / dpi.DpiScaleY - 12;
        }

        try
        {
            window.DragMove();
        }
        catch (InvalidOperationException)
        {
            // Le bouton a été relâché entre-temps : rien à déplacer.
        }
    }

    /// <summary>Zone de travail (en unités WPF) de l'écran qui porte la fenêtre.</summary>
    public static Rect WorkArea(Window window)
    {
        var handle = new WindowInteropHelper(window).Handle;
        if (handle != IntPtr.Zero)
        {
            try
            {
                var monitor = MonitorFromWindow(handle, MonitorDefaultToNearest);
                var info = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() };
                if (monitor != IntPtr.Zero && GetMonitorInfo(monitor, ref info))
                {
                    var dpi = VisualTreeHelper.GetDpi(window);
                    var area = info.Work;
                    return new Rect(area.Left / dpi.DpiScaleX, area.Top / dpi.DpiScaleY,
                        (area.Right - area.Left) / dpi.DpiScaleX, (area.Bottom - area.Top) / dpi.DpiScaleY);
                }
            }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
            {
            }
        }
        return SystemParameters.WorkArea;
    }

    /// <summary>Ramène une fenêtre réduite dans son état précédent.</summary>
    public static void RestoreFromMinimized(Window window)
    {
        if (window.WindowState == WindowState.Minimized)
            SystemCommands.RestoreWindow(window);
    }

    private const uint MonitorDefaultToNearest = 2;

    [StructLayout(LayoutKind.Sequential)]
    private struct NativeRect
    {
        public int Left, Top, Right, Bottom;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MonitorInfo
    {
        public int Size;
        public NativeRect Monitor;
        public NativeRect Work;
        public uint Flags;
    }

    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint flags);

    [DllImport("user32.dll")]
    private static extern bool GetMonitorInfo(IntPtr monitor, ref MonitorInfo info);
}
