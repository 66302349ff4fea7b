/*
 * Exercises Storage.Backup and Storage.Restore on a save folder inside a temp root, and the Saves
 * page that lists the slots. Restore is fed ZIPs with bad paths, unknown files, wrong sizes and
 * duplicate entries. Each refusal must leave every file under the root byte-for-byte as it was.
 * Backup must refuse an empty save folder and one that contains a symbolic link, and must leave no
 * archive behind.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace TelbeDex.Tests
{
    public class SavesTests
    {
        static string Zip(TempRoot root, params Tuple<string, byte[]>[] entries)
        {
            // Every call writes to root/import.zip; each test builds only one archive.
            string path = root["import.zip"];
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
                foreach (var e in entries)
                    using (var s = zip.CreateEntry(e.Item1).Open()) s.Write(e.Item2, 0, e.Item2.Length);
            return path;
        }

        static Tuple<string, byte[]> E(string name, byte[] data) { return Tuple.Create(name, data); }

        /// <summary>
        /// Joins each file's full path and its Base64 contents in sorted path order, so any added,
        /// removed or changed file under folder changes the string.
        /// </summary>
        static string Snapshot(string folder)
        {
            return string.Join("|", Directory.GetFiles(folder, "*", SearchOption.AllDirectories).OrderBy(f => f)
                .Select(f => f + ":" + Convert.ToBase64String(File.ReadAllBytes(f))));
        }

        [Fact]
        public void Backup_then_restore_brings_the_saves_back_and_the_page_lists_them()
        {
            using (var root = new TempRoot())
            {
                byte[] slot = TempRoot.Slot("AB");
                string file = root.Write(Path.Combine(root.Saves, "slot1", "slot.bin"), slot);
                root.Write(Path.Combine(root.Saves, "slot1", "savemeta.xbx"), "meta");
                string zip = Storage.Backup(root.Saves, root.Backups);

                // After the backup, slot1 is zeroed, its savemeta.xbx is removed and a new slot2
                // is added, so the restore has something to bring back.
                File.WriteAllBytes(file, new byte[53268]);
                File.Delete(Path.Combine(root.Saves, "slot1", "savemeta.xbx"));
                root.Write(Path.Combine(root.Saves, "slot2", "slot.bin"), TempRoot.Slot("CD"));
                Storage.Restore(zip, root.Saves, root.Backups);

                Assert.Equal(slot, File.ReadAllBytes(file));
                Assert.Equal("meta", File.ReadAllText(Path.Combine(root.Saves, "slot1", "savemeta.xbx")));
                // slot2 is not in the archive yet still exists, so Restore does not delete files
                // the backup lacks.
                Assert.True(File.Exists(Path.Combine(root.Saves, "slot2", "slot.bin")));
                // One zip comes from Backup; the second shows that Restore also writes an archive
                // into the backups folder.
                Assert.Equal(2, Directory.GetFiles(root.Backups, "PRIVETIA-saves-*.zip").Length);
                Assert.Empty(Directory.GetDirectories(root.Backups));

                using (MainForm form = Ui.Open(root, "Saves"))
                {
                    // Each list line is cut at its last separator, which keeps the slot folder and
                    // the id read from the start of slot.bin.
                    var items = Ui.One<ListBox>(form).Items.Cast<string>().Select(i => i.Substring(0, i.LastIndexOf("   •   "))).OrderBy(i => i);
                    Assert.Equal(new[] { "slot1   •   AB", "slot2   •   CD" }, items);
                }
            }
        }

        [Fact]
        public void Restore_refuses_an_entry_that_leaves_the_save_folder()
        {
            using (var root = new TempRoot())
            {
                root.Write(Path.Combine(root.Saves, "slot1", "slot.bin"), TempRoot.Slot("AB"));
                // The valid entry comes first, so an unchanged snapshot shows it was not written
                // before the bad entry was found.
                string zip = Zip(root, E("slot1/slot.bin", TempRoot.Slot("OK")), E("../../slot.bin", TempRoot.Slot("EV")));
                string before = Snapshot(root.Root);

                var e = Assert.Throws<IOException>(() => Storage.Restore(zip, root.Saves, root.Backups));
                Assert.Equal("Archive path leaves the save folder.", e.Message);
                Assert.Equal(before, Snapshot(root.Root));
            }
        }

        /// <summary>
        /// Each row gives an entry name, the expected message and the entry size. The first row
        /// resolves to a sibling folder whose name begins with the save folder's name, so a plain
        /// string-prefix check would let it through. Absolute paths count as invalid, and 100 bytes
        /// is a wrong slot.bin size. An archive holding only savemeta.xbx contains no save.
        /// SLOT2/SLOT.BIN collides with slot2/slot.bin, so names are compared without regard to
        /// case.
        /// </summary>
        public static TheoryData<string, string, int> Refused = new TheoryData<string, string, int>
        {
            { "../57520001x/slot.bin", "Archive path leaves the save folder.", 53268 },
            { "/tmp/slot.bin", "Invalid archive path.", 53268 },
            { "C:/slot.bin", "Invalid archive path.", 53268 },
            { "slot1/evil.dll", "Unexpected save file: evil.dll", 4 },
            { "slot1/slot.bin", "Unexpected slot.bin format.", 100 },
            { "slot1/savemeta.xbx", "No Justice League Heroes save was found in this ZIP.", 4 },
            { "SLOT2/SLOT.BIN", "Duplicate file in backup.", 53268 },
        };

        [Theory]
        [MemberData(nameof(Refused))]
        public void Restore_checks_every_entry_before_it_changes_anything(string name, string message, int size)
        {
            using (var root = new TempRoot())
            {
                root.Write(Path.Combine(root.Saves, "slot1", "slot.bin"), TempRoot.Slot("AB"));
                var entries = new[] { E(name, new byte[size]) };
                // For the duplicate row, a valid lower-case slot2 entry goes first, so the
                // upper-case entry is the repeat.
                if (name.StartsWith("SLOT2")) entries = new[] { E("slot2/slot.bin", TempRoot.Slot("CD")), entries[0] };
                string zip = Zip(root, entries);
                string before = Snapshot(root.Root);

                Assert.Equal(message, Assert.Throws<IOException>(() => Storage.Restore(zip, root.Saves, root.Backups)).Message);
                // Nothing under the root may change, so no backup may be written before the
                // refusal either.
                Assert.Equal(before, Snapshot(root.Root));
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Backup_refuses_a_save_folder_without_slots_or_with_a_link(bool link)
        {
            using (var root = new TempRoot())
            {
                string expected = "No game saves were found.";
                // The save folder exists but holds no slots.
                Directory.CreateDirectory(root.Saves);
                if (link)
                {
                    root.Write(Path.Combine(root.Saves, "slot1", "slot.bin"), TempRoot.Slot("AB"));
                    root.Write(Path.Combine("elsewhere", "slot.bin"), TempRoot.Slot("EV"));
                    // ln -s makes slot9 a symbolic link to a folder outside the saves; this needs
                    // a Unix ln on the path.
                    System.Diagnostics.Process.Start("ln", "-s \"" + root["elsewhere"] + "\" \"" + Path.Combine(root.Saves, "slot9") + "\"").WaitForExit();
                    expected = "Linked save folders are not supported.";
                }
                Assert.Equal(expected, Assert.Throws<IOException>(() => Storage.Backup(root.Saves, root.Backups)).Message);
                // Either no backups folder was created, or it holds no files.
                Assert.False(Directory.Exists(root.Backups) && Directory.GetFiles(root.Backups).Any());
            }
        }
    }
}
