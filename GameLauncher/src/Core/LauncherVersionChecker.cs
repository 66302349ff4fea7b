/*
 * Launcher states for launch readiness and for launcher or client update need, plus parameterless
 * callbacks for an install starting and finishing.
 */
using GameLauncher.Src.Core;
using GameLauncher.Src.Core.Util;
using System.Windows.Forms;

namespace GameLauncher.Src.Core
{
    //launcher状态
    public enum LauncherStatus
    {
        READY_TO_LAUNCH,
        LAUNCHER_NEED_UPDATE,
        LAUNCHER_UPDATE_TO_DATE,
        CLIENT_NEED_UPDATE,
        CLIENT_UPDATE_TO_DATE
    }
    public delegate void InstallProcessCompletedHandler();
    public delegate void InstallProcessLaunchedHandler();
}
