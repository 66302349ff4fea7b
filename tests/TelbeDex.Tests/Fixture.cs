// Test helpers: a throwaway root laid out as the launcher expects, form helpers, a JLD1 patch writer
// for fixtures, and a runner for TelbeDex.exe under Mono.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TelbeDex.Tests
{
    /// <summary>root/launcher, root/host/run, root/host/assets, root/mods under /tmp; deleted on Dispose.</summary>
    sealed class TempRoot : IDisposable
    {
        /// <summary>
        /// Each instance gets its own folder under the system temp path, named with a 32-digit hex
        /// GUID, so tests do not share files.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "telbedex-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Only the launcher folder is created here; host, mods and the other folders appear when a
        /// test writes into them.
        /// </summary>
        public TempRoot() { Directory.CreateDirectory(Path.Combine(Root, "launcher")); }
        /// <summary>
        /// Joins any number of parts under Root; for example, root["host", "run"] gives
        /// Root/host/run.
        /// </summary>
        public string this[params string[] parts] { get { return Path.Combine(new[] { Root }.Concat(parts).ToArray()); } }
        public string Saves { get { return this["host", "run", "hdd", "E", "UDATA", "57520001"]; } }
        public string Backups { get { return this["launcher", "data", "backups"]; } }

        public string Write(string relative, byte[] bytes)
        {
            // Path.Combine returns relative unchanged when it is already absolute, so callers can
            // also pass paths built from Saves or Backups.
            string path = Path.Combine(Root, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, bytes);
            return path;
        }
        public string Write(string relative, string text) { return Write(relative, Encoding.UTF8.GetBytes(text)); }

        public static byte[] Slot(string id)
        {
            // Each slot file is 53268 zero bytes with the ASCII id at the start; the save tests
            // treat this size as a valid slot.bin.
            byte[] data = new byte[53268];
            Encoding.ASCII.GetBytes(id).CopyTo(data, 0);
            return data;
        }

        /// <summary>A dump folder with everything ValidateDump looks for, but not the supported default.xbe.</summary>
        public void OtherDump(string folder)
        {
            // A default.xbe that is not the supported one, plus four res files, makes a dump that
            // has the expected files but fails on the xbe.
            Write(Path.Combine(folder, "default.xbe"), "not the supported xbe");
            foreach (string name in new[] { "gamedata.lmp", "frontend.lmp", "superman.lmp", "batman.lmp" })
                Write(Path.Combine(folder, "res", name), name);
        }

        /// <summary>
        /// Only IOException is swallowed, so a failed cleanup does not fail the test; other
        /// exceptions still propagate.
        /// </summary>
        public void Dispose() { try { Directory.Delete(Root, true); } catch (IOException) { } }
    }

    static class Ui
    {
        public static MainForm Open(TempRoot root, string page)
        {
            var form = new MainForm(root.Root);
            form.Show();
            form.ShowPage(page);
            // DoEvents handles the messages queued by Show and ShowPage before the test inspects
            // any controls.
            Application.DoEvents();
            return form;
        }

        public static IEnumerable<Control> All(Control parent)
        {
            // Depth-first: each control is yielded before its own children.
            foreach (Control c in parent.Controls)
            {
                yield return c;
                foreach (Control d in All(c)) yield return d;
            }
        }

        /// <summary>
        /// Single throws unless the form holds exactly one control of type T.
        /// </summary>
        public static T One<T>(Control parent) where T : Control { return All(parent).OfType<T>().Single(); }

        /// <summary>
        /// Exactly one button must have this exact text; PerformClick raises its Click handler.
        /// </summary>
        public static void Click(Control parent, string text) { All(parent).OfType<Button>().Single(b => b.Text == text).PerformClick(); }

        /// <summary>Runs action, closing every message box it opens; returns their texts.</summary>
        public static List<string> Messages(Action action)
        {
            var seen = new List<string>();
            // Forms that are already open, such as the main form, are recorded so that only
            // windows opened by action get closed.
            var before = Application.OpenForms.Cast<Form>().ToList();
            // A WinForms Timer ticks on the UI thread, and it can still fire while action waits in
            // a modal dialog, because the modal loop keeps pumping messages.
            using (var timer = new Timer { Interval = 100 })
            {
                timer.Tick += (s, e) =>
                {
                    // ToList copies the new forms first, because closing them changes
                    // Application.OpenForms during the loop.
                    foreach (Form f in Application.OpenForms.Cast<Form>().Except(before).ToList())
                    {
                        // When the form type has a non-public msgbox_text field, its value is used
                        // as the message; any other form reports its title.
                        FieldInfo text = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                        seen.Add(text != null ? (string)text.GetValue(f) : f.Text);
                        f.Close();
                    }
                };
                timer.Start();
                action();
            }
            // An empty list means no dialog appeared while action ran.
            return seen;
        }
    }

    /// <summary>Writes patches in the JLD1 layout UiPatches.Decode reads.</summary>
    static class Jld1
    {
        public static byte[] Sha(byte[] value) { using (var sha = SHA256.Create()) return sha.ComputeHash(value); }

        /// <summary>
        /// A copy command is opcode 0, then a 4-byte offset and a 4-byte length into the source. A
        /// literal is opcode 1, a 4-byte length and then the bytes. All numbers are in
        /// BitConverter's machine byte order.
        /// </summary>
        public static byte[] Copy(uint offset, uint length) { return new byte[] { 0 }.Concat(BitConverter.GetBytes(offset)).Concat(BitConverter.GetBytes(length)).ToArray(); }
        public static byte[] Literal(byte[] value) { return new byte[] { 1 }.Concat(BitConverter.GetBytes((uint)value.Length)).Concat(value).ToArray(); }

        public static void Write(string path, string[] names, byte[][] sources, byte[] output, byte[] commands)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var file = File.Create(path))
            {
                var w = new BinaryWriter(file, Encoding.UTF8);
                // Header: the ASCII magic JLD1 and a uint source count, then for each source a
                // ushort name length, the UTF-8 name and the 32-byte SHA-256 of its bytes.
                w.Write(Encoding.ASCII.GetBytes("JLD1"));
                w.Write((uint)names.Length);
                for (int i = 0; i < names.Length; i++)
                {
                    byte[] name = Encoding.UTF8.GetBytes(names[i]);
                    w.Write((ushort)name.Length); w.Write(name); w.Write(Sha(sources[i]));
                }
                // output.Length is an int, so the output size is written as a signed 4-byte value,
                // followed by the SHA-256 of the output.
                w.Write(output.Length);
                w.Write(Sha(output));
                // Flush makes sure the header reaches the file before the deflate stream writes
                // after it; leaveOpen leaves closing the file to the outer using.
                w.Flush();
                using (var deflate = new DeflateStream(file, CompressionMode.Compress, true)) deflate.Write(commands, 0, commands.Length);
            }
        }

        /// <summary>
        /// There are eight outputs, four of them under pt-BR; those patch files keep the subfolder,
        /// e.g. patches/ui/pt-BR/font.lmp.jldp.
        /// </summary>
        public static readonly string[] Outputs = { "font.lmp", "frontend.lmp", "pause.lmp", "control-layouts.bin", "pt-BR/font.lmp", "pt-BR/gametext.lmp", "pt-BR/chartext.lmp", "pt-BR/stats.lmp" };

        /// <summary>
        /// root/patches/ui holds the eight patches, each built from dump/res/frontend.lmp; with reference,
        /// root/host/ui holds the outputs they must give.
        /// </summary>
        public static void Package(TempRoot root, string dump, bool reference)
        {
            // The source is 32 ASCII bytes, and every output starts with its first 8.
            byte[] source = Encoding.ASCII.GetBytes("FRONTEND-SOURCE-BYTES-0123456789");
            root.Write(Path.Combine(dump, "res", "frontend.lmp"), source);
            foreach (string name in Outputs)
            {
                byte[] tail = Encoding.UTF8.GetBytes("+" + name);
                // For font.lmp the output is FRONTEND+font.lmp, 17 bytes in all, built by Copy(0,
                // 8) followed by Literal("+font.lmp").
                byte[] output = source.Take(8).Concat(tail).ToArray();
                Write(root["patches", "ui", name + ".jldp"], new[] { "frontend.lmp" }, new[] { source }, output, Copy(0, 8).Concat(Literal(tail)).ToArray());
                if (reference) root.Write(Path.Combine("host", "ui", name), output);
            }
        }
    }

    static class Exe
    {
        /// <summary>Runs a copy of TelbeDex.exe from root/launcher under Mono; returns the exit code and stderr.</summary>
        public static int Run(TempRoot root, out string error, params string[] args)
        {
            string exe = root["launcher", "TelbeDex.exe"];
            // The assembly that defines MainForm is copied into root/launcher, replacing any
            // earlier copy, so the run starts from inside the temp root.
            File.Copy(typeof(MainForm).Assembly.Location, exe, true);
            // Each argument is wrapped in double quotes, so a path with spaces stays one argument.
            var info = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
            };
            using (Process p = Process.Start(info))
            {
                // Standard output is drained in the background, so a full pipe cannot stall the
                // child while stderr is read to its end.
                p.StandardOutput.ReadToEndAsync();
                error = p.StandardError.ReadToEnd();
                // The child gets two minutes to finish; a timeout fails the test instead of
                // hanging it.
                Assert.True(p.WaitForExit(120000), "TelbeDex.exe did not finish");
                return p.ExitCode;
            }
        }
    }
}
