namespace AirfoilServer.GUI
{
	partial class AFSServerWindow
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components;

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AFSServerWindow));
			this.serverLabel = new System.Windows.Forms.Label();
			this.statusLabel = new System.Windows.Forms.Label();
			this.notifyIcon = new System.Windows.Forms.NotifyIcon(this.components);
			this.notifyContextMenu = new System.Windows.Forms.ContextMenuStrip(this.components);
			this.showAirfoilSpeakersToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.preferencesToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
			this.toolStripMenuItem1 = new System.Windows.Forms.ToolStripMenuItem();
			this.currentStatusToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
			this.airfoilSpeakersManualToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.aboutAirfoilSpeakersToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.contactSupportToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.visitSymeZacomToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripSeparator3 = new System.Windows.Forms.ToolStripSeparator();
			this.exitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.closeButton = new AirfoilServer.GUI.PictureButton();
			this.fxSpecMetersView = new AirfoilServer.SpecMeter.FXSpecMetersView();
			this.volumeSlider = new AirfoilServer.GUI.StyledTrackBar();
			this.notifyContextMenu.SuspendLayout();
			this.SuspendLayout();
			// 
			// serverLabel
			// 
			this.serverLabel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right))));
			this.serverLabel.AutoEllipsis = true;
			this.serverLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 16F, ((System.Drawing.FontStyle)((System.Drawing.FontStyle.Regular | System.Drawing.FontStyle.Bold))), System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.serverLabel.ForeColor = System.Drawing.Color.White;
			this.serverLabel.Location = new System.Drawing.Point(12, 29);
			this.serverLabel.Name = "serverLabel";
			this.serverLabel.Size = new System.Drawing.Size(244, 27);
			this.serverLabel.TabIndex = 1;
			this.serverLabel.Text = "Waiting...";
			this.serverLabel.TextAlign = System.Drawing.ContentAlignment.TopCenter;
			// 
			// statusLabel
			// 
			this.statusLabel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right))));
			this.statusLabel.ForeColor = System.Drawing.Color.White;
			this.statusLabel.Location = new System.Drawing.Point(12, 68);
			this.statusLabel.Name = "statusLabel";
			this.statusLabel.Size = new System.Drawing.Size(244, 13);
			this.statusLabel.TabIndex = 10;
			this.statusLabel.Text = "Waiting for connection...";
			this.statusLabel.TextAlign = System.Drawing.ContentAlignment.TopCenter;
			// 
			// notifyIcon
			// 
			this.notifyIcon.ContextMenuStrip = this.notifyContextMenu;
			this.notifyIcon.Icon = ((System.Drawing.Icon)(resources.GetObject("notifyIcon.Icon")));
			this.notifyIcon.Text = "Airfoil Speakers";
			this.notifyIcon.Visible = true;
			this.notifyIcon.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this.notifyIcon_MouseDoubleClick);
			// 
			// notifyContextMenu
			// 
			this.notifyContextMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.showAirfoilSpeakersToolStripMenuItem,
            this.preferencesToolStripMenuItem,
            this.toolStripSeparator2,
            this.toolStripMenuItem1,
            this.currentStatusToolStripMenuItem,
            this.toolStripSeparator1,
            this.airfoilSpeakersManualToolStripMenuItem,
            this.aboutAirfoilSpeakersToolStripMenuItem,
            this.contactSupportToolStripMenuItem,
            this.visitSymeZacomToolStripMenuItem,
            this.toolStripSeparator3,
            this.exitToolStripMenuItem});
			this.notifyContextMenu.Name = "notifyContextMenu";
			this.notifyContextMenu.Size = new System.Drawing.Size(215, 220);
			// 
			// showAirfoilSpeakersToolStripMenuItem
			// 
			this.showAirfoilSpeakersToolStripMenuItem.Image = ((System.Drawing.Image)(resources.GetObject("showAirfoilSpeakersToolStripMenuItem.Image")));
			this.showAirfoilSpeakersToolStripMenuItem.Name = "showAirfoilSpeakersToolStripMenuItem";
			this.showAirfoilSpeakersToolStripMenuItem.Size = new System.Drawing.Size(214, 22);
			this.showAirfoilSpeakersToolStripMenuItem.Text = "Show Airfoil Speakers";
			this.showAirfoilSpeakersToolStripMenuItem.Click += new System.EventHandler(this.showAirfoilSpeakersToolStripMenuItem_Click);
			// 
			// preferencesToolStripMenuItem
			// 
			this.preferencesToolStripMenuItem.Name = "preferencesToolStripMenuItem";
			this.preferencesToolStripMenuItem.Size = new System.Drawing.Size(214, 22);
			this.preferencesToolStripMenuItem.Text = "Preferences...";
			this.preferencesToolStripMenuItem.Click += new System.EventHandler(this.preferencesToolStripMenuItem_Click);
			// 
			// toolStripSeparator2
			// 
			this.toolStripSeparator2.Name = "toolStripSeparator2";
			this.toolStripSeparator2.Size = new System.Drawing.Size(211, 6);
			// 
			// toolStripMenuItem1
			// 
			this.toolStripMenuItem1.Enabled = false;
			this.toolStripMenuItem1.Name = "toolStripMenuItem1";
			this.toolStripMenuItem1.Size = new System.Drawing.Size(214, 22);
			this.toolStripMenuItem1.Text = "Current Status:";
			// 
			// currentStatusToolStripMenuItem
			// 
			this.currentStatusToolStripMenuItem.Enabled = false;
			this.currentStatusToolStripMenuItem.Name = "currentStatusToolStripMenuItem";
			this.currentStatusToolStripMenuItem.Size = new System.Drawing.Size(214, 22);
			this.currentStatusToolStripMenuItem.Text = "Waiting...";
			// 
			// toolStripSeparator1
			// 
			this.toolStripSeparator1.Name = "toolStripSeparator1";
			this.toolStripSeparator1.Size = new System.Drawing.Size(211, 6);
			// 
			// airfoilSpeakersManualToolStripMenuItem
			// 
			this.airfoilSpeakersManualToolStripMenuItem.Name = "airfoilSpeakersManualToolStripMenuItem";
			this.airfoilSpeakersManualToolStripMenuItem.Size = new System.Drawing.Size(214, 22);
			this.airfoilSpeakersManualToolStripMenuItem.Text = "Airfoil Speakers Manual...";
			this.airfoilSpeakersManualToolStripMenuItem.Click += new System.EventHandler(this.airfoilSpeakersManualToolStripMenuItem_Click);
			// 
			// aboutAirfoilSpeakersToolStripMenuItem
			// 
			this.aboutAirfoilSpeakersToolStripMenuItem.Name = "aboutAirfoilSpeakersToolStripMenuItem";
			this.aboutAirfoilSpeakersToolStripMenuItem.Size = new System.Drawing.Size(214, 22);
			this.aboutAirfoilSpeakersToolStripMenuItem.Text = "About Airfoil Speakers...";
			this.aboutAirfoilSpeakersToolStripMenuItem.Click += new System.EventHandler(this.aboutAirfoilSpeakersToolStripMenuItem_Click);
			// 
			// contactSupportToolStripMenuItem
			// 
			this.contactSupportToolStripMenuItem.Name = "contactSupportToolStripMenuItem";
			this.contactSupportToolStripMenuItem.Size = new System.Drawing.Size(214, 22);
			this.contactSupportToolStripMenuItem.Text = "Contact Support...";
			this.contactSupportToolStripMenuItem.Click += new System.EventHandler(this.contactSupportToolStripMenuItem_Click);
			// 
			// visitSymeZacomToolStripMenuItem
			// 
			this.visitSymeZacomToolStripMenuItem.Name = "visitSymeZacomToolStripMenuItem";
			this.visitSymeZacomToolStripMenuItem.Size = new System.Drawing.Size(214, 22);
			this.visitSymeZacomToolStripMenuItem.Text = "Visit SymeZa.com...";
			this.visitSymeZacomToolStripMenuItem.Click += new System.EventHandler(this.visitSymeZacomToolStripMenuItem_Click);
			// 
			// toolStripSeparator3
			// 
			this.toolStripSeparator3.Name = "toolStripSeparator3";
			this.toolStripSeparator3.Size = new System.Drawing.Size(211, 6);
			// 
			// exitToolStripMenuItem
			// 
			this.exitToolStripMenuItem.Name = "exitToolStripMenuItem";
			this.exitToolStripMenuItem.Size = new System.Drawing.Size(214, 22);
			this.exitToolStripMenuItem.Text = "Exit Airfoil Speakers";
			this.exitToolStripMenuItem.Click += new System.EventHandler(this.exitToolStripMenuItem_Click);
			// 
			// closeButton
			// 
			this.closeButton.BackgroundImage = global::AirfoilServer.Properties.Resources.HUDCloseButton;
			this.closeButton.DownImage = global::AirfoilServer.Properties.Resources.HUDCloseButtonDown;
			this.closeButton.Location = new System.Drawing.Point(4, 4);
			this.closeButton.Name = "closeButton";
			this.closeButton.NormalImage = global::AirfoilServer.Properties.Resources.HUDCloseButton;
			this.closeButton.Size = new System.Drawing.Size(13, 13);
			this.closeButton.TabIndex = 9;
			this.closeButton.Click += new System.EventHandler(this.closeButton_Click);
			// 
			// fxSpecMetersView
			// 
			this.fxSpecMetersView.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
						| System.Windows.Forms.AnchorStyles.Right))));
			this.fxSpecMetersView.Enabled = false;
			this.fxSpecMetersView.ForegroundBarImage = global::AirfoilServer.Properties.Resources.specmeters2_fg;
			this.fxSpecMetersView.Location = new System.Drawing.Point(12, 118);
			this.fxSpecMetersView.Meters = null;
			this.fxSpecMetersView.Name = "fxSpecMetersView";
			this.fxSpecMetersView.Size = new System.Drawing.Size(244, 78);
			this.fxSpecMetersView.TabIndex = 3;
			this.fxSpecMetersView.Text = "fxSpecMetersView1";
			// 
			// volumeSlider
			// 
			this.volumeSlider.Enabled = false;
			this.volumeSlider.HighImage = global::AirfoilServer.Properties.Resources.overlay_speaker_full;
			this.volumeSlider.Location = new System.Drawing.Point(12, 92);
			this.volumeSlider.LowImage = global::AirfoilServer.Properties.Resources.overlay_speaker_mute;
			this.volumeSlider.Name = "volumeSlider";
			this.volumeSlider.Size = new System.Drawing.Size(244, 14);
			this.volumeSlider.TabIndex = 7;
			this.volumeSlider.Text = "styledTrackBar1";
			this.volumeSlider.ThumbImage = global::AirfoilServer.Properties.Resources.HUDSliderKnobRound;
			// 
			// AFSServerWindow
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(70)))), ((int)(((byte)(70)))), ((int)(((byte)(70)))));
			this.ClientSize = new System.Drawing.Size(268, 207);
			this.Controls.Add(this.closeButton);
			this.Controls.Add(this.statusLabel);
			this.Controls.Add(this.fxSpecMetersView);
			this.Controls.Add(this.volumeSlider);
			this.Controls.Add(this.serverLabel);
			this.DataBindings.Add(new System.Windows.Forms.Binding("TopMost", global::AirfoilServer.Properties.Settings.Default, "AlwaysOnTop", true, System.Windows.Forms.DataSourceUpdateMode.OnPropertyChanged));
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Name = "AFSServerWindow";
			this.ShowInTaskbar = false;
			this.Text = "Airfoil Speakers";
			this.TopMost = global::AirfoilServer.Properties.Settings.Default.AlwaysOnTop;
			this.notifyContextMenu.ResumeLayout(false);
			this.ResumeLayout(false);

		}

		#endregion

		private System.Windows.Forms.Label serverLabel;
		private SpecMeter.FXSpecMetersView fxSpecMetersView;
		private StyledTrackBar volumeSlider;
		private PictureButton closeButton;
		private System.Windows.Forms.Label statusLabel;
		private System.Windows.Forms.NotifyIcon notifyIcon;
		private System.Windows.Forms.ContextMenuStrip notifyContextMenu;
		private System.Windows.Forms.ToolStripMenuItem showAirfoilSpeakersToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem exitToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem preferencesToolStripMenuItem;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator2;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
		private System.Windows.Forms.ToolStripMenuItem toolStripMenuItem1;
		private System.Windows.Forms.ToolStripMenuItem currentStatusToolStripMenuItem;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator3;
		private System.Windows.Forms.ToolStripMenuItem airfoilSpeakersManualToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem aboutAirfoilSpeakersToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem contactSupportToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem visitSymeZacomToolStripMenuItem;
	}
}
