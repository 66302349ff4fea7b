/*
 * Shared singleton that holds one install path string for any caller.
 */
using S = GameLauncher.Pattern.Singleton<GameLauncher.TEXT.InstallPathText>;
namespace GameLauncher.TEXT
{
    internal class InstallPathText : S
    {
        public string installPath { get; set; }
    }
}
