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
                if (dump == "none") Directory.Delete(root["host", "assets"], true);
                if (dump == "no res") { Directory.Delete(root["host", "assets", "res"], true); root.Write(Path.Combine("host", "assets", "default.xbe"), "xbe"); }
                if (dump == "other xbe") root.OtherDump(Path.Combine("host", "assets"));

                using (MainForm form = Ui.Open(root, "Game"))
                    Assert.Equal(new[] { message }, Ui.Messages(() => Ui.Click(form, "PLAY")));
                Assert.False(File.Exists(root["host", "run", "dump-path.txt"]));
                Assert.False(Directory.Exists(root["host", "ui"]));
            }
        }

        [Fact]
        public void Install_rebuilds_the_ui_files_from_the_dump_and_keeps_them_when_a_source_differs()
        {
            using (var root = new TempRoot())
            {
                Jld1.Package(root, "dump", false);
                UiPatches.Install(root.Root, root["dump"]);
                foreach (string name in Jld1.Outputs)
                    Assert.Equal("FRONTEND+" + name, File.ReadAllText(root["host", "ui", name]));

                root.Write(Path.Combine("dump", "res", "frontend.lmp"), "FRONTEND-SOURCE-BYTES-changed!!!");
                var e = Assert.Throws<IOException>(() => UiPatches.Install(root.Root, root["dump"]));
                Assert.Equal("Resource version mismatch: frontend.lmp. Use the supported original dump.", e.Message);
                Assert.Equal("FRONTEND+font.lmp", File.ReadAllText(root["host", "ui", "font.lmp"]));
            }
        }

        [Theory]
        [InlineData("magic", "Invalid UI patch format.")]
        [InlineData("source name", "Unsafe patch source.")]
        [InlineData("copy", "Invalid patch copy.")]
        [InlineData("opcode", "Unknown patch operation.")]
        [InlineData("trailing", "Trailing patch commands.")]
        [InlineData("output hash", "UI output integrity check failed.")]
        public void Decode_refuses_a_patch_that_breaks_a_rule(string fault, string message)
        {
            using (var root = new TempRoot())
            {
                byte[] source = Encoding.ASCII.GetBytes("0123456789");
                root.Write(Path.Combine("dump", "res", "a.lmp"), source);
                byte[] output = source.Take(4).ToArray();
                byte[] commands = Jld1.Copy(0, 4);
                if (fault == "copy") commands = Jld1.Copy(8, 4);
                if (fault == "opcode") commands = new byte[] { 2 };
                if (fault == "trailing") commands = commands.Concat(Jld1.Literal(new byte[] { 1 })).ToArray();
                string patch = root["p.jldp"];
                Jld1.Write(patch, new[] { fault == "source name" ? "../a.lmp" : "a.lmp" }, new[] { source }, output, commands,
                    fault == "magic" ? "JLD2" : "JLD1", fault == "output hash" ? new byte[32] : null);

                Assert.Equal(message, Assert.Throws<IOException>(() => UiPatches.Decode(patch, root["dump"])).Message);
            }
        }
    }
}
