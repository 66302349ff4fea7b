using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Timers;
using System.Windows.Forms;
using GameLauncher.Src.Core;
using GameLauncher.Src.Core.Util;
using GameLauncher.Src.UI;

namespace GameLauncher
{
    public partial class MainView : Form
    {
        private bool isMoving;
        private Point mousePos;

        /// <summary>
        /// Added to the install bar on each 100 ms tick. Reaching the 0.95 cap takes about 0.95 /
        /// 0.0033 ≈ 288 ticks, roughly 29 seconds.
        /// </summary>
        private readonly float deltaInstallProgress = 0.0033f;
        /// <summary>
        /// 1024 * 1024. Byte counts are divided by this and shown with two decimals, e.g. 5242880
        /// bytes shows as "5.00".
        /// </summary>
        private const int MByte = 1048576;

        private Image oriImage;
        private bool isInstallCompleted;
        private float curInstallProgress;

        private System.Timers.Timer installTimer;

        /// <summary>
        /// Seed entries for the branch dropdown. devLaunchButton_Click appends any newly typed
        /// branch and writes the whole list to branches.txt.
        /// </summary>
        private List<string> branchList = new List<string>() {"Develop", "Staging"};
        
        public MainView()
        {
            InitializeComponent();
            InitView();
        }

        private void InitView()
        {
            // Parenting the fill to the bar at Point.Empty anchors it to the bar's top-left, so
            // the clipped width grows from the left edge.
            foreProgressBar.Parent = backgroundProgressBar;
            foreProgressBar.Location = Point.Empty;
            // Full-width source image. SetProgress replaces foreProgressBar.Image on every call,
            // so each clip must start from this copy and not from the current image.
            oriImage = foreProgressBar.Image;
            // Resets branch and environment to the release defaults before the Load handler reads
            // them.
            BranchInfo.Init();
        }

        private void OnCloseButtonClick(object sender, MouseEventArgs e)
        {
            this.Close();
        }

        private void OnMinimizeButtonClick(object sender, MouseEventArgs e)
        {
            if (this.WindowState != FormWindowState.Minimized)
            {
                this.WindowState = FormWindowState.Minimized;
            }
        }

