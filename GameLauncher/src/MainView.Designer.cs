using GameLauncher.Src.UI.UserControls;

namespace GameLauncher
{
    partial class MainView
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainView));
            this.closeButton = new System.Windows.Forms.Button();
            this.minimizeButton = new System.Windows.Forms.Button();
            this.titlePanel = new System.Windows.Forms.Panel();
            this.backgroundProgressBar = new System.Windows.Forms.PictureBox();
            this.foreProgressBar = new System.Windows.Forms.PictureBox();
            this.logoTexture = new System.Windows.Forms.PictureBox();
            this.branchDropdownList = new System.Windows.Forms.ComboBox();
            this.devLaunchButton = new System.Windows.Forms.Button();
            this.devEnvDropdownList = new System.Windows.Forms.ComboBox();
            this.branchLabel = new System.Windows.Forms.Label();
            this.envLabel = new System.Windows.Forms.Label();
            this.remainTimeLabel = new LabelEx();
            this.speedLabel = new LabelEx();
            this.downloadLabel = new LabelEx();
            ((System.ComponentModel.ISupportInitialize)(this.backgroundProgressBar)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.foreProgressBar)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.logoTexture)).BeginInit();
            this.SuspendLayout();
            // 
            // closeButton
            // 
            this.closeButton.BackColor = System.Drawing.Color.Transparent;
            this.closeButton.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("closeButton.BackgroundImage")));
            this.closeButton.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.closeButton.FlatAppearance.BorderSize = 0;
            this.closeButton.FlatAppearance.MouseDownBackColor = System.Drawing.Color.Transparent;
            this.closeButton.FlatAppearance.MouseOverBackColor = System.Drawing.Color.Transparent;
            this.closeButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.closeButton.Location = new System.Drawing.Point(1169, 31);
            this.closeButton.Name = "closeButton";
            this.closeButton.Size = new System.Drawing.Size(47, 47);
            this.closeButton.TabIndex = 0;
            this.closeButton.UseVisualStyleBackColor = false;
            this.closeButton.MouseClick += new System.Windows.Forms.MouseEventHandler(this.OnCloseButtonClick);
            // 
            // minimizeButton
            // 
            this.minimizeButton.BackColor = System.Drawing.Color.Transparent;
            this.minimizeButton.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("minimizeButton.BackgroundImage")));
            this.minimizeButton.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.minimizeButton.FlatAppearance.BorderSize = 0;
            this.minimizeButton.FlatAppearance.MouseDownBackColor = System.Drawing.Color.Transparent;
            this.minimizeButton.FlatAppearance.MouseOverBackColor = System.Drawing.Color.Transparent;
            this.minimizeButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.minimizeButton.Location = new System.Drawing.Point(1077, 31);
            this.minimizeButton.Name = "minimizeButton";
            this.minimizeButton.Size = new System.Drawing.Size(47, 47);
            this.minimizeButton.TabIndex = 1;
            this.minimizeButton.UseVisualStyleBackColor = false;
            this.minimizeButton.MouseClick += new System.Windows.Forms.MouseEventHandler(this.OnMinimizeButtonClick);
            // 
            // titlePanel
            // 
            this.titlePanel.BackColor = System.Drawing.Color.Transparent;
            this.titlePanel.Dock = System.Windows.Forms.DockStyle.Top;
            this.titlePanel.Location = new System.Drawing.Point(0, 0);
            this.titlePanel.Name = "titlePanel";
            this.titlePanel.Size = new System.Drawing.Size(1264, 30);
            this.titlePanel.TabIndex = 4;
            this.titlePanel.MouseDown += new System.Windows.Forms.MouseEventHandler(this.OnTitlePanelMouseDown);
            this.titlePanel.MouseMove += new System.Windows.Forms.MouseEventHandler(this.OnTitlePanelMouseMove);
            this.titlePanel.MouseUp += new System.Windows.Forms.MouseEventHandler(this.OnTitlePanelMouseUp);
            // 
            // backgroundProgressBar
            // 
            this.backgroundProgressBar.BackColor = System.Drawing.Color.Transparent;
            this.backgroundProgressBar.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
            this.backgroundProgressBar.Image = ((System.Drawing.Image)(resources.GetObject("backgroundProgressBar.Image")));
            this.backgroundProgressBar.Location = new System.Drawing.Point(327, 646);
            this.backgroundProgressBar.Margin = new System.Windows.Forms.Padding(0);
            this.backgroundProgressBar.Name = "backgroundProgressBar";
            this.backgroundProgressBar.Size = new System.Drawing.Size(610, 26);
            this.backgroundProgressBar.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            this.backgroundProgressBar.TabIndex = 14;
            this.backgroundProgressBar.TabStop = false;
            // 
            // foreProgressBar
            // 
            this.foreProgressBar.BackColor = System.Drawing.Color.Transparent;
            this.foreProgressBar.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
            this.foreProgressBar.Image = ((System.Drawing.Image)(resources.GetObject("foreProgressBar.Image")));
            this.foreProgressBar.Location = new System.Drawing.Point(269, 608);
            this.foreProgressBar.Name = "foreProgressBar";
            this.foreProgressBar.Size = new System.Drawing.Size(826, 24);
            this.foreProgressBar.TabIndex = 15;
            this.foreProgressBar.TabStop = false;
            // 
            // logoTexture
            // 
            this.logoTexture.BackColor = System.Drawing.Color.Transparent;
            this.logoTexture.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.logoTexture.Location = new System.Drawing.Point(403, 88);
            this.logoTexture.Name = "logoTexture";
            this.logoTexture.Size = new System.Drawing.Size(458, 403);
            this.logoTexture.TabIndex = 15;
            this.logoTexture.TabStop = false;
            this.logoTexture.Visible = false;
            // 
            // branchDropdownList
            // 
            this.branchDropdownList.FormattingEnabled = true;
            
            this.branchDropdownList.Location = new System.Drawing.Point(403, 539);
            this.branchDropdownList.Name = "branchDropdownList";
            this.branchDropdownList.Size = new System.Drawing.Size(193, 20);
            this.branchDropdownList.TabIndex = 16;
            this.branchDropdownList.SelectedIndexChanged += new System.EventHandler(this.branchDropdownList_SelectedIndexChanged);
            // 
            // devLaunchButton
            // 
            this.devLaunchButton.Location = new System.Drawing.Point(545, 574);
            this.devLaunchButton.Name = "devLaunchButton";
            this.devLaunchButton.Size = new System.Drawing.Size(158, 35);
            this.devLaunchButton.TabIndex = 17;
            this.devLaunchButton.Text = "开始";
            this.devLaunchButton.UseVisualStyleBackColor = true;
            this.devLaunchButton.Click += new System.EventHandler(this.devLaunchButton_Click);
            // 
            // devEnvDropdownList
            // 
            this.devEnvDropdownList.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.devEnvDropdownList.FormattingEnabled = true;
            this.devEnvDropdownList.Items.AddRange(new object[] {
            "Develop",
            "Studio",
            "Alpha",
            "Release"});
            this.devEnvDropdownList.Location = new System.Drawing.Point(668, 539);
            this.devEnvDropdownList.Name = "devEnvDropdownList";
            this.devEnvDropdownList.Size = new System.Drawing.Size(193, 20);
            this.devEnvDropdownList.TabIndex = 18;
            // 
            // branchLabel
            // 
            this.branchLabel.AutoSize = true;
            this.branchLabel.Location = new System.Drawing.Point(403, 521);
            this.branchLabel.Name = "branchLabel";
            this.branchLabel.Size = new System.Drawing.Size(89, 12);
            this.branchLabel.TabIndex = 19;
            this.branchLabel.Text = "BRANCH（分支）";
            // 
            // envLabel
            // 
            this.envLabel.AutoSize = true;
            this.envLabel.Location = new System.Drawing.Point(668, 520);
            this.envLabel.Name = "envLabel";
            this.envLabel.Size = new System.Drawing.Size(95, 12);
            this.envLabel.TabIndex = 20;
            this.envLabel.Text = "ENV（编译选项）";
            // 
            // remainTimeLabel
            // 
            this.remainTimeLabel.BackColor = System.Drawing.Color.Transparent;
            this.remainTimeLabel.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(87)))), ((int)(((byte)(119)))), ((int)(((byte)(10)))));
            this.remainTimeLabel.BorderWidth = 1;
            this.remainTimeLabel.Font = new System.Drawing.Font("微软雅黑", 16F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, ((byte)(134)));
            this.remainTimeLabel.ForeColor = System.Drawing.Color.White;
            this.remainTimeLabel.Location = new System.Drawing.Point(333, 670);
            this.remainTimeLabel.Name = "remainTimeLabel";
            this.remainTimeLabel.Size = new System.Drawing.Size(310, 20);
            this.remainTimeLabel.TabIndex = 11;
            this.remainTimeLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // speedLabel
            // 
            this.speedLabel.BackColor = System.Drawing.Color.Transparent;
            this.speedLabel.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(87)))), ((int)(((byte)(119)))), ((int)(((byte)(10)))));
            this.speedLabel.BorderWidth = 1;
            this.speedLabel.Font = new System.Drawing.Font("微软雅黑", 16F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, ((byte)(134)));
            this.speedLabel.ForeColor = System.Drawing.Color.White;
            this.speedLabel.Location = new System.Drawing.Point(780, 626);
            this.speedLabel.Margin = new System.Windows.Forms.Padding(0);
            this.speedLabel.Name = "speedLabel";
            this.speedLabel.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.speedLabel.Size = new System.Drawing.Size(150, 20);
            this.speedLabel.TabIndex = 10;
            this.speedLabel.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // downloadLabel
            // 
            this.downloadLabel.BackColor = System.Drawing.Color.Transparent;
            this.downloadLabel.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(87)))), ((int)(((byte)(119)))), ((int)(((byte)(10)))));
            this.downloadLabel.BorderWidth = 1;
            this.downloadLabel.Font = new System.Drawing.Font("微软雅黑", 16F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, ((byte)(134)));
            this.downloadLabel.ForeColor = System.Drawing.Color.White;
            this.downloadLabel.Location = new System.Drawing.Point(333, 625);
            this.downloadLabel.Name = "downloadLabel";
            this.downloadLabel.Size = new System.Drawing.Size(289, 20);
            this.downloadLabel.TabIndex = 9;
            this.downloadLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // MainView
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.ClientSize = new System.Drawing.Size(1264, 704);
            this.ControlBox = false;
            this.Controls.Add(this.envLabel);
            this.Controls.Add(this.branchLabel);
            this.Controls.Add(this.devEnvDropdownList);
            this.Controls.Add(this.devLaunchButton);
            this.Controls.Add(this.branchDropdownList);
            this.Controls.Add(this.logoTexture);
            this.Controls.Add(this.backgroundProgressBar);
            this.Controls.Add(this.remainTimeLabel);
            this.Controls.Add(this.speedLabel);
            this.Controls.Add(this.downloadLabel);
            this.Controls.Add(this.titlePanel);
            this.Controls.Add(this.minimizeButton);
            this.Controls.Add(this.closeButton);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "MainView";
            this.Load += new System.EventHandler(this.OnMainViewLoaded);
            ((System.ComponentModel.ISupportInitialize)(this.backgroundProgressBar)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.foreProgressBar)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.logoTexture)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
        
        private System.Windows.Forms.Button closeButton;
        private System.Windows.Forms.Button minimizeButton;
        private System.Windows.Forms.Panel titlePanel;

        private LabelEx downloadLabel;
        private LabelEx speedLabel;
        private LabelEx remainTimeLabel;

        private System.Windows.Forms.PictureBox backgroundProgressBar;
        private System.Windows.Forms.PictureBox foreProgressBar;

        private System.Windows.Forms.PictureBox logoTexture;
        private System.Windows.Forms.ComboBox branchDropdownList;
        private System.Windows.Forms.Button devLaunchButton;
        private System.Windows.Forms.ComboBox devEnvDropdownList;
        private System.Windows.Forms.Label branchLabel;
        private System.Windows.Forms.Label envLabel;
    }
}
