/*
 * Presents a fixed-size Windows Forms window that checks and prepares the extracted game folder,
 * starts the game executable with that folder passed in an environment variable, and offers pages
 * for save backups, mod folders, a release repository name and display settings. The header,
 * sidebar and footer are built once, and ShowPage clears and refills the central panel. Page and
 * PLAY buttons run through Guard, so any exception becomes a message box. A timer polls for a
 * running game process; while one exists, PLAY is disabled and Idle blocks actions that write
 * files. Program chooses the project root, then runs a self-test, prepares UI files without a
 * window, renders a page to an image, or shows the form.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace TelbeDex
{
    class MainForm : Form
    {
        /// <summary>
        /// Every other path is built from this root, so the expected layout is root/launcher/data,
        /// root/host/run, root/host/assets and root/mods.
        /// </summary>
        readonly string root;
        readonly string data;
        /// <summary>
        /// The game's save folder: the save page scans it recursively for slot.bin files, and
        /// backup and restore read and write it.
        /// </summary>
        readonly string saveRoot;
        readonly string backupRoot;
        /// <summary>
        /// Replaced only in the constructor. Pages edit its Dump and Repository values and then
        /// persist them with SavePreferences.
        /// </summary>
        Preferences prefs;
        /// <summary>
        /// Holds the last started process only so its handle can be released in Dispose. Running()
        /// detects the game by process name instead, so copies started outside the launcher also
        /// count.
        /// </summary>
        Process game;
        readonly Panel content = new Panel();
        readonly Label status = new Label();
        readonly Button play = new Button();
        /// <summary>
        /// Maps page name to sidebar button so ShowPage can highlight the active one. The keys must
        /// match the names ShowPage compares against.
        /// </summary>
        readonly Dictionary<string, Button> nav = new Dictionary<string, Button>();
        readonly Color navy = Color.FromArgb(10, 22, 37);
        readonly Color card = Color.FromArgb(18, 36, 55);
        readonly Color gold = Color.FromArgb(220, 181, 98);
        readonly Color muted = Color.FromArgb(161, 180, 200);
        /// <summary>
        /// A Windows Forms timer raises Tick on the UI thread, so RefreshStatus can update controls
        /// without marshalling.
        /// </summary>
        readonly Timer timer = new Timer();

        public MainForm(string projectRoot)
        {
            root = projectRoot;
            data = Path.Combine(root, "launcher", "data");
            saveRoot = Path.Combine(root, "host", "run", "hdd", "E", "UDATA", "57520001");
            backupRoot = Path.Combine(data, "backups");
            // Creating the data folder here lets the later File.Create of preferences.xml.tmp
            // succeed on first run. LoadPreferences copes with a missing file on its own.
            Directory.CreateDirectory(data);
            prefs = LoadPreferences();

            Text = "Justice League Heroes | Launcher";
            ClientSize = new Size(1060, 690);
            // Equal minimum and maximum sizes fix the window size, which every hard-coded control
            // position on the pages depends on.
            MinimumSize = Size;
            MaximumSize = Size;
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = navy;
            ForeColor = Color.White;
            Font = new Font("Segoe UI", 10F);
            AutoScaleMode = AutoScaleMode.Dpi;

            Panel top = new Panel { Dock = DockStyle.Top, Height = 88, BackColor = Color.FromArgb(8, 18, 31) };
            top.Controls.Add(LabelAt("JUSTICE LEAGUE", 26, 16, 600, 30, 19F, FontStyle.Bold, Color.White));
            top.Controls.Add(LabelAt("H E R O E S   /   P C   L A U N C H E R", 28, 51, 700, 20, 9F, FontStyle.Regular, gold));
            top.Controls.Add(LabelAt("LOCAL BUILD  •  PRE-RELEASE", 800, 34, 235, 25, 9F, FontStyle.Regular, muted));

            Panel sidebar = new Panel { Dock = DockStyle.Left, Width = 185, BackColor = Color.FromArgb(11, 25, 42) };
            int ny = 30;
            foreach (string n in new string[] { "Game", "Saves", "Mods", "Updates", "Settings" })
            {
                // The click lambda captures nav2, so each button opens its own page.
                string nav2 = n;
                Button nb = ButtonAt(nav2, 16, ny, 152, 44);
                nb.Click += (object sender, EventArgs e) => ShowPage(nav2);
                sidebar.Controls.Add(nb);
                nav.Add(nav2, nb);
                // The 55-pixel step is the 44-pixel button height plus an 11-pixel gap. The fifth
                // button ends at 30 + 4×55 + 44 = 294, above the tagline at 450.
                ny += 55;
            }
            sidebar.Controls.Add(LabelAt("YOUR GAME.\nYOUR PROGRESS.", 23, 450, 145, 60, 10F, FontStyle.Bold, muted));

            Panel bottom = new Panel { Dock = DockStyle.Bottom, Height = 82, BackColor = Color.FromArgb(7, 17, 29) };
            status.SetBounds(24, 22, 750, 48);
            status.ForeColor = muted;
            status.Font = new Font("Segoe UI", 9F);
            bottom.Controls.Add(status);
            play.SetBounds(835, 16, 198, 49);
            StyleButton(play);
            play.Text = "PLAY";
            play.BackColor = gold;
            play.ForeColor = navy;
            play.Font = new Font("Segoe UI", 15F, FontStyle.Bold);
            play.Click += (object sender, EventArgs e) => Guard(delegate { Play(); });
            bottom.Controls.Add(play);

            content.Dock = DockStyle.Fill;
            content.Padding = new Padding(25);
            // Windows Forms docks controls in reverse order of addition. The top and bottom bars,
            // added last, get the full width, the sidebar takes the left of what remains, and
            // content, added first, fills the rest.
            Controls.Add(content);
            Controls.Add(sidebar);
            Controls.Add(bottom);
            Controls.Add(top);

            // Polls every 1.2 seconds. Each tick enumerates processes by name.
            timer.Interval = 1200;
            timer.Tick += (object sender, EventArgs e) => RefreshStatus();
            timer.Start();
            ShowPage("Game");
            // Called once now so the status text is shown before the first timer tick.
            RefreshStatus();
        }

        /// <summary>
        /// Any failure to open or deserialize the file is swallowed and defaults are returned. A
        /// corrupt preferences file therefore resets settings instead of stopping startup, and the
        /// next save overwrites it.
        /// </summary>
        Preferences LoadPreferences()
        {
            string f = Path.Combine(data, "preferences.xml");
            try
            {
                if (File.Exists(f))
                {
                    using (FileStream s = File.OpenRead(f))
                    {
                        return (Preferences)new XmlSerializer(typeof(Preferences)).Deserialize(s);
                    }
                }
            }
            catch
            {
 
            }
            return new Preferences();
        }

        /// <summary>
        /// Mirrors the chosen folder into host/run/dump-path.txt as UTF-8 without a byte order
        /// mark. An empty or whitespace path writes nothing, so an existing file is left as it is.
        /// </summary>
        void SaveDumpPath()
        {
            if (string.IsNullOrWhiteSpace(prefs.Dump)) return;
            string dumpFile = Path.Combine(root, "host", "run", "dump-path.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(dumpFile));
            File.WriteAllText(dumpFile + ".tmp", prefs.Dump, new UTF8Encoding(false));
            // Writing to .tmp first means the target never holds a partial path. File.Replace
            // needs an existing destination, so the first write moves the temp file into place
            // instead.
            if (File.Exists(dumpFile)) File.Replace(dumpFile + ".tmp", dumpFile, null); else File.Move(dumpFile + ".tmp", dumpFile);
        }

        /// <summary>
        /// The dump path file is written first. If serialization throws, the exception leaves
        /// before the copy, so the previous preferences.xml stays intact and the error reaches
        /// Guard.
        /// </summary>
        void SavePreferences()
        {
            SaveDumpPath();
            string f = Path.Combine(data, "preferences.xml");
            using (FileStream s = File.Create(f + ".tmp"))
            {
                new XmlSerializer(typeof(Preferences)).Serialize(s, prefs);
            }
            File.Copy(f + ".tmp", f, true); File.Delete(f + ".tmp");
        }

        /// <summary>
        /// When no folder has been chosen, falls back to host/assets under the root, so validation
        /// and launch always have a path to check.
        /// </summary>
        string Dump { get { return string.IsNullOrWhiteSpace(prefs.Dump) ? Path.Combine(root, "host", "assets") : prefs.Dump; } }

        /// <summary>
        /// Matches by process name only. It disposes the first match and returns true; with no
        /// match it returns false.
        /// </summary>
        bool Running() { foreach (Process p in Process.GetProcessesByName("JusticeLeagueHeroes")) { p.Dispose(); return true; } return false; }

        void RefreshStatus()
        {
            bool running = Running();
            play.Enabled = !running;
            status.Text = running ? "Game is running. Close it before restoring saves or changing settings." : "Xbox dump: " + Dump + "\nChoose resolution in Settings. Controls and language remain in the game's Options menu.";
        }

        /// <summary>
        /// Catches every exception, including the IOExceptions this form throws as user messages.
        /// The action stops at the throw, so later steps such as saving preferences are skipped.
        /// </summary>
        void Guard(Action a)
        {
            try { a(); }
            catch (Exception e) { MessageBox.Show(this, e.Message, "Launcher", MessageBoxButtons.OK, MessageBoxIcon.Information); }
        }

        /// <summary>
        /// Used as the first step of actions that write saves, settings or game files. The
        /// IOException text is what Guard shows.
        /// </summary>
        void Idle() { if (Running()) throw new IOException("Close the game before continuing."); }

        Label LabelAt(string text, int x, int y, int w, int h, float size, FontStyle style, Color color)
        {
            return new Label { Text = text, Left = x, Top = y, Width = w, Height = h, Font = new Font("Segoe UI", size, style), ForeColor = color, BackColor = Color.Transparent };
        }

        void StyleButton(Button b)
        {
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderColor = Color.FromArgb(48, 76, 104);
            b.BackColor = card;
            b.ForeColor = Color.White;
            b.Cursor = Cursors.Hand;
        }

        Button ButtonAt(string text, int x, int y, int w, int h)
        {
            Button b = new Button { Text = text, Left = x, Top = y, Width = w, Height = h };
            StyleButton(b);
            return b;
        }

        /// <summary>
        /// Page buttons live in content, so the next ShowPage removes them. Their clicks go through
        /// Guard.
        /// </summary>
        void AddButton(string text, int x, int y, int w, Action a)
        {
            Button b = ButtonAt(text, x, y, w, 38);
            b.Click += (object s, EventArgs e) => Guard(a);
            content.Controls.Add(b);
        }

        /// <summary>
        /// Title and description sit at fixed positions, and pages place their own controls from y
        /// = 148 downward.
        /// </summary>
        void TextBlock(string title, string text)
        {
            content.Controls.Add(LabelAt(title, 26, 22, 780, 42, 23F, FontStyle.Bold, Color.White));
            content.Controls.Add(LabelAt(text, 28, 76, 775, 64, 10F, FontStyle.Regular, muted));
        }

        /// <summary>
        /// Public so Main can render a chosen page. Any unrecognised name, for example "Help",
        /// shows the Settings page, while no sidebar button is highlighted.
        /// </summary>
        public void ShowPage(string name)
        {
            List<Font> fonts = new List<Font>();
            CollectFonts(content, fonts);
            Control[] old = new Control[content.Controls.Count];
            content.Controls.CopyTo(old, 0);
            content.Controls.Clear();
            MethodInvoker release = delegate { foreach (Control c in old) c.Dispose(); foreach (Font f in fonts) f.Dispose(); };
            if (IsHandleCreated) BeginInvoke(release); else release();
            foreach (KeyValuePair<string, Button> kv in nav) kv.Value.BackColor = kv.Key == name ? Color.FromArgb(31, 61, 88) : card;
            if (name == "Game") GamePage();
            else if (name == "Saves") SavePage();
            else if (name == "Mods") ModsPage();
            else if (name == "Updates") UpdatesPage();
            else SettingsPage();
        }

        void CollectFonts(Control parent, List<Font> fonts)
        {
            foreach (Control c in parent.Controls)
            {
                if (!ReferenceEquals(c.Font, parent.Font)) fonts.Add(c.Font);
                CollectFonts(c, fonts);
            }
        }

        void GamePage()
        {
            Panel hero = new HeroPanel { Left = 25, Top = 25, Width = 822, Height = 265 };
            hero.Controls.Add(LabelAt("RETURN TO THE LEAGUE", 25, 28, 480, 24, 10F, FontStyle.Bold, gold));
            hero.Controls.Add(LabelAt("JUSTICE LEAGUE\nHEROES", 23, 67, 540, 115, 32F, FontStyle.Bold, Color.White));
            hero.Controls.Add(LabelAt("Your Xbox adventure. Ready for Windows.", 26, 214, 530, 28, 11F, FontStyle.Regular, muted));
            content.Controls.Add(hero);
            content.Controls.Add(LabelAt("READY FOR YOUR NEXT MISSION", 28, 313, 730, 30, 14F, FontStyle.Bold, Color.White));
            content.Controls.Add(LabelAt("720p  /  1080p  /  1440p  /  4K\nChoose resolution in launcher Settings or in the game's Options menu.", 29, 355, 750, 65, 11F, FontStyle.Regular, muted));
            AddButton("Select Xbox dump", 29, 437, 200, SelectDump);            AddButton("Manage saves", 245, 437, 180, delegate { ShowPage("Saves"); });            AddButton("Resolution settings", 441, 437, 205, delegate { ShowPage("Settings"); });
        }

        /// <summary>
        /// Order matters: validation and UI patch installation must succeed before the folder is
        /// stored. If either throws, prefs and both files on disk stay unchanged. The dialog opens
        /// at the current Dump path.
        /// </summary>
        void SelectDump()
        {
            Idle();
            using (FolderBrowserDialog dialog = new FolderBrowserDialog { Description = "Select the extracted Xbox game folder (default.xbe + res)", SelectedPath = Dump })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                Storage.ValidateDump(dialog.SelectedPath);
                UiPatches.Install(root, dialog.SelectedPath);
                prefs.Dump = dialog.SelectedPath;
                SavePreferences();
                RefreshStatus();
                MessageBox.Show(this, "Dump validated and PC improvements prepared. Original game files remain unchanged.", "Xbox dump");
            }
        }

        /// <summary>
        /// Idle stops a second instance. The folder is revalidated and patches reinstalled on every
        /// launch, and dump-path.txt is rewritten so the game sees the current choice.
        /// </summary>
        void Play()
        {
            Idle();
            Storage.ValidateDump(Dump);
            string exe = Path.Combine(root, "host", "run", "JusticeLeagueHeroes.exe");
            if (!File.Exists(exe)) throw new IOException("The game executable is missing. Build the game first.");
            UiPatches.Install(root, Dump);
            SaveDumpPath();
            // UseShellExecute must be false for EnvironmentVariables to take effect. The child
            // starts with a copy of the launcher's own environment, which is why inherited
            // variables are removed below.
            ProcessStartInfo info = new ProcessStartInfo(exe) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe) };
            // Passes the same folder that was just validated and patched.
            info.EnvironmentVariables["PRIVETIA_ASSET_DIR"] = Dump;
            // Never pass developer testing hooks from the public launcher.
            string[] testVariables = new string[] { "PRIVETIA_PAD_COMMAND_FILE", "PRIVETIA_TEST_INPUT", "PRIVETIA_MAX_LEVEL", "PRIVETIA_TRACE_AUDIO", "PRIVETIA_TRACE_CONTROLS", "XBE_VERBOSE", "XBE_PERF" };
            foreach (string name in testVariables) info.EnvironmentVariables.Remove(name);
            if (game != null) game.Dispose();
            game = Process.Start(info);
            // Disables PLAY immediately instead of waiting for the next timer tick.
            RefreshStatus();
        }

        void SavePage()
        {
            TextBlock("Your saves", "Back up your progress before trying a new build. Restoring creates a backup first and preserves unrelated save slots.");
            ListBox list = new ListBox { Left = 28, Top = 148, Width = 774, Height = 193, BackColor = card, ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle };
            content.Controls.Add(list);
            if (Directory.Exists(saveRoot))
            {
                // One list entry per slot.bin anywhere below saveRoot. Each entry shows its parent
                // folder name, the file's first eight bytes as ASCII with trailing NULs trimmed,
                // and its last-write time. A header of "AB" followed by six zero bytes shows as
                // "AB".
                foreach (string file in Directory.GetFiles(saveRoot, "slot.bin", SearchOption.AllDirectories))
                {
                    byte[] head = new byte[8]; using (FileStream fs = File.OpenRead(file)) fs.Read(head, 0, 8);
                    string id = Encoding.ASCII.GetString(head).TrimEnd('\0');
                    list.Items.Add(Path.GetFileName(Path.GetDirectoryName(file)) + "   •   " + id + "   •   " + File.GetLastWriteTime(file).ToString("g"));
                }
            }
            // Adds a placeholder line so an empty folder, or a missing one, shows a message
            // instead of a blank list.
            if (list.Items.Count == 0) list.Items.Add("No saves found yet. Start a new game to create one.");
            // Idle runs first so the save files are not read while the game may be writing them.
            // The path Storage.Backup returns is shown to the user.
            AddButton("Create backup", 28, 363, 180, delegate { Idle(); string path = Storage.Backup(saveRoot, backupRoot); MessageBox.Show(this, "Backup created:\n" + path, "Saves"); });
            AddButton("Restore / import ZIP", 224, 363, 215, delegate
            {
                // The running-game check happens before the file dialog opens.
                Idle();
                using (OpenFileDialog dialog = new OpenFileDialog { Filter = "PRIVETIA save backups (*.zip)|*.zip", InitialDirectory = backupRoot })
                {
                    if (dialog.ShowDialog(this) != DialogResult.OK) return;
                    DialogResult r = MessageBox.Show(this, "Restore this backup? Matching save files will be replaced. A backup of current saves will be created first.", "Restore saves", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                    if (r != DialogResult.Yes) return;
                    // Reloading the page rescans saveRoot, so the list shows the restored slots.
                    Storage.Restore(dialog.FileName, saveRoot, backupRoot); ShowPage("Saves"); MessageBox.Show(this, "Save backup restored.", "Saves");
                }
            });
            // Process.Start on a folder path opens it through the shell. The folder is created
            // first so the call has something to open.
            AddButton("Open backups folder", 455, 363, 210, delegate { Directory.CreateDirectory(backupRoot); Process.Start(backupRoot); });
            content.Controls.Add(LabelAt("To export a backup, copy its ZIP from the backups folder.\nOriginal game files and Windows settings are never included.", 29, 427, 770, 55, 10F, FontStyle.Regular, muted));
        }

        void ModsPage()
        {
            TextBlock("Mods", "Local mod library. The mod loading system is not implemented in this first launcher build.");
            string dir = Path.Combine(root, "mods");
            ListBox list = new ListBox { Left = 28, Top = 148, Width = 774, Height = 230, BackColor = card, ForeColor = Color.White };
            content.Controls.Add(list);
            if (Directory.Exists(dir))
                foreach (string entry in Directory.GetDirectories(dir)) list.Items.Add(Path.GetFileName(entry) + "  —  not loaded");
            if (list.Items.Count == 0) list.Items.Add("No local mod folders.");
            AddButton("Open mods folder", 28, 404, 200, delegate { Directory.CreateDirectory(dir); Process.Start(dir); });
            content.Controls.Add(LabelAt("Folders are listed for organization only. Nothing is injected into the game.", 29, 461, 760, 35, 10F, FontStyle.Regular, muted));
        }

        void UpdatesPage()
        {
            TextBlock("Project updates", "Updates will come from published GitHub Releases. The repository has not been configured yet; automatic installation is not enabled.");
            content.Controls.Add(LabelAt("GITHUB REPOSITORY  (owner/repository)", 29, 158, 700, 25, 10F, FontStyle.Bold, gold));
            TextBox field = new TextBox { Left = 29, Top = 195, Width = 650, Text = prefs.Repository };
            content.Controls.Add(field);
            AddButton("Save repository", 29, 250, 190, delegate
            {
                string value = field.Text.Trim();
                // Requires exactly one slash between two names made of letters, digits,
                // underscore, dot or hyphen. "owner/repo" passes, and a pasted web address fails
                // on its colon and extra slashes. An empty value passes and clears the setting.
                if (value.Length > 0 && !System.Text.RegularExpressions.Regex.IsMatch(value, "^[A-Za-z0-9_.-]+/[A-Za-z0-9_.-]+$")) throw new IOException("Use owner/repository, without a URL.");
                prefs.Repository = value; SavePreferences();
            });
            AddButton("Open GitHub Releases", 235, 250, 230, delegate
            {
                // The check uses the saved value, not the text box, so an unsaved edit is not
                // used.
                if (string.IsNullOrWhiteSpace(prefs.Repository)) throw new IOException("Configure the repository first.");
                Process.Start("https://github.com/" + prefs.Repository + "/releases");
            });
            content.Controls.Add(LabelAt("Next step: version checks, package verification and recovery backups.\nThis prototype does not download or replace project files.", 29, 327, 770, 65, 11F, FontStyle.Regular, muted));
        }

        /// <summary>
        /// Reads the current choices from host/run/settings.toml. Storage returns list indices, and
        /// Apply writes them back.
        /// </summary>
        void SettingsPage()
        {
            TextBlock("Launcher settings", "Apply resolution and screen mode before starting the game. Controls and language are available in the game's Options menu.");
            string settings = Path.Combine(root, "host", "run", "settings.toml");
            content.Controls.Add(LabelAt("GAME RESOLUTION", 29, 148, 365, 25, 10F, FontStyle.Bold, gold));
            content.Controls.Add(LabelAt("SCREEN MODE", 414, 148, 365, 25, 10F, FontStyle.Bold, gold));
            ComboBox resolution = new ComboBox { Left = 29, Top = 182, Width = 365, DropDownStyle = ComboBoxStyle.DropDownList, ForeColor = Color.Black, BackColor = Color.White };
            resolution.Items.AddRange(Storage.ResolutionNames);
            resolution.SelectedIndex = Storage.ReadResolution(settings);
            content.Controls.Add(resolution);
            resolution.SelectedIndex = Storage.ReadResolution(settings);
            ComboBox mode = new ComboBox { Left = 414, Top = 182, Width = 365, DropDownStyle = ComboBoxStyle.DropDownList, ForeColor = Color.Black, BackColor = Color.White };
            mode.Items.AddRange(Storage.DisplayModeNames);
            mode.SelectedIndex = Storage.ReadDisplayMode(settings);
            content.Controls.Add(mode);
            mode.SelectedIndex = Storage.ReadDisplayMode(settings);
            Label feedback = LabelAt("Changes apply on the next game launch.", 185, 225, 610, 42, 10F, FontStyle.Regular, muted);
            content.Controls.Add(feedback);
            AddButton("Apply", 29, 220, 140, delegate
            {
                Idle();
                if (mode.SelectedIndex < 0) throw new IOException("Choose a screen mode.");
                // The mode index selects a value from Storage.DisplayModes, so that array must
                // stay in the same order as DisplayModeNames. Earlier settings files are kept
                // under launcher/data/settings-backups.
                Storage.SaveResolution(settings, resolution.SelectedIndex, Path.Combine(data, "settings-backups"), Storage.DisplayModes[mode.SelectedIndex]);
                feedback.Text = "Resolution and screen mode saved. Applies on the next game launch.";
                feedback.ForeColor = gold;
            });
            content.Controls.Add(LabelAt("SELECTED XBOX DUMP", 29, 280, 730, 25, 10F, FontStyle.Bold, gold));
            TextBox path = new TextBox { Left = 29, Top = 313, Width = 774, ReadOnly = true, Text = Dump };
            content.Controls.Add(path);
            // The read-only box is refreshed after SelectDump returns. If SelectDump throws, Guard
            // catches it and the box keeps its old text.
            AddButton("Choose dump folder", 29, 355, 205, delegate { SelectDump(); path.Text = Dump; });
            // Skips Idle because it only checks files and stores nothing.
            AddButton("Validate dump", 250, 355, 180, delegate { Storage.ValidateDump(Dump); MessageBox.Show(this, "Supported default.xbe and required resource files found.", "Validation"); });
            content.Controls.Add(LabelAt("SAVE LOCATION\n" + saveRoot, 29, 420, 775, 65, 10F, FontStyle.Regular, muted));
        }

        /// <summary>
        /// Disposing the Process object releases its handle only. Closing the launcher does not
        /// stop a running game.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing) { timer.Dispose(); if (game != null) game.Dispose(); }
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Also serves as a command-line tool with three modes, which are checked before the window is
    /// created.
    /// </summary>
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // BaseDirectory ends in a separator, which is trimmed so GetFileName returns the last
            // folder name. An executable inside a "launcher" folder uses its parent as the root;
            // otherwise the executable's own folder is the root.
            string root = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            if (string.Equals(Path.GetFileName(root), "launcher", StringComparison.OrdinalIgnoreCase)) root = Directory.GetParent(root).FullName;
            if (args.Length > 0 && args[0] == "--self-test")
            {
                SelfTest.Run(root);
                return;
            }
            // Usage is --prepare-ui <folder> with exactly two arguments. No Guard wraps this, so a
            // failed validation ends the process with an unhandled exception. host/run must
            // already exist for the direct write.
            if (args.Length == 2 && args[0] == "--prepare-ui")
            {
                Storage.ValidateDump(args[1]);
                UiPatches.Install(root, args[1]);
                File.WriteAllText(Path.Combine(root, "host", "run", "dump-path.txt"), args[1], new UTF8Encoding(false));
                return;
            }
            using (MainForm form = new MainForm(root))
            {
                // Usage is --render <image file> with an optional page name. DoEvents lets the
                // shown form paint before DrawToBitmap copies the whole window, and
                // Application.Run is skipped so the program ends after saving.
                if (args.Length >= 2 && args[0] == "--render")
                {
                    form.Show();
                    if (args.Length == 3) form.ShowPage(args[2]);
                    Application.DoEvents();
                    using (Bitmap bmp = new Bitmap(form.Width, form.Height)) { form.DrawToBitmap(bmp, new Rectangle(0, 0, form.Width, form.Height)); bmp.Save(args[1]); }
                    return;
                }
                Application.Run(form);
            }
        }
    }
}