        private void OnTitlePanelMouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                isMoving = true;
                mousePos = e.Location;
            }
        }

        private void OnTitlePanelMouseMove(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left && isMoving)
            {
                // Offset from the grab point. Moving the form by it keeps the grabbed spot under
                // the cursor.
                Size deltaSize = new Size(e.Location.X - mousePos.X, e.Location.Y - mousePos.Y);
                this.Location += deltaSize;
            }
        }

        private void OnTitlePanelMouseUp(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                isMoving = false;
            }
        }

        /// <summary>
        /// Handlers are attached before StartLaunch further down, so early progress events reach
        /// the labels.
        /// </summary>
        private void OnMainViewLoaded(object sender, EventArgs e)
        {
            //注册下载/更新回调
            LauncherManager.Instance.OnDownloadProgressCompleted += DownloadProgressCompleted;
            LauncherManager.Instance.OnDownloadProgressChanged += DownloadProgressChanged;
            LauncherManager.Instance.OnUpdateProgressCompleted += UpdateProgressCompleted;
            LauncherManager.Instance.OnUpdateProgressChanged += UpdateProgressChanged;
            
            //注册资源包安装回调
            LauncherManager.Instance.OnInstallProcessLaunched += InstallProcessLaunched;
            LauncherManager.Instance.OnInstallProcessCompleted += InstallProcessCompleted;
            
            // If the remote background fails to load for any reason, the bundled image is used
            // instead. Its relative path resolves against the working directory.
            try
            {
                BackgroundImage = ResourceLoader.GetImageFromUri(UrlUtil.ResourceBgUrl);
            }
            catch
            {
                string fallbackBgFile = Path.Combine("res\\bg", "starter_bg.png");
                BackgroundImage = ResourceLoader.GetImageFromLocal(fallbackBgFile);
            }
            
            // Dev builds wait for devLaunchButton. Other builds start launching at once.
            if (BranchInfo.IsDevEnvironment())
            {
                branchDropdownList.Visible = true;
                branchDropdownList.DataSource = branchList;

                devLaunchButton.Visible = true;
                devEnvDropdownList.Visible = true;
                // Index 0 is "Develop", the first item in the designer list.
                devEnvDropdownList.SelectedIndex = 0;
                
                branchLabel.Visible = true;
                envLabel.Visible = true;
            }
            else
            {
                branchDropdownList.Visible = false;
                devLaunchButton.Visible = false;
                devEnvDropdownList.Visible = false;
                branchLabel.Visible = false;
                envLabel.Visible = false;
                
                LauncherManager.Instance.Init();
                LauncherManager.Instance.StartLaunch();
            }
        }

        private void DownloadProgressCompleted(object sender)
        {
            SetProgress(1);
            // The sender must be a Downloader, otherwise the cast throws. The total is shown as
            // both the received and the total value.
            string totalSizeStr = ((double) ((Downloader) sender).TotalSize / MByte).ToString("f2");
            downloadLabel.Text = string.Format(Language.Instance.GetString("StrComplete"), totalSizeStr, totalSizeStr);
        }

        private void DownloadProgressChanged(object sender, long bytesReceived, float progressPercentage, float speed)
        {
            SetProgress(progressPercentage);
            long totalSize = ((Downloader) sender).TotalSize;
            string bytesReceivedStr = ((double) bytesReceived / MByte).ToString("f2");
            string totalSizeStr = ((double) totalSize / MByte).ToString("f2");
            downloadLabel.Text = string.Format(Language.Instance.GetString("StrDownloading"), bytesReceivedStr, totalSizeStr);
            speedLabel.Text = string.Format(Language.Instance.GetString("StrDownloadSpeed"), (speed / MByte).ToString("f2"));

            // Remaining bytes divided by bytes per second. For example, 104857600 left at 2097152
            // gives 50, shown as "00:00:50". A speed of zero shows 0 instead of dividing by zero.
            float remainTimeInSec = speed > 0 ? (totalSize - bytesReceived) / speed : 0;
            remainTimeLabel.Text = string.Format(Language.Instance.GetString("StrRemainTime"), ConvertSecToTimeFormat(remainTimeInSec));
        }
        
        /// <summary>
        /// Same as DownloadProgressChanged except for the label string key.
        /// </summary>
        private void UpdateProgressChanged(object sender, long bytesReceived, float progressPercentage, float speed)
        {
            SetProgress(progressPercentage);
            long totalSize = ((Downloader) sender).TotalSize;
            string bytesReceivedStr = ((double) bytesReceived / MByte).ToString("f2");
            string totalSizeStr = ((double) totalSize / MByte).ToString("f2");
            downloadLabel.Text = string.Format(Language.Instance.GetString("StrLauncherUpdating"), bytesReceivedStr, totalSizeStr);
            speedLabel.Text = string.Format(Language.Instance.GetString("StrDownloadSpeed"), (speed / MByte).ToString("f2"));

            float remainTimeInSec = speed > 0 ? (totalSize - bytesReceived) / speed : 0;
            remainTimeLabel.Text = string.Format(Language.Instance.GetString("StrRemainTime"), ConvertSecToTimeFormat(remainTimeInSec));
        }

        private void UpdateProgressCompleted(object sender)
        {
            SetProgress(1);
            string totalSizeStr = ((double) ((Downloader) sender).TotalSize / MByte).ToString("f2");
            downloadLabel.Text = string.Format(Language.Instance.GetString("StrComplete"), totalSizeStr, totalSizeStr);
        }
        
        private void InstallProcessLaunched()
        {
            downloadLabel.Text = Language.Instance.GetString("StrInstalling");
            speedLabel.Text = "";
            remainTimeLabel.Text = "";
            
            // Any earlier timer is closed first, so two timers never advance the bar at once.
            if (installTimer != null)
            {
                installTimer.Close();
                installTimer = null;
            }
            
            // Ticks every 100 ms. AutoReset keeps it repeating until it is closed.
            installTimer = new System.Timers.Timer(100);
            installTimer.AutoReset = true;
            installTimer.SynchronizingObject = this;
            installTimer.Elapsed += InstallProgressChanged;
            installTimer.Start();
        }

        private void InstallProgressChanged(object sender, ElapsedEventArgs e)
        {
            // After completion, late ticks must not overwrite the full bar with at most 0.95.
            if (!isInstallCompleted)
            {
                curInstallProgress += deltaInstallProgress;
                // Simulated progress stops at 95%, so only InstallProcessCompleted shows 100%.
                curInstallProgress = Math.Min(curInstallProgress, 0.95f);
                SetProgress(curInstallProgress);
            }
        }

        private void InstallProcessCompleted()
        {
            // Set before the bar is filled, so ticks from here on leave it full.
            isInstallCompleted = true;
            SetProgress(1f);
            if (installTimer != null)
            {
                installTimer.Close();
                installTimer = null;
            }
        }

        private string ConvertSecToTimeFormat(float time)
        {
            // Convert.ToInt32 rounds to nearest with ties to even, so 59.5 becomes 60 and shows
            // "00:01:00".
            TimeSpan ts = new TimeSpan(0, 0, Convert.ToInt32(time));
            return string.Format("{0:00}", ts.Hours) + ":" + string.Format("{0:00}", ts.Minutes) + ":" +
                   string.Format("{0:00}", ts.Seconds);
        }

        private void SetProgress(float progress)
        {
            // Fill width is proportional to the bar: 0.5 of 610 px gives 305. A progress of 0
            // gives width 0; ClipImage then returns null and the fill disappears.
            int width = (int) (progress * backgroundProgressBar.Width);
            int height = foreProgressBar.Height;
            Image oldImage = foreProgressBar.Image;
            foreProgressBar.Image = UIUtil.ClipImage(oriImage, 0, 0, width, height);
            if (oldImage != null && oldImage != oriImage && oldImage != foreProgressBar.Image)
            {
                oldImage.Dispose();
            }
        }

        private void branchDropdownList_SelectedIndexChanged(object sender, EventArgs e)
        {
            
        }

        private void devLaunchButton_Click(object sender, EventArgs e)
        {
            // Text rather than SelectedItem, so a branch typed into the editable box is accepted
            // and remembered.
            string branch = branchDropdownList.Text;
            if (!branchList.Contains(branch))
            {
                branchList.Add(branch);
            }

            string branchText = "";
            // Comma-joined with no trailing comma, e.g. "Develop,Staging,feature".
            for (int i = 0; i < branchList.Count; i++)
            {
                branchText += branchList[i];
                if (i < branchList.Count - 1)
                {
                    branchText += ",";
                }
            }
            
            FileUtil.WriteFileText("branches.txt", branchText);
            
            // SelectedIndex follows the designer item order: Develop, Studio, Alpha, Release.
            LauncherManager.Instance.DebugStartLaunch(branch, devEnvDropdownList.SelectedIndex);
        }
    }
}
