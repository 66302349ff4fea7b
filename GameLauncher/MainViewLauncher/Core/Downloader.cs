using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace GameLauncher.Src.Core
{
    /// <summary>
    /// HTTP文件下载。进度事件经WebClient回到发起下载的线程（界面线程），progressPercentage为0~1，speed为平均字节/秒。
    /// </summary>
    public class Downloader
    {
        /// <summary>
        /// 文件总大小（字节）
        /// </summary>
        public long TotalSize { get; private set; }

        public event DownloadProgressChangedHandler OnDownloadProgressChanged;
        public event DownloadProgressCompletedHandler OnDownloadProgressCompleted;

        public async Task DownloadAsync(string url, string savePath)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(savePath));
            Stopwatch stopwatch = Stopwatch.StartNew();
            using (WebClient client = new WebClient())
            {
                client.DownloadProgressChanged += (sender, e) =>
                {
                    TotalSize = e.TotalBytesToReceive;
                    float progress = TotalSize > 0 ? (float) e.BytesReceived / TotalSize : 0;
                    float speed = (float) (e.BytesReceived / Math.Max(stopwatch.Elapsed.TotalSeconds, 0.001));
                    OnDownloadProgressChanged?.Invoke(this, e.BytesReceived, progress, speed);
                };
                await client.DownloadFileTaskAsync(url, savePath);
            }

            TotalSize = new FileInfo(savePath).Length;
            OnDownloadProgressCompleted?.Invoke(this);
        }
    }
}
