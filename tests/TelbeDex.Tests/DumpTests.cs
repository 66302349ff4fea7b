/*
 * Opens the Game page with the dump folder in one of three broken states and clicks PLAY. Each
 * case expects exactly one message box with the matching text. In every case the launcher must
 * write no dump-path.txt and create no host/ui folder.
 */
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace TelbeDex.Tests
{
    public class DumpTests
    {
        [Theory]
        [InlineData("none", "Select the folder containing default.xbe and res.")]
        [InlineData("no res", "This folder must contain default.xbe and the res folder. Extracted Xbox dumps only in this version.")]
        [InlineData("other xbe", "This default.xbe does not match the Xbox version supported by this recompilation.")]
        public void Play_is_refused_while_the_dump_is_not_valid(string dump, string message)
        {
            using (var root = new TempRoot())
            {
                root.Write(Path.Combine("host", "run", "JusticeLeagueHeroes.exe"), "stand-in, never started");
                Jld1.Package(root, Path.Combine("host", "assets"), false);
                // Package has already written host/assets/res/frontend.lmp; each case then removes
                // or replaces part of that dump.
                if (dump == "none") Directory.Delete(root["host", "assets"], true);
                if (dump == "no res") { Directory.Delete(root["host", "assets", "res"], true); root.Write(Path.Combine("host", "assets", "default.xbe"), "xbe"); }
                // Package writes no default.xbe, so this case and the no res case are the only
                // ones that have one.
                if (dump == "other xbe") root.OtherDump(Path.Combine("host", "assets"));

                using (MainForm form = Ui.Open(root, "Game"))
                    Assert.Equal(new[] { message }, Ui.Messages(() => Ui.Click(form, "PLAY")));
                Assert.False(File.Exists(root["host", "run", "dump-path.txt"]));
                Assert.False(Directory.Exists(root["host", "ui"]));
            }
        }
    }
}
