using System.Windows.Forms;

namespace GameLauncher.Src.Core
{
    //开发环境
    public enum DevEnv
    {
        /// <summary>
        /// The Alpha member corresponds to the environment check named TF.
        /// </summary>
        Develop,
        Studio,
        Alpha,
        Release
    }

    //分支名
    public enum BranchName
    {
        CN, //大陆
        JP, //日本
        TW, //繁中
        KR, //韩国
        NA  //北美
    }
}
