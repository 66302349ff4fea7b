namespace GameLauncher.Src.Core
{
    /// <summary>
    /// Static, process-wide branch and build-environment state shared by every caller.
    /// </summary>
    internal class BranchInfo
    {
        /// <summary>
        /// 当前分支
        /// </summary>
        public static BranchName CurrentBranch { get; private set; }

        public static string CurrentDevBranch { get; set; }
        
        /// <summary>
        /// 当前编译环境
        /// </summary>
        public static DevEnv CurrentDevEnv { get; set; }
        
        private static bool isDev;

        /// <summary>
        /// Release defaults: the NA branch, "Release" as dev branch, and the Release environment.
        /// isDev is left unchanged.
        /// </summary>
        public static void Init()
        {
            CurrentBranch = BranchName.NA;
            CurrentDevBranch = "Release";
            CurrentDevEnv = DevEnv.Release;
        }

        public static bool IsChina()
        {
            return CurrentBranch == BranchName.CN;
        }

        public static bool IsJapan()
        {
            return CurrentBranch == BranchName.JP;
        }

        public static bool IsTaiwan()
        {
            return CurrentBranch == BranchName.TW;
        }

        public static bool IsKorea()
        {
            return CurrentBranch == BranchName.KR;
        }

        public static bool IsNorthAmerica()
        {
            return CurrentBranch == BranchName.NA;
        }

        public static bool IsDevEnvironment()
        {
            return isDev;
        }

        public static bool IsEnvDevelop()
        {
            return CurrentDevEnv == DevEnv.Develop;
        }
        
        public static bool IsEnvStudio()
        {
            return CurrentDevEnv == DevEnv.Studio;
        }

        /// <summary>
        /// Tests for the Alpha environment.
        /// </summary>
        public static bool IsEnvTF()
        {
            return CurrentDevEnv == DevEnv.Alpha;
        }

        public static bool IsEnvRelease()
        {
            return CurrentDevEnv == DevEnv.Release;
        }
    }
}
