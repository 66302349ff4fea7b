/*
 * Main launcher window. On load it fetches the config JSON, shows the news page, and lays out
 * three link buttons over it. Clicking Play downloads the CRC manifest, checks every listed file
 * under the launcher directory, and re-downloads and extracts any archive with a missing or
 * mismatched file, then starts the configured executable and closes. The config field set during
 * load is shared by the launch step and the link buttons, and a single HttpClient serves every
 * request. Buttons and the progress bar get rounded custom painting.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Threading.Tasks;
using System.Text.Json;
using System.Windows.Forms;
using System.Diagnostics;

namespace GameLauncher
{
    public partial class MainForm : Form
    {

        private string ConfigUrl => $"{serverBase}/config.json";
        /// <summary>
        /// One client is reused for the config, the manifest and every archive download.
        /// </summary>
        private readonly HttpClient http = new HttpClient();
        private readonly string serverBase = "http://updates.example/updates";
        /// <summary>
        /// Every manifest path, downloaded zip and the game executable are resolved against this
        /// directory, and archives are extracted into it.
        /// </summary>
        private string launcherDir = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Stays null until MainForm_Load succeeds; the link handlers use ?. so they do nothing
        /// before that.
        /// </summary>
        private LauncherConfig config;
        private Button btnWebsite;
        private Button btnDiscord;
        private Button btnFacebook;
        public MainForm()
        {
            InitializeComponent();
            this.Text = "Sample Game 4.8";
            webNews.SendToBack();
            btnPlay.Click += btnPlay_Click;

            progressBar.Minimum = 0;
            // A 0–100 range lets Value be treated as a percentage by DownloadFile and by the
            // custom progress painter.
            progressBar.Maximum = 100;

            // Each button is added to webNews.Controls inside CreateSmoothButton, so it floats
            // over the news page; PositionBottomButtons sets its location.
            btnWebsite = CreateSmoothButton("Website");
            btnDiscord = CreateSmoothButton("Discord");
            btnFacebook = CreateSmoothButton("Facebook");

            btnWebsite.Click += BtnWebsite_Click;
            btnDiscord.Click += BtnDiscord_Click;
            btnFacebook.Click += BtnFacebook_Click;

            StylePlayButton();
            StyleProgressBar();

            // Overrides the designer's disabled state so Play can be clicked from the start.
            btnPlay.Enabled = true;
            btnPlay.BringToFront();
            // Keeps the link buttons centred along the browser's bottom edge whenever it changes
            // size.
            webNews.Resize += (s, e) => PositionBottomButtons();
        }


        /// <summary>
        /// Any failure here, whether network, JSON or a null result, is caught and its message
        /// shown in lblStatus, leaving config as it was.
        /// </summary>
        private async void MainForm_Load(object sender, EventArgs e)
        {
            try
            {
                lblStatus.Text = "Loading launcher...";

                string json = await http.GetStringAsync(ConfigUrl);
                config = JsonSerializer.Deserialize<LauncherConfig>(json);
                // A blank news_url leaves the browser on about:blank.
                if (!string.IsNullOrWhiteSpace(config.news_url))
                    webNews.Navigate(config.news_url);
                PositionBottomButtons();

                lblStatus.Text = "Ready.";
                btnPlay.BringToFront();
            }
            catch (Exception x)
            {
                lblStatus.Text = x.Message;
            }
        }


        /// <summary>
        /// Play disables itself, runs the check-and-repair pass, then launches. On success the form
        /// closes; on any exception the message is shown and Play is re-enabled.
        /// </summary>
        private async void btnPlay_Click(object sender, EventArgs e)
        {
            try
            {
                btnPlay.Enabled = false;

                lblStatus.Text = "Preparing client...";
                progressBar.Value = 0;

                // True when at least one archive was downloaded and extracted.
                bool repaired = await CheckCRC();

                lblStatus.Text = repaired
                    ? "Repair completed. Launching..."
                    : "Launching game...";

                LaunchGame();
            }
            catch (Exception x)
            {
                MessageBox.Show(x.Message);
                btnPlay.Enabled = true;
            }
        }

        private void LaunchGame()
        {
            // Forward slashes in config.exe become backslashes before joining, so "bin/game.exe"
            // resolves to launcherDir plus "bin\game.exe".
            string exePath = Path.Combine(
                launcherDir,
                config.exe.Replace("/", "\\")
            );
            // Shell execution starts the file through the OS; a null arguments value is sent as an
            // empty string.
            Process.Start(new ProcessStartInfo
            {
                FileName = exePath,
                Arguments = config.arguments ?? string.Empty,
                UseShellExecute = true
            });

            Close();
        }


        // CRC

        private async Task<bool> CheckCRC()
        {
            // The manifest is fetched again on every Play click, so server-side changes take
            // effect without restarting.
            string manifestJson =
                await http.GetStringAsync(
                    $"{serverBase}/crc/crc_manifest.json"
                );

            CrcManifest manifest =
                JsonSerializer.Deserialize<CrcManifest>(
                    manifestJson
                );

            // A null manifest or archive list means nothing to check, so no repair is reported.
            if (manifest == null || manifest.archives == null)
                return false;

            bool anyRepair = false;

            // Repair works per archive: the first missing or mismatched file marks the archive,
            // and the whole zip is fetched again.
            foreach (Archive archive in manifest.archives)
            {
                bool repairNeeded = false;

                foreach (PatchFile file in archive.files)
                {
                    string path = Path.Combine(
                        launcherDir,
                        file.path
                    );

                    if (!File.Exists(path))
                    {
                        repairNeeded = true;
                        break;
                    }

                    string localCrc =
                        ComputeCRC32(path);

                    // Both sides are upper-cased so "1a2b3c4d" matches "1A2B3C4D"; the local value
                    // always has eight digits, so the manifest needs leading zeros too.
                    if (localCrc.ToUpper() !=
                        file.crc.ToUpper())
                    {
                        repairNeeded = true;
                        break;
                    }
                }

                // All files in this archive match, so no download is needed.
                if (!repairNeeded)
                    continue;

                anyRepair = true;

                string zipPath =
                    Path.Combine(
                        launcherDir,
                        archive.zip
                    );

                await DownloadFile(
                    $"{serverBase}/crc/{archive.zip}",
                    zipPath,
                    archive.zip
                );

                lblStatus.Text =
                    "Repairing files...";

                // The overwrite flag lets extracted files replace the existing mismatched copies.
                ZipFile.ExtractToDirectory(
                    zipPath,
                    launcherDir,
                    true
                );

                // The zip is removed once its contents are in place.
                File.Delete(zipPath);
            }
            progressBar.Value = 0;
            return anyRepair;
        }

        private async Task DownloadFile(
         string url,
         string output,
         string name)
        {
            // For a name such as "patch01.zip" the status shows "Repairing patch01...".
            string shortPatchName =
                Path.GetFileNameWithoutExtension(name);

            lblStatus.Text =
                $"Repairing {shortPatchName}...";

            progressBar.Value = 0;
            progressBar.Refresh();

            // Returning once the headers arrive lets the body be streamed in chunks with progress,
            // rather than buffered whole.
            using (HttpResponseMessage response =
                await http.GetAsync(
                    url,
                    HttpCompletionOption.ResponseHeadersRead))
            {
                // A non-success status throws, which aborts CheckCRC and reaches the handler in
                // btnPlay_Click.
                response.EnsureSuccessStatusCode();

                // Without a Content-Length header total is -1, so the bar stays at 0 until the
                // final jump to 100.
                long total =
                    response.Content.Headers.ContentLength
                    ?? -1;

                bool canReportProgress =
                    total > 0;

                using (Stream stream =
                    await response.Content.ReadAsStreamAsync())
                using (FileStream fs =
                    new FileStream(
                        output,
                        FileMode.Create))
                {
                    byte[] buffer =
                        new byte[8192];

                    long totalRead = 0;
                    int read;

                    while ((read =
                        await stream.ReadAsync(
                            buffer,
                            0,
                            buffer.Length)) > 0)
                    {
                        await fs.WriteAsync(
                            buffer,
                            0,
                            read);

                        totalRead += read;

                        if (canReportProgress)
                        {
                            // Multiplying before dividing keeps integer precision: 4096 of 16384
                            // bytes gives 409600 / 16384 = 25.
                            int percent =
                                (int)((totalRead * 100) / total);

                            // Clamping keeps Value within 0–100 even if more bytes arrive than the
                            // header announced.
                            progressBar.Value =
                                Math.Max(
                                    0,
                                    Math.Min(
                                        100,
                                        percent));

                            progressBar.Refresh();
                            // Pending window messages are processed so the repainted bar shows
                            // during the download.
                            Application.DoEvents();
                        }
                    }
                    // The bar is set to 100 after the loop whether or not progress was reported
                    // along the way.
                    progressBar.Value = 100;
                    progressBar.Refresh();
                }
            }
        }
        /// <summary>
        /// Bitwise CRC-32 using the same polynomial and the same start and final inversion as the
        /// Crc32 class, read one byte at a time. The result is eight uppercase hex digits: an empty
        /// file gives "00000000", and "123456789" gives "CBF43926".
        /// </summary>
        private string ComputeCRC32(string filePath)
        {
            const uint polynomial = 0xEDB88320;
            uint crc = 0xFFFFFFFF;

            using (FileStream fs = File.OpenRead(filePath))
            {
                int value;

                while ((value = fs.ReadByte()) != -1)
                {
                    crc ^= (byte)value;

                    for (int i = 0; i < 8; i++)
                    {
                        crc = ((crc & 1) == 1)
                            ? (crc >> 1) ^ polynomial
                            : (crc >> 1);
                    }
                }

                crc ^= 0xFFFFFFFF;

                return crc.ToString("X8");
            }
        }


        /// <summary>
        /// Builds a flat blue button with rounded custom painting and hover colours, hosted inside
        /// the news browser.
        /// </summary>
        private Button CreateSmoothButton(string text)
        {
            Button btn = new Button
            {
                Text = text,
                Width = 120,
                Height = 35,
                BackColor = Color.FromArgb(0, 120, 215),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };

            btn.FlatAppearance.BorderSize = 0;

            // Captured by the paint handler so the clipping region is rebuilt only when the
            // button's size changes, not on every paint.
            Size regionSize = Size.Empty;

            btn.Paint += (s, e) =>
            {
                e.Graphics.SmoothingMode =
                    SmoothingMode.AntiAlias;

                GraphicsPath path =
                    GetRoundedPath(
                        btn.ClientRectangle,
                        18);

                if (regionSize != btn.ClientSize)
                {
                    // The old region is disposed only after the new one is assigned.
                    Region oldRegion = btn.Region;
                    btn.Region = new Region(path);
                    oldRegion?.Dispose();
                    regionSize = btn.ClientSize;
                }

                using (SolidBrush brush =
                    new SolidBrush(
                        btn.BackColor))
                {
                    e.Graphics.FillPath(
                        brush,
                        path);
                }

                path.Dispose();

                TextRenderer.DrawText(
                    e.Graphics,
                    btn.Text,
                    btn.Font,
                    btn.ClientRectangle,
                    btn.ForeColor,
                    TextFormatFlags.HorizontalCenter |
                    TextFormatFlags.VerticalCenter);
            };

            // Hovering lightens the blue; leaving restores the exact colour set at creation.
            btn.MouseEnter += (s, e) =>
            {
                btn.BackColor =
                    Color.FromArgb(
                        30,
                        150,
                        255);
            };

            btn.MouseLeave += (s, e) =>
            {
                btn.BackColor =
                    Color.FromArgb(
                        0,
                        120,
                        215);
            };

            webNews.Controls.Add(btn);

            return btn;
        }

        /// <summary>
        /// Gives Play the same rounded painting as the link buttons, but green and with a larger
        /// corner value of 25.
        /// </summary>
        private void StylePlayButton()
        {
            btnPlay.FlatStyle = FlatStyle.Flat;
            btnPlay.FlatAppearance.BorderSize = 0;
            Size regionSize = Size.Empty;
            btnPlay.BackColor = Color.Green;
            btnPlay.ForeColor = Color.White;

            btnPlay.Paint += (s, e) =>
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;

                GraphicsPath path =
                    GetRoundedPath(btnPlay.ClientRectangle, 25);

                if (regionSize != btnPlay.ClientSize)
                {
                    Region oldRegion = btnPlay.Region;
                    btnPlay.Region = new Region(path);
                    oldRegion?.Dispose();
                    regionSize = btnPlay.ClientSize;
                }

                using (SolidBrush brush =
                    new SolidBrush(btnPlay.BackColor))
                {
                    e.Graphics.FillPath(brush, path);
                }

                path.Dispose();

                TextRenderer.DrawText(
                    e.Graphics,
                    btnPlay.Text,
                    btnPlay.Font,
                    btnPlay.ClientRectangle,
                    btnPlay.ForeColor,
                    TextFormatFlags.HorizontalCenter |
                    TextFormatFlags.VerticalCenter);
            };
        }

        /// <summary>
        /// Paints a dark gray rounded track, a green rounded fill proportional to Value/Maximum,
        /// and the percentage centred in black.
        /// </summary>
        private void StyleProgressBar()
        {
            progressBar.Paint += (s, e) =>
            {
                e.Graphics.SmoothingMode =
                    SmoothingMode.AntiAlias;

                Rectangle rect =
                    progressBar.ClientRectangle;

                GraphicsPath bgPath =
                    GetRoundedPath(rect, 10);

                using (SolidBrush bgBrush =
                    new SolidBrush(Color.DarkGray))
                {
                    e.Graphics.FillPath(
                        bgBrush,
                        bgPath);
                }

                // With the designer width of 801 and Value 25 out of 100, the fill is 200 pixels
                // wide.
                int fillWidth =
                    (int)(
                        rect.Width *
                        ((double)progressBar.Value /
                         progressBar.Maximum)
                    );

                Rectangle fillRect =
                    new Rectangle(
                        0,
                        0,
                        fillWidth,
                        rect.Height);

                GraphicsPath fillPath =
                    GetRoundedPath(fillRect, 10);

                using (SolidBrush fillBrush =
                    new SolidBrush(Color.Green))
                {
                    e.Graphics.FillPath(
                        fillBrush,
                        fillPath);
                }

                string text =
                    progressBar.Value.ToString() + "%";

                using (Font font =
                    new Font(
                        "Segoe UI",
                        9,
                        FontStyle.Bold))
                {
                    TextRenderer.DrawText(
                        e.Graphics,
                        text,
                        font,
                        rect,
                        Color.Black,
                        TextFormatFlags.HorizontalCenter |
                        TextFormatFlags.VerticalCenter);
                }
            };
        }

        /// <summary>
        /// Builds a closed rounded rectangle from four corner arcs in clockwise order: top-left
        /// from 180°, top-right from 270°, bottom-right from 0°, bottom-left from 90°. Each arc's
        /// bounding box is radius by radius, so the visible corner radius is half the argument. For
        /// 120x35 with 18, the boxes sit at (0,0), (102,0), (102,17) and (0,17). The path joins
        /// consecutive arcs with straight edges, and CloseFigure adds the last edge.
        /// </summary>
        private GraphicsPath GetRoundedPath(
            Rectangle rect,
            int radius)
        {
            GraphicsPath path = new GraphicsPath();

            path.AddArc(
                rect.X,
                rect.Y,
                radius,
                radius,
                180,
                90);

            path.AddArc(
                rect.Right - radius,
                rect.Y,
                radius,
                radius,
                270,
                90);

            path.AddArc(
                rect.Right - radius,
                rect.Bottom - radius,
                radius,
                radius,
                0,
                90);

            path.AddArc(
                rect.X,
                rect.Bottom - radius,
                radius,
                radius,
                90,
                90);
            path.CloseFigure();
            return path;
        }

        /// <summary>
        /// Centres the three link buttons with 10-pixel gaps, 45 pixels above the browser's bottom.
        /// With 120-wide buttons the row is 380 wide; in the 827x346 browser centerX is 413 - 190 =
        /// 223, y is 301, and the buttons sit at x 223, 353 and 483.
        /// </summary>
        private void PositionBottomButtons()
        {
            int spacing = 10;

            int totalWidth =
                btnWebsite.Width +
                btnDiscord.Width +
                btnFacebook.Width +
                (spacing * 2);

            int centerX =
                (webNews.Width / 2) - (totalWidth / 2);

            int y = webNews.Height - 45;

            btnWebsite.Location =
                new Point(centerX, y);

            btnDiscord.Location =
                new Point(
                    centerX +
                    btnWebsite.Width +
                    spacing,
                    y);

            btnFacebook.Location =
                new Point(
                    centerX +
                    btnWebsite.Width +
                    btnDiscord.Width +
                    (spacing * 2),
                    y);
        }

        private void BtnWebsite_Click(
            object sender,
            EventArgs e)
        {
            // Before config loads, the null URL makes OpenUrl return without doing anything.
            OpenUrl(config?.website_url);
        }

        private void BtnDiscord_Click(
            object sender,
            EventArgs e)
        {
            OpenUrl(config?.discord_url);
        }

        private void BtnFacebook_Click(
            object sender,
            EventArgs e)
        {
            OpenUrl(config?.facebook_url);
        }

        /// <summary>
        /// Blank URLs are ignored; otherwise the URL goes to the shell, which opens it in the
        /// default handler.
        /// </summary>
        private void OpenUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
                return;

            Process.Start(
                new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
        }
    }
}
