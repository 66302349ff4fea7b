/*
 * Shows a borderless settings dialog for resolution, language, sound and display mode. It applies
 * the chosen settings by launching elevated regedit imports of .reg files from the Scripts folder
 * beside the executable. The constructor builds the controls, fills the two lists and then
 * restores the last choice from Updates\settings2.ini; the lists must already hold their items
 * when the saved values are selected. Saving runs four imports in a fixed order and writes the
 * same choices back to the INI file. It then shows a pulsing overlay, and a one-second timer
 * closes the form. Windows Forms timers drive the title glow, the overlay pulse and the close, all
 * on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Ionic.Zlib;

namespace GameLauncher
{
    /// <summary>
    /// Dialog whose state lives in the fields below and in the INI file; after a successful save it
    /// closes itself.
    /// </summary>
    public class ConfigForm : Form
    {
        #region Campos
        private Panel topPanel;
        private Button btnClose;
        private Label lblTitle;
        private ComboBox cboResolution;
        private ComboBox cboLanguage;
        private RadioButton rdoFullscreen;
        private RadioButton rdoWindowed;
        private Button btnSave;
        private Button btnReset;
        private System.Windows.Forms.Timer titleEffectTimer;
        /// <summary>
        /// Phase counter for the title glow, kept in 0..99 by TitleEffect_Tick.
        /// </summary>
        private int titleColorStep = 0;
        private RadioButton rdoSoundOn;
        private RadioButton rdoSoundOff;
        private Panel saveOverlay;
        private Label lblSaving;
        private System.Windows.Forms.Timer saveTimer;
        private System.Windows.Forms.Timer scaleTimer;
        private System.Windows.Forms.Timer pulseTimer;
        /// <summary>
        /// Alpha of the "Salvando..." text, moved by pulseTimer in steps of 10 between 145 and 255;
        /// fadeOut says which way it is heading.
        /// </summary>
        private int alpha = 255;
        private bool fadeOut = true;
        #endregion

        #region Construtor e Inicialização
        public ConfigForm()
        {
            // The controls must exist before the Load methods touch them. Both lists must also be
            // filled before LoadSettings, because it selects items by their text.
            InitializeComponents();
            LoadResolutions();
            LoadLanguages();
            LoadSettings();
        }

        private void InitializeComponents()
        {
            this.FormBorderStyle = FormBorderStyle.None;
            this.Width = 400;
            this.Height = 400;
            this.StartPosition = FormStartPosition.CenterParent;
            this.BackColor = Color.FromArgb(25, 29, 40);

            // Painel de título personalizado
            topPanel = new Panel
            {
                Height = 30,
                Dock = DockStyle.Top,
                BackColor = Color.FromArgb(30, 34, 45)
            };
            // With no system border, dragging this strip is the only way to move the window; see
            // TopPanel_MouseDown.
            topPanel.MouseDown += TopPanel_MouseDown;

            lblTitle = new Label
            {
                Text = "Configurações",
                Location = new Point(30, 0),
                Size = new Size(this.Width - 60, 30),
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Color.Silver,
                Font = new Font("Segoe UI", 12, FontStyle.Bold),
                BackColor = Color.Transparent
            };

            // Configuração do timer para efeito de glow no título.
            titleEffectTimer = new System.Windows.Forms.Timer
            {
                Interval = 30
            };
            // The grey of the title is recomputed every 30 ms, about 33 steps per second.
            titleEffectTimer.Tick += TitleEffect_Tick;
            titleEffectTimer.Start();

            // Botão fechar
            btnClose = new Button
            {
                Size = new Size(30, 30),
                Location = new Point(this.Width - 30, 0),
                FlatStyle = FlatStyle.Flat,
                Text = "×",
                Font = new Font("Arial", 15),
                ForeColor = Color.White,
                Cursor = Cursors.Hand
            };
            btnClose.FlatAppearance.BorderSize = 0;
            // Closing here writes nothing and applies no .reg file, so unsaved choices are
            // dropped.
            btnClose.Click += (s, e) => this.Close();
            btnClose.MouseEnter += (s, e) => btnClose.BackColor = Color.Red;
            btnClose.MouseLeave += (s, e) => btnClose.BackColor = Color.Transparent;
            btnClose.BringToFront();
            topPanel.Controls.AddRange(new Control[] { lblTitle, btnClose });

            // Botões principais
            btnSave = new Button
            {
                Text = "Salvar",
                Location = new Point(50, 270),
                Size = new Size(95, 30),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(0, 120, 215),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 10),
                Cursor = Cursors.Hand
            };
            btnSave.FlatAppearance.BorderSize = 0;
            btnSave.Click += BtnSave_Click;

            btnReset = new Button
            {
                Text = "Resetar",
                Location = new Point(155, 270),
                Size = new Size(95, 30),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(150, 150, 150),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 10),
                Cursor = Cursors.Hand
            };
            btnReset.FlatAppearance.BorderSize = 0;
            btnReset.Click += BtnReset_Click;

            // Painel para as opções
            var optionsPanel = new Panel
            {
                Location = new Point(50, 50),
                Size = new Size(300, 350),
                BackColor = Color.Transparent
            };

            // Resolução
            var lblRes = new Label
            {
                Text = "Resolução:",
                Location = new Point(0, 0),
                Size = new Size(300, 25),
                ForeColor = Color.Silver,
                Font = new Font("Segoe UI", 10),
                TextAlign = ContentAlignment.MiddleCenter
            };
            // DropDownList stops free typing, so the user can only pick one of the loaded strings,
            // which BtnSave_Click turns into file names.
            cboResolution = new ComboBox
            {
                Location = new Point(50, 25),
                Size = new Size(200, 25),
                DropDownStyle = ComboBoxStyle.DropDownList,
                BackColor = Color.FromArgb(30, 34, 45),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };

            // Idioma
            var lblLang = new Label
            {
                Text = "Idioma:",
                Location = new Point(0, 60),
                Size = new Size(300, 25),
                ForeColor = Color.Silver,
                Font = new Font("Segoe UI", 10),
                TextAlign = ContentAlignment.MiddleCenter
            };
            cboLanguage = new ComboBox
            {
                Location = new Point(50, 85),
                Size = new Size(200, 25),
                DropDownStyle = ComboBoxStyle.DropDownList,
                BackColor = Color.FromArgb(30, 34, 45),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };

            // Som
            var lblSound = new Label
            {
                Text = "Som do Jogo:",
                Location = new Point(0, 120),
                Size = new Size(300, 25),
                ForeColor = Color.Silver,
                Font = new Font("Segoe UI", 10),
                TextAlign = ContentAlignment.MiddleCenter
            };
            // Each radio pair sits in its own panel because WinForms auto-checks radio buttons per
            // container; in one shared container, checking sound ON would uncheck the display
            // choice.
            var soundPanel = new Panel
            {
                Location = new Point(50, 145),
                Size = new Size(200, 30),
                BackColor = Color.Transparent
            };
            rdoSoundOn = new RadioButton
            {
                Text = "ON",
                Location = new Point(25, 0),
                Size = new Size(90, 25),
                ForeColor = Color.Silver,
                Font = new Font("Segoe UI", 10),
                Checked = true
            };
            rdoSoundOff = new RadioButton
            {
                Text = "OFF",
                Location = new Point(115, 0),
                Size = new Size(70, 25),
                ForeColor = Color.Silver,
                Font = new Font("Segoe UI", 10)
            };
            rdoSoundOn.TextAlign = ContentAlignment.MiddleCenter;
            rdoSoundOff.TextAlign = ContentAlignment.MiddleCenter;
            soundPanel.Controls.AddRange(new Control[] { rdoSoundOn, rdoSoundOff });

            // Modo de Exibição
            var lblDisplayMode = new Label
            {
                Text = "Modo de Exibição:",
                Location = new Point(0, 205),
                Size = new Size(300, 25),
                ForeColor = Color.Silver,
                Font = new Font("Segoe UI", 10),
                TextAlign = ContentAlignment.MiddleCenter
            };
            var displayPanel = new Panel
            {
                Location = new Point(50, 230),
                Size = new Size(200, 30),
                BackColor = Color.Transparent
            };
            rdoFullscreen = new RadioButton
            {
                Text = "Tela Cheia",
                Location = new Point(25, 0),
                Size = new Size(90, 25),
                ForeColor = Color.Silver,
                Font = new Font("Segoe UI", 10),
                Checked = true
            };
            rdoWindowed = new RadioButton
            {
                Text = "Janela",
                Location = new Point(115, 0),
                Size = new Size(70, 25),
                ForeColor = Color.Silver,
                Font = new Font("Segoe UI", 10)
            };
            rdoFullscreen.TextAlign = ContentAlignment.MiddleCenter;
            rdoWindowed.TextAlign = ContentAlignment.MiddleCenter;
            displayPanel.Controls.AddRange(new Control[] { rdoFullscreen, rdoWindowed });

            // Save and Reset are children of optionsPanel, so their positions are relative to it:
            // (50, 270) lands at (100, 320) on the form.
            optionsPanel.Controls.AddRange(new Control[] {
                lblRes, cboResolution, lblLang, cboLanguage,
                lblSound, soundPanel, lblDisplayMode, displayPanel, btnSave, btnReset
            });

            this.Controls.AddRange(new Control[] { topPanel, optionsPanel });

            // Overlay de salvamento
            saveOverlay = new Panel
            {
                Size = new Size(173, 46),
                Location = new Point((this.Width - 173) / 2, (this.Height - 46) / 2),
                BackColor = Color.FromArgb(180, 25, 29, 40),
                Visible = false
            };

            // The overlay is centred at ((400-173)/2, (400-46)/2) = (113, 177), and this label
            // fills it exactly.
            lblSaving = new Label
            {
                Text = "Salvando...",
                ForeColor = Color.FromArgb(50, 205, 50),
                Font = new Font("Segoe UI", 12, FontStyle.Bold),
                AutoSize = false,
                Size = new Size(173, 46),
                TextAlign = ContentAlignment.MiddleCenter,
                Location = new Point(0, 0)
            };

            // Timer para controlar a duração do overlay
            saveTimer = new System.Windows.Forms.Timer { Interval = 1000 }; // 1 segundo
            // Runs once, 1000 ms after a successful save. Stopping the timer first keeps it from
            // ticking again while Close runs.
            saveTimer.Tick += (s, e) =>
            {
                saveTimer.Stop();
                this.Close();
            };

            saveOverlay.Controls.Add(lblSaving);
            this.Controls.Add(saveOverlay);
            // The overlay was added after optionsPanel, so it must be raised to the top of the
            // z-order to draw over the options when shown.
            saveOverlay.BringToFront();

            // Garantir que a transparência seja aplicada
            saveOverlay.BackColor = Color.FromArgb(150, 25, 29, 40);
            lblSaving.BackColor = Color.Transparent;

            scaleTimer = new System.Windows.Forms.Timer { Interval = 10 };
            int scale = 0;
            scaleTimer.Tick += (s, e) =>
            {
                scale += 2;
                if (scale <= 100)
                {
                    // Atualiza o tamanho da fonte proporcionalmente
                    lblSaving.Font = new Font("Segoe UI", 36 * scale / 100, FontStyle.Bold);
                }
                else
                {
                    scaleTimer.Stop();
                    saveTimer.Start();
                }
            };

            pulseTimer = new System.Windows.Forms.Timer { Interval = 50 };
            // Starting from 255, alpha falls through 245, 235 … 145, where the test against 150
            // flips direction. It then climbs back to 255 and flips again, so it stays within
            // 145..255, changing every 50 ms.
            pulseTimer.Tick += (s, e) =>
            {
                if (fadeOut)
                {
                    alpha -= 10;
                    if (alpha <= 150) fadeOut = false;
                }
                else
                {
                    alpha += 10;
                    if (alpha >= 255) fadeOut = true;
                }
                lblSaving.ForeColor = Color.FromArgb(alpha, 50, 205, 50);
            };
        }

        private void LoadResolutions()
        {
            string[] resolutions = {
                "640x480", "800x600", "1024x768", "1280x1024",
                "1366x768", "1440x900", "1600x900", "1680x1050", "1920x1080"
            };
            cboResolution.Items.AddRange(resolutions);
            // Index 8 is "1920x1080", the last entry. These strings also serve as .reg file names
            // in BtnSave_Click, e.g. "1920x1080.reg".
            cboResolution.SelectedIndex = 8;
        }

        private void LoadLanguages()
        {
            string[] languages = { "Português", "English", "Español" };
            cboLanguage.Items.AddRange(languages);
            // Index 0 is "Português"; BtnSave_Click matches these exact strings to pick a language
            // file.
            cboLanguage.SelectedIndex = 0;
        }

        private void TopPanel_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == System.Windows.Forms.MouseButtons.Left)
            {
                // Releasing the mouse capture and sending a left-button-down with the caption
                // hit-test makes Windows start its own title-bar drag, so the borderless form
                // moves like one with a normal caption.
                NativeMethods.ReleaseCapture();
                NativeMethods.SendMessage(this.Handle, NativeMethods.WM_NCLBUTTONDOWN, NativeMethods.HT_CAPTION, 0);
            }
        }
        #endregion

        #region Botões
        /// <summary>
        /// Imports the display mode, sound, language and resolution .reg files in that order, each
        /// through a separate elevated regedit that is started but not awaited. A missing file
        /// throws: imports already started stay applied, later ones are skipped, the INI file is
        /// not written and only the error box appears.
        /// </summary>
        private void BtnSave_Click(object sender, EventArgs e)
        {
            try
            {
                // Aplicar as configurações
                string scriptPath = Path.Combine(Application.StartupPath, "Scripts");
                // Modo de tela
                string displayModeFile;
                if (rdoFullscreen.Checked)
                {
                    displayModeFile = Path.Combine(scriptPath, "_fullscreen_mode.reg");
                    Logger.Log($"Tentando aplicar modo tela cheia: {displayModeFile}");
                }
                else
                {
                    displayModeFile = Path.Combine(scriptPath, "_window_mode.reg");
                    Logger.Log($"Tentando aplicar modo janela: {displayModeFile}");
                }
                if (File.Exists(displayModeFile))
                {
                    // The runas verb with UseShellExecute asks Windows to elevate regedit, which
                    // may show a consent prompt; /s imports without regedit's own confirmation.
                    var startInfo = new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = "regedit.exe",
                        Arguments = "/s \"" + displayModeFile + "\"",
                        UseShellExecute = true,
                        Verb = "runas"
                    };
                    System.Diagnostics.Process.Start(startInfo);
                    Logger.Log($"Arquivo .reg de modo de tela executado: {displayModeFile}");
                }
                else
                {
                    throw new FileNotFoundException($"Arquivo de registro de modo de tela não encontrado: {displayModeFile}");
                }

                // Som
                var soundFile = Path.Combine(scriptPath, rdoSoundOn.Checked ? "Sound&MusicON.reg" : "Sound&MusicOFF.reg");
                if (File.Exists(soundFile))
                {
                    var startInfo = new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = "regedit.exe",
                        Arguments = "/s \"" + soundFile + "\"",
                        UseShellExecute = true,
                        Verb = "runas"
                    };
                    System.Diagnostics.Process.Start(startInfo);
                    Logger.Log($"Arquivo .reg de som executado: {soundFile}");
                }
                else
                {
                    throw new FileNotFoundException($"Arquivo de registro de som não encontrado: {soundFile}");
                }

                // Idioma
                string languageFile = "";
                // Only the three strings from LoadLanguages map to files. Any other text leaves
                // languageFile empty, and the language step is skipped rather than failing.
                switch (cboLanguage.SelectedItem.ToString())
                {
                    case "Português":
                        languageFile = Path.Combine(scriptPath, "LangPortugues.reg");
                        break;
                    case "English":
                        languageFile = Path.Combine(scriptPath, "LangEnglish.reg");
                        break;
                    case "Español":
                        languageFile = Path.Combine(scriptPath, "LangSpanish.reg");
                        break;
                }
                if (!string.IsNullOrEmpty(languageFile))
                {
                    if (File.Exists(languageFile))
                    {
                        var startInfo = new System.Diagnostics.ProcessStartInfo
                        {
                            FileName = "regedit.exe",
                            Arguments = "/s \"" + languageFile + "\"",
                            UseShellExecute = true,
                            Verb = "runas"
                        };
                        System.Diagnostics.Process.Start(startInfo);
                        Logger.Log($"Arquivo .reg de idioma executado: {languageFile}");
                    }
                    else
                    {
                        throw new FileNotFoundException($"Arquivo de registro de idioma não encontrado: {languageFile}");
                    }
                }
                
                // Resolução
                var resolutionFile = Path.Combine(scriptPath, cboResolution.SelectedItem.ToString() + ".reg");
                // The resolution text becomes the file name, so choosing 1366x768 needs
                // Scripts\1366x768.reg to exist.
                if (File.Exists(resolutionFile))
                {
                    var startInfo = new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = "regedit.exe",
                        Arguments = "/s \"" + resolutionFile + "\"",
                        UseShellExecute = true,
                        Verb = "runas"
                    };
                    System.Diagnostics.Process.Start(startInfo);
                    Logger.Log($"Arquivo .reg de resolução executado: {resolutionFile}");
                }
                else
                {
                    throw new FileNotFoundException($"Arquivo de registro de resolução não encontrado: {resolutionFile}");
                }

                // Salvar as configurações no arquivo INI
                SaveSettings();

                // Reached only when every import was launched and the INI file was written.
                // saveTimer closes the form one second later while pulseTimer animates the text.
                saveOverlay.Visible = true;
                pulseTimer.Start();
                saveTimer.Start();
            }
            catch (Exception ex)
            {
                // Catches the missing-file errors above, the rethrow from SaveSettings and any
                // failure to start regedit, such as a declined elevation prompt.
                Logger.LogError("Erro ao salvar configurações", ex);
                System.Windows.Forms.MessageBox.Show("Erro ao salvar configurações: " + ex.Message, "Erro", 
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
            }
        }

        /// <summary>
        /// Restores the construction defaults: last resolution, first language, sound on,
        /// fullscreen. Checking one radio unchecks its partner in the same panel, and nothing is
        /// applied until Salvar is pressed.
        /// </summary>
        private void BtnReset_Click(object sender, EventArgs e)
        {
            cboResolution.SelectedIndex = 8; // 1920x1080
            cboLanguage.SelectedIndex = 0;
            rdoSoundOn.Checked = true;
            rdoFullscreen.Checked = true;
        }
        #endregion

        #region Efeito em Título
        private void TitleEffect_Tick(object sender, EventArgs e)
        {
            // Wraps the phase at 100, so the argument to Sin runs from 0 to 9.9 radians.
            titleColorStep = (titleColorStep + 1) % 100;
            // The grey level is 200 ± 55, truncated to int, so it stays within 145..255; for
            // example, step 16 gives sin(1.6) ≈ 0.9996 and c = 254.
            int c = (int)(200 + 55 * Math.Sin(titleColorStep * 0.1));
            lblTitle.ForeColor = Color.FromArgb(c, c, c);
        }
        #endregion

        #region Dispose
        /// <summary>
        /// Stops and disposes the four timers so none ticks against disposed controls; the base
        /// call disposes the child controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (titleEffectTimer != null)
                {
                    titleEffectTimer.Stop();
                    titleEffectTimer.Dispose();
                }
                if (saveTimer != null)
                {
                    saveTimer.Stop();
                    saveTimer.Dispose();
                }
                if (scaleTimer != null)
                {
                    scaleTimer.Stop();
                    scaleTimer.Dispose();
                }
                if (pulseTimer != null)
                {
                    pulseTimer.Stop();
                    pulseTimer.Dispose();
                }
            }
            base.Dispose(disposing);
        }
        #endregion

        #region Settings Management
        /// <summary>
        /// Overwrites Updates\settings2.ini with three sections. The values are the raw selected
        /// text and bool.ToString() output (True/False), the format LoadSettings parses back.
        /// </summary>
        private void SaveSettings()
        {
            try
            {
                string launcherPath = Path.Combine(Application.StartupPath, "Updates");
                string settingsPath = Path.Combine(launcherPath, "settings2.ini");

                if (!Directory.Exists(launcherPath))
                {
                    // The Updates folder is created on the first save if it does not exist.
                    Directory.CreateDirectory(launcherPath);
                }

                using (StreamWriter writer = new StreamWriter(settingsPath))
                {
                    writer.WriteLine("[Display]");
                    writer.WriteLine($"Resolution={cboResolution.SelectedItem}");
                    writer.WriteLine($"Fullscreen={rdoFullscreen.Checked}");
                    // The embedded \n plus WriteLine's own line end leaves a blank line before
                    // each new section; LoadSettings skips it because it has no '='.
                    writer.WriteLine("\n[Sound]");
                    writer.WriteLine($"GameSound={rdoSoundOn.Checked}");
                    writer.WriteLine("\n[Language]");
                    writer.WriteLine($"Language={cboLanguage.SelectedItem}");
                }

                Logger.Log($"Configurações salvas em: {settingsPath}");
            }
            catch (Exception ex)
            {
                Logger.LogError("Erro ao salvar configurações no arquivo INI", ex);
                // Rethrows so BtnSave_Click shows the error and skips the overlay and the
                // automatic close.
                throw;
            }
        }

        /// <summary>
        /// Reads key=value lines, ignoring section headers and unknown keys, so section order does
        /// not matter. A missing file leaves every default in place. Any exception, such as
        /// bool.Parse on a value that is not true or false, is only logged; it stops the remaining
        /// lines, which keep their defaults.
        /// </summary>
        private void LoadSettings()
        {
            try
            {
                string launcherPath = Path.Combine(Application.StartupPath, "Updates");
                string settingsPath = Path.Combine(launcherPath, "settings2.ini");

                if (File.Exists(settingsPath))
                {
                    string[] lines = File.ReadAllLines(settingsPath);
                    foreach (string line in lines)
                    {
                        if (line.Contains("="))
                        {
                            // Splitting on every '=' keeps only the text between the first and
                            // second '='; a line such as Resolution= gives an empty value.
                            string[] parts = line.Split(new[] { '=' });
                            string key = parts[0].Trim();
                            string value = parts[1].Trim();

                            switch (key)
                            {
                                case "Resolution":
                                    // Selects by text, so it relies on LoadResolutions having
                                    // filled the list first.
                                    cboResolution.SelectedItem = value;
                                    break;
                                case "Fullscreen":
                                    rdoFullscreen.Checked = bool.Parse(value);
                                    // Both buttons are set explicitly, although checking one would
                                    // already uncheck its partner in the same panel.
                                    rdoWindowed.Checked = !bool.Parse(value);
                                    break;
                                case "GameSound":
                                    rdoSoundOn.Checked = bool.Parse(value);
                                    rdoSoundOff.Checked = !bool.Parse(value);
                                    break;
                                case "Language":
                                    cboLanguage.SelectedItem = value;
                                    break;
                            }
                        }
                    }
                    Logger.Log($"Configurações carregadas de: {settingsPath}");
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("Erro ao carregar configurações do arquivo INI", ex);
            }
        }
        #endregion
    }

    #region Native Methods
    /// <summary>
    /// Win32 calls used here to drag the borderless form. WM_NCLBUTTONDOWN (0xA1) is the non-client
    /// left-button-down message, and HT_CAPTION (2) is the hit-test code for a title bar.
    /// </summary>
    internal static class NativeMethods
    {
        public const int WM_NCLBUTTONDOWN = 0xA1;
        public const int HT_CAPTION = 0x2;

        [DllImport("user32.dll")]
        public static extern int SendMessage(IntPtr hWnd, int Msg, int wParam, int lParam);

        [DllImport("user32.dll")]
        public static extern bool ReleaseCapture();
    }
    #endregion
}
