/*
 * Checks reading and writing the root-level width, height and display_mode keys of settings.toml,
 * both through the Settings page combo boxes and through Storage directly. Keys inside tables are
 * neither read nor changed, and comments and other keys survive a write. Before a write, the
 * original file is copied to a backups folder. Any refusal happens before either the file or that
 * folder is touched.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace TelbeDex.Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// Root keys, one with a trailing comment, plus vsync, then an [other] table whose width
        /// and height must be left alone.
        /// </summary>
        const string Toml = "width = 1280 # keep\nheight = 720\ndisplay_mode = \"windowed\"\nvsync = true\n[other]\nwidth = 99\nheight = 77\n";

        [Fact]
        public void Apply_writes_resolution_and_mode_to_settings_toml_and_the_page_reads_them_back()
        {
            using (var root = new TempRoot())
            {
                string settings = root.Write(Path.Combine("host", "run", "settings.toml"), Toml);
                using (MainForm form = Ui.Open(root, "Settings"))
                {
                    var boxes = Ui.All(form).OfType<ComboBox>().ToList();
                    // Both boxes start at index 0, which matches 1280x720 and windowed.
                    Assert.Equal(new[] { 0, 0 }, boxes.Select(b => b.SelectedIndex));
                    // As the expected text below shows, resolution index 3 writes 3840x2160 and
                    // mode index 2 writes fullscreen.
                    boxes[0].SelectedIndex = 3;
                    boxes[1].SelectedIndex = 2;
                    Assert.Empty(Ui.Messages(() => Ui.Click(form, "Apply")));
                }
                Assert.Equal("width = 3840 # keep\nheight = 2160\ndisplay_mode = \"fullscreen\"\nvsync = true\n[other]\nwidth = 99\nheight = 77\n", File.ReadAllText(settings));
                // Exactly one backup must exist, holding the file as it was before Apply.
                Assert.Equal(Toml, File.ReadAllText(Directory.GetFiles(root["launcher", "data", "settings-backups"]).Single()));
                using (MainForm form = Ui.Open(root, "Settings"))
                    Assert.Equal(new[] { 3, 2 }, Ui.All(form).OfType<ComboBox>().Select(b => b.SelectedIndex));
            }
        }

        [Theory]
        [InlineData("width = 2560\nheight = 1440\ndisplay_mode = \"borderless\"\n", 2, 1)]
        [InlineData("[graphics]\nwidth = 1920\nheight = 1080\ndisplay_mode = \"windowed\"\n", -1, -1)]
        [InlineData("width = 1920\nheight = 1200\ndisplay_mode = \"Windowed\"\n", -1, -1)]
        [InlineData("", -1, -1)]
        public void Only_root_keys_with_a_known_value_are_read(string toml, int resolution, int mode)
        {
            using (var root = new TempRoot())
            {
                string settings = root.Write("settings.toml", toml);
                Assert.Equal(resolution, Storage.ReadResolution(settings));
                Assert.Equal(mode, Storage.ReadDisplayMode(settings));
            }
        }

        [Theory]
        [InlineData("width = 1280\nwidth = 1920\nheight = 720\n", 1, "windowed", "Duplicate resolution setting. Review settings.toml first.")]
        [InlineData("display_mode = \"windowed\"\ndisplay_mode = \"fullscreen\"\n", 1, "windowed", "Duplicate screen mode setting. Review settings.toml first.")]
        [InlineData(Toml, 4, "windowed", "Choose one of the four supported resolutions.")]
        [InlineData(Toml, -1, "windowed", "Choose one of the four supported resolutions.")]
        public void Save_refuses_before_writing(string toml, int choice, string mode, string message)
        {
            using (var root = new TempRoot())
            {
                string settings = root.Write("settings.toml", toml);
                // Choices outside 0 to 3 and duplicated root keys are refused; the file keeps its
                // text and the backups folder is not created.
                Assert.Equal(message, Assert.Throws<IOException>(() => Storage.SaveResolution(settings, choice, root["backups"], mode)).Message);
                Assert.Equal(toml, File.ReadAllText(settings));
                Assert.False(Directory.Exists(root["backups"]));
            }
        }

        [Fact]
        public void Apply_without_a_screen_mode_is_refused_and_the_file_kept()
        {
            using (var root = new TempRoot())
            {
                string toml = "width = 1280\nheight = 720\n";
                string settings = root.Write(Path.Combine("host", "run", "settings.toml"), toml);
                using (MainForm form = Ui.Open(root, "Settings"))
                    Assert.Equal(new[] { "Choose a screen mode." }, Ui.Messages(() => Ui.Click(form, "Apply")));
                Assert.Equal(toml, File.ReadAllText(settings));
            }
        }
    }
}
