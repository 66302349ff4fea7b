/*
 * Holds the shared config file names, registry key paths and value names, executable names and
 * cache folders the launcher uses. It also turns version strings into Version values that compare
 * numerically.
 */
using System;

using System.IO;

namespace GameLauncher.Src.Core.Util
{
    class StringUtil
    {
        #region ////------- 字符串常量 -------////
        public static readonly string xmlDownloadUrl = "pkgconfig/VersionConfig.xml";
        public static readonly string xmlPath = "VersionConfig.xml";
        public static readonly string launcherXmlPath = "VersionConfig.xml";

        public static readonly string SOFTWARE_PATH = @"SOFTWARE\RENRELOR\RO_win";
        public static readonly string LAUNCHER_PATH = @"SOFTWARE\RENRELOR\ROLauncher";
        public static readonly string VERSION_REG_KEY = "Version";
        public static readonly string PATH_REG_KEY = "Path";

        public static readonly string clientPath = "ro_win.exe";
        public static readonly string clientSetupPath = "ROInstaller.exe";
        public static readonly string launcherSetupPath = "ROLauncherInstaller.exe";

        /// <summary>
        /// Both cache folders sit under the application's base directory rather than the working
        /// directory, so they resolve the same whichever folder the launcher is started from.
        /// </summary>
        public static readonly string downloadCachePath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "download");
        public static readonly string updateCachePath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "updateCache");

        public static readonly string localClientVersionPath = "appVer.txt";
        public static readonly string localLauncherVersionPath = "launcher_data/version.txt";

        /// <summary>
        /// Relative path under the CDN root; UrlUtil appends it after the CDN host and any debug
        /// prefix.
        /// </summary>
        public static readonly string launcherResourceUrl = "ROGameLauncher/resource";
        #endregion

        /// <summary>
        /// The parts are compared as numbers, so "1.10.0" ranks above "1.9.0" and below "2.0.0"; a
        /// null, empty or non-numeric string gives 0.0, which ranks below any published version.
        /// </summary>
        public static Version PraseStringVersion(string version)
        {
            Version versionOut;
            // The null check comes first. TryParse also rejects strings with fewer than two or
            // more than four parts, such as "3", which likewise fall through to 0.0.
            if (version != null && Version.TryParse(version, out versionOut))
                return versionOut;
            else
                return new Version();
        }
    }
}
