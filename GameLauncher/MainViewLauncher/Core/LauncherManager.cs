using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml;
using GameLauncher.Src.Core.Util;
using Microsoft.Win32;

namespace GameLauncher.Src.Core
{
    /// <summary>
    /// 启动流程：检查launcher版本 → 更新launcher → 检查客户端版本 → 下载并安装资源包 → 启动游戏。
    /// 由界面线程调用，各回调也都在界面线程上触发。
    /// 服务器上的 pkgconfig/VersionConfig.xml 按渠道（UrlUtil.EnvChannel）给出版本和安装包地址：
    /// &lt;VersionConfig&gt;&lt;Release&gt;&lt;Launcher Version="1.0.0" Url="..." /&gt;&lt;Client Version="1.0.1" Url="..." /&gt;&lt;/Release&gt;&lt;/VersionConfig&gt;
    /// </summary>
    internal class LauncherManager
    {
        private static LauncherManager instance;

        public static LauncherManager Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new LauncherManager();
                }
                return instance;
            }
        }

        //客户端资源包下载回调
        public event DownloadProgressChangedHandler OnDownloadProgressChanged;
        public event DownloadProgressCompletedHandler OnDownloadProgressCompleted;
        //launcher更新回调
        public event LauncherUpdaterProgressChanged OnUpdateProgressChanged;
        public event LauncherUpdaterProgressCompleted OnUpdateProgressCompleted;
        //资源包安装回调
        public event InstallProcessLaunchedHandler OnInstallProcessLaunched;
        public event InstallProcessCompletedHandler OnInstallProcessCompleted;

        private LauncherStatus status;

        //安装包地址的根目录，开发环境下为 debug/分支名/
        private static string PackageRootUrl
        {
            get
            {
                string devBranchUrl = BranchInfo.IsDevEnvironment() ? "debug/" + BranchInfo.CurrentDevBranch + "/" : "";
                return UrlUtil.PackageCDN + devBranchUrl;
            }
        }

        public void Init()
        {
            Directory.CreateDirectory(StringUtil.downloadCachePath);
            Directory.CreateDirectory(StringUtil.updateCachePath);
        }

        public void DebugStartLaunch(string branch, int envIndex)
        {
            BranchInfo.CurrentDevBranch = branch;
            BranchInfo.CurrentDevEnv = (DevEnv) envIndex;
            Init();
            StartLaunch();
        }

        public async void StartLaunch()
        {
            try
            {
                //检查launcher版本
                XmlElement launcherConfig = await DownloadVersionConfig(StringUtil.updateCachePath, StringUtil.launcherXmlPath, "Launcher");
                string launcherVersion = ReadLocalVersion(StringUtil.localLauncherVersionPath, StringUtil.LAUNCHER_PATH);
                status = IsNewer(launcherConfig, launcherVersion) ? LauncherStatus.LAUNCHER_NEED_UPDATE : LauncherStatus.LAUNCHER_UPDATE_TO_DATE;
                if (status == LauncherStatus.LAUNCHER_NEED_UPDATE)
                {
                    //下载并启动launcher安装程序，然后退出，由安装程序替换launcher
                    Downloader updater = new Downloader();
                    updater.OnDownloadProgressChanged += (sender, bytesReceived, progress, speed) => OnUpdateProgressChanged?.Invoke(sender, bytesReceived, progress, speed);
                    updater.OnDownloadProgressCompleted += sender => OnUpdateProgressCompleted?.Invoke(sender);
                    string launcherSetupFile = Path.Combine(StringUtil.updateCachePath, StringUtil.launcherSetupPath);
                    await updater.DownloadAsync(PackageUrl(launcherConfig), launcherSetupFile);
                    Process.Start(launcherSetupFile);
                    Application.Exit();
                    return;
                }

                //检查客户端版本
                XmlElement clientConfig = await DownloadVersionConfig(StringUtil.downloadCachePath, StringUtil.xmlPath, "Client");
                string clientVersion = ReadLocalVersion(StringUtil.localClientVersionPath, StringUtil.SOFTWARE_PATH);
                status = IsNewer(clientConfig, clientVersion) ? LauncherStatus.CLIENT_NEED_UPDATE : LauncherStatus.CLIENT_UPDATE_TO_DATE;
                if (status == LauncherStatus.CLIENT_NEED_UPDATE)
                {
                    //下载资源包安装程序，运行并等待其结束
                    Downloader downloader = new Downloader();
                    downloader.OnDownloadProgressChanged += (sender, bytesReceived, progress, speed) => OnDownloadProgressChanged?.Invoke(sender, bytesReceived, progress, speed);
                    downloader.OnDownloadProgressCompleted += sender => OnDownloadProgressCompleted?.Invoke(sender);
                    string clientSetupFile = Path.Combine(StringUtil.downloadCachePath, StringUtil.clientSetupPath);
                    await downloader.DownloadAsync(PackageUrl(clientConfig), clientSetupFile);

                    Process installer = Process.Start(clientSetupFile);
                    OnInstallProcessLaunched?.Invoke();
                    await Task.Run(() => installer.WaitForExit());
                    OnInstallProcessCompleted?.Invoke();
                    status = LauncherStatus.CLIENT_UPDATE_TO_DATE;
                }

                //启动游戏并退出launcher
                status = LauncherStatus.READY_TO_LAUNCH;
                ProcessStartInfo client = new ProcessStartInfo(Path.GetFullPath(StringUtil.clientPath));
                client.WorkingDirectory = Directory.GetCurrentDirectory();
                Process.Start(client);
                Application.Exit();
            }
            catch (Exception e)
            {
                MessageBox.Show(e is WebException ? Language.Instance.GetString("StrNetworkError") : e.Message);
                Application.Exit();
            }
        }

        /// <summary>
        /// 下载 VersionConfig.xml 到指定缓存目录，返回当前渠道下名为 nodeName 的节点
        /// </summary>
        private static async Task<XmlElement> DownloadVersionConfig(string cachePath, string xmlFileName, string nodeName)
        {
            string xmlFile = Path.Combine(cachePath, xmlFileName);
            await new Downloader().DownloadAsync(PackageRootUrl + StringUtil.xmlDownloadUrl, xmlFile);
            XmlDocument document = new XmlDocument();
            document.Load(xmlFile);
            return document.DocumentElement[UrlUtil.EnvChannel][nodeName];
        }

        /// <summary>
        /// 读取本地版本文件（相对于工作目录），并把安装路径和版本写入注册表，供安装程序找到安装位置
        /// </summary>
        private static string ReadLocalVersion(string versionPath, string registryPath)
        {
            string version = File.Exists(versionPath) ? File.ReadAllText(versionPath).Trim() : "";
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(registryPath))
            {
                key.SetValue(StringUtil.PATH_REG_KEY, Directory.GetCurrentDirectory());
                key.SetValue(StringUtil.VERSION_REG_KEY, version);
            }
            return version;
        }

        private static bool IsNewer(XmlElement config, string localVersion)
        {
            return StringUtil.PraseStringVersion(config.GetAttribute("Version")) > StringUtil.PraseStringVersion(localVersion);
        }

        //Url可以是相对于安装包根目录的路径，也可以是完整地址
        private static string PackageUrl(XmlElement config)
        {
            return new Uri(new Uri(PackageRootUrl), config.GetAttribute("Url")).ToString();
        }
    }
}
