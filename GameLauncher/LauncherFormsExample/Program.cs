using System;
using System.Windows.Forms;

namespace GameLauncher
{
    // LauncherFormsExample.exe [game.exe]: the settings form; with a game path, also the anti-cheat box, which starts it.
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            if (args.Length > 0)
                new AntiHackBox(args[0]).StartCheck();
            Application.Run(new ConfigForm());
        }
    }
}
