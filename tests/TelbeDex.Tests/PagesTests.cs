/*
 * Drives the Mods and Updates pages through their controls. Each helper opens a fresh form, so a
 * value read back after Save has passed through the preferences file and not through form state.
 * The repository tests cover trimming, the owner/name format, clearing, and the fallback used when
 * preferences.xml cannot be parsed.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace TelbeDex.Tests
{
    public class PagesTests
    {
        [Fact]
        public void Mods_page_lists_the_mod_folders_only()
        {
            using (var root = new TempRoot())
            {
                using (MainForm form = Ui.Open(root, "Mods"))
                    Assert.Equal(new[] { "No local mod folders." }, Ui.One<ListBox>(form).Items.Cast<string>());
                Directory.CreateDirectory(root["mods", "alpha"]);
                Directory.CreateDirectory(root["mods", "beta"]);
                // A plain file in mods must not be listed; only folders are.
                root.Write(Path.Combine("mods", "notes.txt"), "x");
                using (MainForm form = Ui.Open(root, "Mods"))
                    Assert.Equal(new[] { "alpha  —  not loaded", "beta  —  not loaded" }, Ui.One<ListBox>(form).Items.Cast<string>().OrderBy(i => i));
            }
        }

        static string Repository(TempRoot root)
        {
            using (MainForm form = Ui.Open(root, "Updates")) return Ui.One<TextBox>(form).Text;
        }

        static string[] Save(TempRoot root, string value)
        {
            using (MainForm form = Ui.Open(root, "Updates"))
            {
                Ui.One<TextBox>(form).Text = value;
                // An empty result means the value was accepted without any message box.
                return Ui.Messages(() => Ui.Click(form, "Save repository")).ToArray();
            }
        }

        [Fact]
        public void Repository_name_is_kept_in_the_preferences()
        {
            using (var root = new TempRoot())
            {
                // Leading and trailing spaces are trimmed, while dots and underscores in the name
                // are kept.
                Assert.Empty(Save(root, "  someone/Some_Repo.x  "));
                Assert.Contains("<Repository>someone/Some_Repo.x</Repository>", File.ReadAllText(root["launcher", "data", "preferences.xml"]));
                Assert.Equal("someone/Some_Repo.x", Repository(root));
            }
        }

        [Theory]
        [InlineData("https://github.com/someone/repo")]
        [InlineData("someone")]
        [InlineData("some one/repo")]
        public void A_repository_that_is_not_owner_slash_name_is_refused(string value)
        {
            using (var root = new TempRoot())
            {
                Assert.Empty(Save(root, "someone/repo"));
                Assert.Equal(new[] { "Use owner/repository, without a URL." }, Save(root, value));
                // A refused value leaves the previously saved one in place.
                Assert.Equal("someone/repo", Repository(root));
            }
        }

        [Fact]
        public void Empty_repository_clears_it_and_a_broken_preferences_file_falls_back_to_the_default()
        {
            using (var root = new TempRoot())
            {
                Assert.Empty(Save(root, ""));
                Assert.Equal("", Repository(root));
                using (MainForm form = Ui.Open(root, "Updates"))
                    Assert.Equal(new[] { "Configure the repository first." }, Ui.Messages(() => Ui.Click(form, "Open GitHub Releases")));
                // The unclosed element makes the XML unreadable, so the page must show the default
                // from a new Preferences.
                root.Write(Path.Combine("launcher", "data", "preferences.xml"), "<Preferences><Repository>");
                Assert.Equal(new Preferences().Repository, Repository(root));
            }
        }
    }
}
