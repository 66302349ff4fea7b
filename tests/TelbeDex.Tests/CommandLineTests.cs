/*
 * Runs the launcher executable as a child process with command-line switches and checks its exit
 * code, its stderr and the files it leaves behind. One test renders a page to a PNG and checks the
 * image size and background colour. The other two feed a dump whose default.xbe is not the
 * supported one, and check that the self-test and UI preparation fail before writing their
 * outputs.
 */
using System.Drawing;
using System.IO;
using Xunit;

namespace TelbeDex.Tests
{
    public class CommandLineTests
    {
        [Fact]
        public void Render_saves_the_window_as_an_image()
        {
            using (var root = new TempRoot())
            {
                string error;
                Assert.Equal(0, Exe.Run(root, out error, "--render", root["saves.png"], "Saves"));
                using (var image = new Bitmap(root["saves.png"]))
                {
                    // The render must be at least 1060 by 690 pixels; the actual size goes into
                    // the failure message.
                    Assert.True(image.Width >= 1060 && image.Height >= 690, image.Size.ToString());
                    // Three-argument FromArgb gives alpha 255, so comparing ToArgb values also
                    // requires the centre pixel to be opaque.
                    Assert.Equal(Color.FromArgb(10, 22, 37).ToArgb(), image.GetPixel(image.Width / 2, image.Height / 2).ToArgb());
                }
                Assert.True(Directory.Exists(root["launcher", "data"]));
            }
        }

        [Fact]
        public void Self_test_passes_its_checks_up_to_the_dump_and_writes_no_pass_there()
        {
            using (var root = new TempRoot())
            {
                root.OtherDump(Path.Combine("host", "assets"));
                // reference is true here, so host/ui already holds the expected output of every
                // patch.
                Jld1.Package(root, Path.Combine("host", "assets"), true);
                string error;
                Assert.NotEqual(0, Exe.Run(root, out error, "--self-test"));
                // The launcher's stderr carries the exception type name in front of the message.
                Assert.Contains("IOException: This default.xbe does not match the Xbox version supported by this recompilation.", error);
                Assert.False(File.Exists(root["analysis", "launcher", "self-test.txt"]));
                // GetDirectories throws when the folder is missing, so this also requires the run
                // to have created analysis/launcher and left it empty.
                Assert.Empty(Directory.GetDirectories(root["analysis", "launcher"]));
            }
        }

        [Fact]
        public void Prepare_ui_refuses_a_dump_that_is_not_the_supported_one()
        {
            using (var root = new TempRoot())
            {
                root.OtherDump("dump");
                Jld1.Package(root, "dump", false);
                Directory.CreateDirectory(root["host", "run"]);
                string error;
                Assert.NotEqual(0, Exe.Run(root, out error, "--prepare-ui", root["dump"]));
                Assert.Contains("This default.xbe does not match", error);
                Assert.False(File.Exists(root["host", "run", "dump-path.txt"]));
                Assert.False(Directory.Exists(root["host", "ui"]));
            }
        }
    }
}
