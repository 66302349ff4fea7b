using System.Collections.Generic;
using System.Globalization;

namespace GameLauncher.Src.Core
{
    /// <summary>
    /// 界面文本。按系统界面语言选择，不支持的语言使用英文。
    /// </summary>
    internal class Language
    {
        private static Language instance;

        public static Language Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new Language();
                }
                return instance;
            }
        }

        private static readonly Dictionary<string, Dictionary<string, string>> languageStrings = new Dictionary<string, Dictionary<string, string>>()
        {
            {
                "zh-CN", new Dictionary<string, string>()
                {
                    {"StrDownloading", "正在下载 {0}/{1} MB"},
                    {"StrComplete", "下载完成 {0}/{1} MB"},
                    {"StrDownloadSpeed", "{0} MB/s"},
                    {"StrRemainTime", "剩余时间 {0}"},
                    {"StrLauncherUpdating", "正在更新启动器 {0}/{1} MB"},
                    {"StrInstalling", "正在安装..."},
                    {"StrNetworkError", "无法连接服务器，请检查网络后重试。"}
                }
            },
            {
                "en-US", new Dictionary<string, string>()
                {
                    {"StrDownloading", "Downloading {0}/{1} MB"},
                    {"StrComplete", "Download complete {0}/{1} MB"},
                    {"StrDownloadSpeed", "{0} MB/s"},
                    {"StrRemainTime", "Time remaining {0}"},
                    {"StrLauncherUpdating", "Updating launcher {0}/{1} MB"},
                    {"StrInstalling", "Installing..."},
                    {"StrNetworkError", "Cannot connect to the server. Please check your network and try again."}
                }
            }
        };

        private readonly Dictionary<string, string> strings;

        /// <summary>
        /// 当前语言名，如 "zh-CN"，也是服务器上logo所在的文件夹名
        /// </summary>
        public string CultureInfoName { get; private set; }

        private Language()
        {
            string cultureName = CultureInfo.CurrentUICulture.Name;
            CultureInfoName = languageStrings.ContainsKey(cultureName) ? cultureName : "en-US";
            strings = languageStrings[CultureInfoName];
        }

        public string GetString(string key)
        {
            return strings[key];
        }
    }
}
