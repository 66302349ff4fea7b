/*
 * Supplies three pieces of launcher UI: a logger that only prints a console notice, a borderless
 * splash that shows a timed progress sequence labelled as a scan and then starts the game
 * executable, and a borderless, draggable notice window with an OK button. The splash is built by
 * its constructor but does nothing until StartCheck starts its two timers. The progress timer
 * updates the status text and, on reaching 100, starts the game through Process.Start, logs
 * through Logger and closes the splash. Both forms pulse their title label grey-to-white with the
 * same sine formula and dispose their timers when disposed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;
using Ionic.Zip;
using System.Net.NetworkInformation;

namespace GameLauncher
{
    /// <summary>
    /// Both methods share warningShown, so whichever runs first prints a fixed console notice once
    /// per process, and every later call does nothing; the message and exception arguments are
    /// never printed.
    /// </summary>
    public class Logger
    {
        private static readonly string logPath = Path.Combine(Application.StartupPath, "launcher.log");
        /// <summary>
        /// Process-wide flag set by the first call of either method and never reset.
        /// </summary>
        private static bool warningShown = false;

        public static void Log(string message)
        {
            try
            {
                bool logsHabilitados = true;
                if (!warningShown)
                {
                    Console.WriteLine("Logs estão desativados no launcher_config.ini");
                    warningShown = true;
                }
            }
            catch { }
        }

        /// <summary>
        /// Behaves exactly like Log; the exception is not read.
        /// </summary>
        public static void LogError(string message, Exception ex)
        {
            try
            {
                bool logsHabilitados = true;
                if (!warningShown)
                {
                    Console.WriteLine("Logs estão desativados no launcher_config.ini");
                    warningShown = true;
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Progress advances one step per 50 ms tick, so the game starts about five seconds after
    /// StartCheck (100 ticks x 50 ms).
    /// </summary>
    public class AntiHackBox : Form
    {
        private Label lblTitle;
        private Label lblStatus;
        private Label lblIcon;
        private ProgressBar progressBar;
        private Timer timer;
        private int progress = 0;
        /// <summary>
        /// Path handed to Process.Start when progress reaches 100.
        /// </summary>
        private string gameExePath;
        private Timer titleEffectTimer;
        private int titleColorStep = 0;

        public AntiHackBox(string gamePath)
        {
            gameExePath = gamePath;
            FormBorderStyle = FormBorderStyle.None;
            Size = new Size(400, 180);
            StartPosition = FormStartPosition.Manual;
            BackColor = Color.FromArgb(30, 34, 45);
            TopMost = true;

            var workingArea = Screen.GetWorkingArea(this);
            // Anchors the box 10 px inside the bottom-right corner of its screen's working area,
            // e.g. a 1920x1040 area gives x = 1920 - 400 - 10 = 1510 and y = 1040 - 180 - 10 =
            // 850.
            Location = new Point(workingArea.Right - Size.Width - 10, workingArea.Bottom - Size.Height - 10);

            // Labels span the full form Width (400, set above) so their centred text lines up with
            // the form.
            lblIcon = new Label
            {
                Text = "🛡️",
                ForeColor = Color.FromArgb(0, 120, 215),
                Font = new Font("Segoe UI", 24, FontStyle.Bold),
                Location = new Point(0, 5),
                Size = new Size(Width, 40),
                TextAlign = ContentAlignment.MiddleCenter
            };

            lblTitle = new Label
            {
                Text = "PeltaDex Mu Anti-Cheat",
                ForeColor = Color.Silver,
                Font = new Font("Segoe UI", 14, FontStyle.Bold),
                Location = new Point(0, 45),
                Size = new Size(Width, 30),
                TextAlign = ContentAlignment.MiddleCenter
            };

            lblStatus = new Label
            {
                Text = "Iniciando verificação...",
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 10, FontStyle.Bold),
                Location = new Point(0, 85),
                Size = new Size(Width, 25),
                TextAlign = ContentAlignment.MiddleCenter
            };

            // Keeps the default Maximum of 100, which matches the tick at which Timer_Tick stops,
            // so Value never goes out of range.
            progressBar = new ProgressBar
            {
                Location = new Point(50, 120),
                Size = new Size(Width - 100, 25),
                Style = ProgressBarStyle.Continuous,
                BackColor = Color.FromArgb(20, 24, 35),
                ForeColor = Color.FromArgb(0, 120, 215)
            };

            // The title animation ticks faster (30 ms) than progress and runs only between
            // StartCheck and the final tick.
            titleEffectTimer = new Timer { Interval = 30 };
            titleEffectTimer.Tick += TitleEffect_Tick;

            timer = new Timer { Interval = 50 };
            timer.Tick += Timer_Tick;

            Controls.AddRange(new Control[] { lblIcon, lblTitle, lblStatus, progressBar});
        }

        private void TitleEffect_Tick(object sender, EventArgs e)
        {
            titleColorStep = (titleColorStep + 1) % 100;
            // titleColorStep cycles 0..99, and sin scaled by 55 around 200 keeps intensity within
            // 145..255, a valid colour channel; e.g. step 16 gives sin(1.6) ≈ 0.9996, truncated to
            // 254. The wrap from 99 to 0 jumps from about 174 to 200 because 100 steps is not a
            // whole sine period.
            int intensity = (int)(200 + Math.Sin(titleColorStep * 0.1) * 55);
            lblTitle.ForeColor = Color.FromArgb(intensity, intensity, intensity);
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            progress++;
            // Set before the >= 100 check so the bar shows full before the game starts.
            progressBar.Value = progress;

            if (progress >= 100)
            {
                // Both timers stop first so no further tick re-enters this branch while
                // Process.Start or the message box is running.
                timer.Stop();
                titleEffectTimer.Stop();
                try
                {
                    Process.Start(gameExePath);
                    Logger.Log("PeltaDex MU iniciado: " + gameExePath);
                    Close();
                }
                catch (Exception ex)
                {
                    Logger.LogError("Erro ao iniciar PeltaDex MU", ex);
                    MessageBox.Show("Erro ao iniciar PeltaDex MU: " + ex.Message, "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    // Closes in both paths, so a failed start still dismisses the splash after the
                    // error box.
                    Close();
                }
            }
            else if (progress == 30)
            {
                lblStatus.Text = "Verificando memória...";
            }
            else if (progress == 60)
            {
                lblStatus.Text = "Verificando arquivos...";
            }
            else if (progress == 90)
            {
                lblStatus.Text = "Iniciando MU...";
            }
        }

        /// <summary>
        /// Resets progress and the bar so a sequence always starts from zero, then shows the form
        /// non-modally, so the caller is not blocked while the timers run.
        /// </summary>
        public void StartCheck()
        {
            progress = 0;
            progressBar.Value = 0;
            timer.Start();
            titleEffectTimer.Start();
            Show();
        }

        /// <summary>
        /// The timers were created without a component container, so they are disposed here along
        /// with the form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (timer != null) timer.Dispose();
                if (titleEffectTimer != null) titleEffectTimer.Dispose();
            }
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Fixed 400x200 notice; child positions below are computed from Width after Size is set, e.g.
    /// btnClose at 400 - 30 = 370 and btnOk centred at (400 - 100) / 2 = 150.
    /// </summary>
    public class WarningForm : Form
    {
        private Panel topPanel;
        private Label lblTitle;
        private Button btnClose;
        private Label lblMessage;
        private Button btnOk;
        private Timer titleEffectTimer;
        private int titleColorStep = 0;

        public WarningForm()
        {
            Size = new Size(400, 200);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.None;
            BackColor = Color.FromArgb(25, 29, 40);

            topPanel = new Panel { Height = 30, Dock = DockStyle.Top, BackColor = Color.FromArgb(30, 34, 45) };
            topPanel.MouseDown += (s, e) =>
            {
                if (e.Button == MouseButtons.Left)
                {
                    // Releasing the panel's mouse capture lets the following message start a
                    // window move instead of the panel keeping the drag.
                    NativeMethods.ReleaseCapture();
                    // WM_NCLBUTTONDOWN with HT_CAPTION: Windows treats the press as a click on a
                    // title bar and moves the window.
                    NativeMethods.SendMessage(Handle, NativeMethods.WM_NCLBUTTONDOWN, NativeMethods.HT_CAPTION, 0);
                }
            };

            lblTitle = new Label
            {
                Text = "Aviso",
                Location = new Point(10, 0),
                Size = new Size(Width - 40, 30),
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Color.Silver,
                Font = new Font("Segoe UI", 12, FontStyle.Bold)
            };

            titleEffectTimer = new Timer { Interval = 30 };
            titleEffectTimer.Tick += (s, e) =>
            {
                titleColorStep = (titleColorStep + 1) % 100;
                int intensity = (int)(200 + Math.Sin(titleColorStep * 0.1) * 55);
                lblTitle.ForeColor = Color.FromArgb(intensity, intensity, intensity);
            };
            // The animation starts at construction, unlike AntiHackBox, and runs until Dispose.
            titleEffectTimer.Start();

            btnClose = new Button
            {
                Size = new Size(30, 30),
                Location = new Point(Width - 30, 0),
                FlatStyle = FlatStyle.Flat,
                Text = "×",
                Font = new Font("Arial", 15),
                ForeColor = Color.White,
                Cursor = Cursors.Hand
            };
            btnClose.FlatAppearance.BorderSize = 0;
            // Both buttons just close the form; no DialogResult is set.
            btnClose.Click += (s, e) => Close();
            btnClose.MouseEnter += (s, e) => btnClose.BackColor = Color.Red;
            btnClose.MouseLeave += (s, e) => btnClose.BackColor = Color.Transparent;

            lblMessage = new Label
            {
                Text = "Aguarde a atualização ser concluída\npara acessar as configurações.",
                Location = new Point(20, 50),
                Size = new Size(Width - 40, 80),
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 10)
            };

            btnOk = new Button
            {
                Text = "OK",
                Size = new Size(100, 30),
                Location = new Point((Width - 100) / 2, 140),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(0, 120, 215),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 10),
                Cursor = Cursors.Hand
            };
            btnOk.FlatAppearance.BorderSize = 0;
            btnOk.Click += (s, e) => Close();
            btnOk.MouseEnter += (s, e) => btnOk.BackColor = Color.FromArgb(0, 100, 180);
            btnOk.MouseLeave += (s, e) => btnOk.BackColor = Color.FromArgb(0, 120, 215);

            // The title and close button sit inside the docked 30 px top bar, so their coordinates
            // are relative to that panel.
            topPanel.Controls.AddRange(new Control[] { lblTitle, btnClose });
            Controls.AddRange(new Control[] { topPanel, lblMessage, btnOk });
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && titleEffectTimer != null)
            {
                // Stopped before disposal so no tick touches lblTitle while the form is torn down.
                titleEffectTimer.Stop();
                titleEffectTimer.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
