/*
 * Checks and rebuilds the launcher's interface resources. UiPatches.Install decodes every listed
 * patch against a game dump's resource files before it writes anything, then rewrites only outputs
 * whose content differs, going through a temporary file. Decode checks each named source against a
 * stored SHA-256, joins the sources into one input buffer, and replays deflate-compressed copy and
 * literal commands into an output whose hash must also match. SelfTest.Run puts the Storage save,
 * restore and settings routines through their paces in a throwaway folder, then calls
 * VerifyForTest to compare a fresh reconstruction with the shipped UI files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace TelbeDex {
    internal static class SelfTest {
        /// <summary>
        /// Any failed check throws, which aborts the run before the pass marker is written.
        /// </summary>
        public static void Run(string root) {
            // Each run gets a unique folder so repeated runs never collide; the finally block
            // deletes it, while self-test.txt is written outside it and survives.
            var temp = Path.Combine(root, "analysis", "launcher", "self-test-" + Guid.NewGuid().ToString("N"));
            string save = Path.Combine(temp, "saves"), backups = Path.Combine(temp, "backups");
            Directory.CreateDirectory(Path.Combine(save, "slot1"));
            try {
                byte[] data = new byte[53268];
                Encoding.ASCII.GetBytes("e6l1").CopyTo(data, 0);
                string file = Path.Combine(save, "slot1", "slot.bin");
                File.WriteAllBytes(file, data);
                string zip = Storage.Backup(save, backups);
                // Overwriting with zeros means the byte comparison below can only succeed if
                // Restore really brings back the marked data.
                File.WriteAllBytes(file, new byte[53268]);
                Storage.Restore(zip, save, backups);
                if (!File.ReadAllBytes(file).SequenceEqual(data)) throw new Exception("Restore roundtrip failed");
                // Two archives are required: the explicit backup, plus one the test expects
                // Restore to create before overwriting.
                if (Directory.GetFiles(backups, "*.zip").Length < 2) throw new Exception("Pre-restore backup missing");
                string bad = Path.Combine(temp, "bad.zip");
                using (var archive = ZipFile.Open(bad, ZipArchiveMode.Create)) {
                    // The entry name climbs out of the save folder; Restore must refuse it with an
                    // IOException, and any other exception type escapes and fails the run.
                    var entry = archive.CreateEntry("../slot.bin");
                    using (var stream = entry.Open()) stream.Write(data, 0, data.Length);
                }
                bool rejected = false;
                try { Storage.Restore(bad, save, backups); } catch (IOException) { rejected = true; }
                if (!rejected) throw new Exception("Unsafe ZIP accepted");
                string settingsFile = Path.Combine(temp, "settings.toml");
                string rootSettings = "display_mode = \"windowed\"\nfps_cap = 60\nvsync = true\nbutton_layout = 4\nlanguage = 5\n";
                string other = "[other]\nwidth = 99\nheight = 77\n";
                // Root width and height carry an inline comment, followed by other root keys and
                // an [other] table whose width and height must never be edited.
                File.WriteAllText(settingsFile, "width = 1280 # keep comment\nheight = 720\n" + rootSettings + other);
                // Indexes 0 to 3 are each saved and read back, and every time the unrelated text,
                // including the comment, must still appear verbatim.
                for (int index = 0; index < 4; index++) {
                    Storage.SaveResolution(settingsFile, index, backups, null);
                    if (Storage.ReadResolution(settingsFile) != index) throw new Exception("Resolution roundtrip failed");
                    string text = File.ReadAllText(settingsFile);
                    if (!text.Contains(rootSettings) || !text.Contains(other) || !text.Contains("# keep comment")) throw new Exception("Unrelated settings changed");
                }
                // With no root width or height, the table check below only passes if the keys are
                // inserted before [other] instead of landing inside it.
                File.WriteAllText(settingsFile, rootSettings + other);
                Storage.SaveResolution(settingsFile, 2, backups, null);
                if (Storage.ReadResolution(settingsFile) != 2 || !File.ReadAllText(settingsFile).Contains(other)) throw new Exception("Missing root resolution failed");
                // ReadDisplayMode returns an index into DisplayModes, so the saved name is
                // recovered by indexing back into that array.
                foreach (var modeName in Storage.DisplayModes) {
                    Storage.SaveResolution(settingsFile, 3, backups, modeName);
                    if (Storage.DisplayModes[Storage.ReadDisplayMode(settingsFile)] != modeName || !File.ReadAllText(settingsFile).Contains(other)) throw new Exception("Screen mode roundtrip failed");
                }
                // The file has no display_mode key at all; the test expects "borderless" to come
                // back as index 1.
                File.WriteAllText(settingsFile, "fps_cap = 60\n" + other);
                Storage.SaveResolution(settingsFile, 1, backups, "borderless");
                if (Storage.ReadDisplayMode(settingsFile) != 1 || !File.ReadAllText(settingsFile).Contains(other)) throw new Exception("Missing root screen mode failed");
                // This snapshot proves that a rejected mode leaves the file byte-for-byte
                // unchanged.
                string beforeInvalid = File.ReadAllText(settingsFile);
                bool modeRejected = false;
                try { Storage.SaveResolution(settingsFile, 1, backups, "invalid"); } catch (IOException) { modeRejected = true; }
                if (!modeRejected || File.ReadAllText(settingsFile) != beforeInvalid) throw new Exception("Invalid screen mode accepted");
                UiPatches.VerifyForTest(root, temp);
                Storage.ValidateDump(Path.Combine(root, "host", "assets"));
                File.WriteAllText(Path.Combine(root, "analysis", "launcher", "self-test.txt"), "PASS: save roundtrip; automatic backup before restore; ZIP traversal rejection; supported dump validation; all four resolutions; all three screen modes; invalid mode rejection; unrelated TOML preservation; root insertion before tables.\n");
            } finally {
                Directory.Delete(temp, true);
            }
        }
    }

    internal static class UiPatches {
        /// <summary>
        /// Each entry is both the patch name (plus ".jldp") and the output path under host/ui, and
        /// Install's values array follows this order.
        /// </summary>
        static readonly string[] Files = {
            "font.lmp", "frontend.lmp", "pause.lmp", "control-layouts.bin",
            "pt-BR/font.lmp", "pt-BR/gametext.lmp", "pt-BR/chartext.lmp", "pt-BR/stats.lmp"
        };

        static byte[] Hash(byte[] value) {
            using (var sha = SHA256.Create()) return sha.ComputeHash(value);
        }

        /// <summary>
        /// BinaryReader.ReadBytes returns a short array at end of stream instead of throwing, so a
        /// short read is turned into an IOException here.
        /// </summary>
        static byte[] Read(BinaryReader r, int count) {
            byte[] value = r.ReadBytes(count);
            if (value.Length != count) throw new IOException("Truncated UI patch.");
            return value;
        }

        /// <summary>
        /// Layout: the ASCII "JLD1" header, a source count, then for each source a name and its
        /// SHA-256, then the output length and SHA-256, then a deflate stream of commands.
        /// </summary>
        public static byte[] Decode(string patch, string dump) {
            using (var stream = File.OpenRead(patch))
            using (var r = new BinaryReader(stream, Encoding.UTF8)) {
                if (Encoding.ASCII.GetString(Read(r, 4)) != "JLD1") throw new IOException("Invalid UI patch format.");
                uint sourceCount = r.ReadUInt32();
                if (sourceCount < 1 || sourceCount > 8) throw new IOException("Invalid patch source count.");
                byte[] input;
                using (var source = new MemoryStream()) {
                    for (uint index = 0; index < sourceCount; index++) {
                        int nameLength = r.ReadUInt16();
                        if (nameLength < 1 || nameLength > 80) throw new IOException("Invalid patch source name.");
                        string name = Encoding.UTF8.GetString(Read(r, nameLength));
                        // A name must be a bare .lmp file name, so it can only resolve inside the
                        // dump's res folder.
                        if (name.IndexOfAny(new[] { '/', '\\', ':' }) >= 0 || name.Contains("..") || !name.EndsWith(".lmp", StringComparison.Ordinal)) throw new IOException("Unsafe patch source.");
                        byte[] expected = Read(r, 32);
                        string path = Path.Combine(dump, "res", name);
                        if (new FileInfo(path).Length > 33554432) throw new IOException("Patch source too large.");
                        byte[] value = File.ReadAllBytes(path);
                        if (!Hash(value).SequenceEqual(expected)) throw new IOException("Resource version mismatch: " + name + ". Use the supported original dump.");
                        if (source.Length + value.Length > 134217728) throw new IOException("Patch inputs too large.");
                        source.Write(value, 0, value.Length);
                    }
                    int outputLength = r.ReadInt32();
                    if (outputLength < 1 || outputLength > 33554432) throw new IOException("Invalid patch output size.");
                    byte[] expectedOutput = Read(r, 32);
                    input = source.ToArray();
                    var output = new byte[outputLength];
                    int written = 0;
                    // The remaining file bytes are decompressed in place; opcode 0 copies a range
                    // of the joined input, and opcode 1 inserts bytes carried in the patch.
                    using (var deflate = new DeflateStream(stream, CompressionMode.Decompress))
                    using (var reader = new BinaryReader(deflate)) {
                        while (written < outputLength) {
                            byte opcode = reader.ReadByte();
                            if (opcode == 0) {
                                uint offset = reader.ReadUInt32(), length = reader.ReadUInt32();
                                // The checks use long arithmetic, so they cannot overflow; for
                                // example, with a 100-byte input, offset 90 and length 20, 20 >
                                // 100 - 90 rejects the copy.
                                if (length == 0 || offset > input.Length || length > input.Length - offset || length > outputLength - written) throw new IOException("Invalid patch copy.");
                                Buffer.BlockCopy(input, (int)offset, output, written, (int)length);
                                written += (int)length;
                            } else if (opcode == 1) {
                                uint length = reader.ReadUInt32();
                                if (length == 0 || length > outputLength - written) throw new IOException("Invalid patch literal.");
                                byte[] value = Read(reader, (int)length);
                                Buffer.BlockCopy(value, 0, output, written, (int)length);
                                written += (int)length;
                            } else throw new IOException("Unknown patch operation.");
                        }
                        // Once the output is full, any byte still left in the command stream
                        // rejects the patch.
                        if (reader.BaseStream.ReadByte() != -1) throw new IOException("Trailing patch commands.");
                    }
                    if (!Hash(output).SequenceEqual(expectedOutput)) throw new IOException("UI output integrity check failed.");
                    return output;
                }
            }
        }

        /// <summary>
        /// Patches are copied into a fresh package folder, so Install writes host/ui under temp and
        /// never under the real root.
        /// </summary>
        public static void VerifyForTest(string root, string temp) {
            string release = Path.Combine(temp, "patch-install");
            Directory.CreateDirectory(Path.Combine(release, "patches", "ui"));
            foreach (string name in Files) {
                string destination = Path.Combine(release, "patches", "ui", name + ".jldp");
                Directory.CreateDirectory(Path.GetDirectoryName(destination));
                File.Copy(Path.Combine(root, "patches", "ui", name + ".jldp"), destination);
            }
            Install(release, Path.Combine(root, "host", "assets"));
            foreach (string name in Files)
                if (!File.ReadAllBytes(Path.Combine(release, "host", "ui", name)).SequenceEqual(File.ReadAllBytes(Path.Combine(root, "host", "ui", name))))
                    throw new IOException("UI reconstruction differs: " + name);
            // The second install should find every output identical and take the skip path.
            Install(release, Path.Combine(root, "host", "assets"));
            string bad = Path.Combine(temp, "bad-dump");
            Directory.CreateDirectory(Path.Combine(bad, "res"));
            // A 16-byte font.lmp with every other source absent makes Decode throw, either on the
            // hash mismatch or on a missing file.
            File.WriteAllBytes(Path.Combine(bad, "res", "font.lmp"), new byte[16]);
            bool rejected = false;
            try { Install(release, bad); } catch (IOException) { rejected = true; }
            if (!rejected) throw new IOException("Mismatched resource accepted.");
        }

        public static void Install(string root, string dump) {
            string patchDirectory = Path.Combine(root, "patches", "ui");
            if (!Directory.Exists(patchDirectory)) throw new IOException("UI patch package missing. Extract the complete release package.");
            byte[][] values = new byte[Files.Length][];
            // Every patch is decoded before any write, so a bad dump leaves existing outputs
            // untouched.
            for (int index = 0; index < Files.Length; index++) values[index] = Decode(Path.Combine(patchDirectory, Files[index] + ".jldp"), dump);
            for (int index = 0; index < Files.Length; index++) {
                string path = Path.Combine(root, "host", "ui", Files[index]);
                // An output whose hash already matches is left alone, keeping its timestamp and
                // avoiding a rewrite.
                if (File.Exists(path) && Hash(File.ReadAllBytes(path)).SequenceEqual(Hash(values[index]))) continue;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // The temporary file sits beside the target, so Replace or Move stays in one
                // directory.
                string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try {
                    File.WriteAllBytes(temporary, values[index]);
                    // File.Replace swaps in new content over an existing file, and Move is used
                    // when there is none yet.
                    if (File.Exists(path)) File.Replace(temporary, path, null); else File.Move(temporary, path);
                } finally {
                    // If the write or the swap failed, the leftover temporary file is removed.
                    if (File.Exists(temporary)) File.Delete(temporary);
                }
            }
        }
    }
}
