/*
 * Callback signatures for reporting download progress, speed, and completion.
 */
namespace GameLauncher.Src.Core
{
    public delegate void DownloadProgressChangedHandler(object sender, long bytesReceived, float progressPercentage,float speed);
    public delegate void DownloadProgressCompletedHandler(object sender);
}
