using System.Drawing;
using System.Windows.Forms;

namespace GameLauncher
{
    partial class MainForm
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
                components.Dispose();

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            panelAnnouncement = new Panel();
            webNews = new WebBrowser();
            lblStatus = new Label();
            progressBar = new ProgressBar();
            btnPlay = new Button();
            panelAnnouncement.SuspendLayout();
            SuspendLayout();
            panelAnnouncement.BorderStyle = BorderStyle.None;
            panelAnnouncement.Controls.Add(webNews);
            panelAnnouncement.Location = new Point(0, 0);
            panelAnnouncement.Margin = new Padding(0);
            panelAnnouncement.Name = "panelAnnouncement";
            panelAnnouncement.Size = new Size(827, 346);
            panelAnnouncement.TabIndex = 0;
            panelAnnouncement.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            webNews.Dock = DockStyle.Fill;
            webNews.Location = new Point(0, 0);
            webNews.Margin = new Padding(0);
            webNews.MinimumSize = new Size(23, 27);
            webNews.Name = "webNews";
            webNews.ScrollBarsEnabled = false;
            webNews.Size = new Size(827, 346);
            webNews.TabIndex = 0;
            webNews.Url = new System.Uri("about:blank", System.UriKind.Absolute);
            lblStatus.Location = new Point(14, 355);
            lblStatus.Name = "lblStatus";
            lblStatus.Size = new Size(799, 31);
            lblStatus.TabIndex = 1;
            lblStatus.Text = "Starting...";
            lblStatus.TextAlign = ContentAlignment.MiddleCenter;
            lblStatus.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            progressBar.Location = new Point(14, 390);
            progressBar.Margin = new Padding(3, 4, 3, 4);
            progressBar.Name = "progressBar";
            progressBar.Size = new Size(801, 31);
            progressBar.TabIndex = 2;
            progressBar.Style = ProgressBarStyle.Continuous;
            progressBar.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            btnPlay.Enabled = false;
            btnPlay.Location = new Point(721, 435);
            btnPlay.Margin = new Padding(3, 4, 3, 4);
            btnPlay.Name = "btnPlay";
            btnPlay.Size = new Size(91, 40);
            btnPlay.TabIndex = 4;
            btnPlay.Text = "Play Game";
            btnPlay.UseVisualStyleBackColor = true;
            btnPlay.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            AutoScaleDimensions = new SizeF(8F, 20F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(827, 490);
            Controls.Add(btnPlay);
            Controls.Add(progressBar);
            Controls.Add(lblStatus);
            Controls.Add(panelAnnouncement);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            Margin = new Padding(3, 4, 3, 4);
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "MainForm";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Game Launcher";
            Load += MainForm_Load;
            panelAnnouncement.ResumeLayout(false);
            ResumeLayout(false);
        }

        private System.Windows.Forms.Panel panelAnnouncement;
        private System.Windows.Forms.WebBrowser webNews;
        private System.Windows.Forms.Label lblStatus;
        private System.Windows.Forms.ProgressBar progressBar;
        private System.Windows.Forms.Button btnPlay;
    }
}
