/*
 * Callback signatures for reporting launcher self-update progress (bytes, percentage, speed) and
 * its completion.
 */
using GameLauncher.Src.Core;
using GameLauncher.Src.Core.Util;
using System.Windows.Forms;

namespace GameLauncher.Src.Core
{
    public delegate void LauncherUpdaterProgressChanged(object sender, long bytesReceived, float progressPercentage, float speed);
    public delegate void LauncherUpdaterProgressCompleted(object sender);
}
