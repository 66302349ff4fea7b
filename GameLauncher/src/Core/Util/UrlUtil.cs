/*
 * Builds launcher download addresses from the branch and development environment that BranchInfo
 * reports. It picks a CDN host per region, then builds the background and logo image URLs under
 * the shared resource path. It also gives the channel name that matches the current environment.
 */
namespace GameLauncher.Src.Core.Util
{
    class UrlUtil
    {
        //资源CDN
        public static string PackageCDN
        {
            get
            {
                string urlPath = "";
                // Only North America gets its own host; China and every other branch resolve to
                // the same one.
                if (BranchInfo.IsChina())
                {
                    urlPath = "http://tw-cdn.game.example/";
                }
                else if (BranchInfo.IsNorthAmerica())
                {
                    urlPath = "http://na-cdn.game.example/";
                }
                else
                {
                    urlPath = "http://tw-cdn.game.example/";
                }
                return urlPath;
            }
        }

        public static string ResourceBgUrl
        {
            get
            {
                // Development builds read the background from a "debug/" subfolder, giving host +
                // "debug/ROGameLauncher/resource/bg/starter_bg.png".
                string devEnvironmentUrl = BranchInfo.IsDevEnvironment() ? "debug/" : "";
                return PackageCDN + devEnvironmentUrl + StringUtil.launcherResourceUrl + "/bg/starter_bg.png";
            }
        }

        public static string ResourceLogoUrl
        {
            get
            {
                // The logo folder is chosen by the current culture name from Language, so each
                // language has its own image; no debug prefix is added here.
                return PackageCDN + StringUtil.launcherResourceUrl + "/logo/" + Language.Instance.CultureInfoName + "/starter_logo.png";
            }
        }

        //根据所处的开发环境获取对应的渠道名
        public static string EnvChannel
        {
            get
            {
                string eChannel = "";
                // Checks run in this order and the first match wins; if none matches, the channel
                // is an empty string.
                if (BranchInfo.IsEnvDevelop())
                {
                    eChannel = "Develop";
                }
                else if (BranchInfo.IsEnvStudio())
                {
                    eChannel = "Studio";
                }
                else if (BranchInfo.IsEnvTF())
                {
                    eChannel = "Alpha";
                }
                else if (BranchInfo.IsEnvRelease())
                {
                    eChannel = "Release";
                }
                return eChannel;
            }
        }
    }
}
