namespace SymeZa.AirfoilSpeakers.GUI
{
	partial class AFSConfigWindow
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		private System.Windows.Forms.GroupBox generalGroupBox;
		private System.Windows.Forms.CheckBox autoUpdateCheckBox;
		private System.Windows.Forms.CheckBox stayOntopCheckBox;
		private System.Windows.Forms.CheckBox startAtLoginCheckBox;
		private System.Windows.Forms.GroupBox speakerGroupBox;
		private System.Windows.Forms.TextBox passwordTextBox;
		private System.Windows.Forms.CheckBox requirePasswordCheckBox;
		private System.Windows.Forms.TextBox nameTextBox;
		private System.Windows.Forms.Label nameLabel;
		private System.Windows.Forms.Label lblOutputDevice;
		private System.Windows.Forms.ComboBox cmbOutputDevice;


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
			this.generalGroupBox = new System.Windows.Forms.GroupBox();
			this.autoUpdateCheckBox = new System.Windows.Forms.CheckBox();
			this.stayOntopCheckBox = new System.Windows.Forms.CheckBox();
			this.startAtLoginCheckBox = new System.Windows.Forms.CheckBox();
			this.speakerGroupBox = new System.Windows.Forms.GroupBox();
			this.lblOutputDevice = new System.Windows.Forms.Label();
			this.cmbOutputDevice = new System.Windows.Forms.ComboBox();
			this.passwordTextBox = new System.Windows.Forms.TextBox();
			this.requirePasswordCheckBox = new System.Windows.Forms.CheckBox();
			this.nameTextBox = new System.Windows.Forms.TextBox();
			this.nameLabel = new System.Windows.Forms.Label();
			this.generalGroupBox.SuspendLayout();
			this.speakerGroupBox.SuspendLayout();
			this.SuspendLayout();
			// 
			// generalGroupBox
			// 
			this.generalGroupBox.Controls.Add(this.autoUpdateCheckBox);
			this.generalGroupBox.Controls.Add(this.stayOntopCheckBox);
			this.generalGroupBox.Controls.Add(this.startAtLoginCheckBox);
			this.generalGroupBox.Location = new System.Drawing.Point(12, 12);
			this.generalGroupBox.Name = "generalGroupBox";
			this.generalGroupBox.Size = new System.Drawing.Size(332, 86);
			this.generalGroupBox.TabIndex = 0;
			this.generalGroupBox.TabStop = false;
			this.generalGroupBox.Text = "General";
			// 
			// autoUpdateCheckBox
			// 
			this.autoUpdateCheckBox.AutoSize = true;
			this.autoUpdateCheckBox.Checked = global::SymeZa.AirfoilSpeakers.Properties.Settings.Default.AutoUpdateCheck;
			this.autoUpdateCheckBox.CheckState = System.Windows.Forms.CheckState.Checked;
			this.autoUpdateCheckBox.DataBindings.Add(new System.Windows.Forms.Binding("Checked", global::SymeZa.AirfoilSpeakers.Properties.Settings.Default, "AutoUpdateCheck", true, System.Windows.Forms.DataSourceUpdateMode.OnPropertyChanged));
			this.autoUpdateCheckBox.Location = new System.Drawing.Point(6, 65);
			this.autoUpdateCheckBox.Name = "autoUpdateCheckBox";
			this.autoUpdateCheckBox.Size = new System.Drawing.Size(220, 17);
			this.autoUpdateCheckBox.TabIndex = 2;
			this.autoUpdateCheckBox.Text = "Automatically check for software updates";
			this.autoUpdateCheckBox.UseVisualStyleBackColor = true;
			// 
			// stayOntopCheckBox
			// 
			this.stayOntopCheckBox.AutoSize = true;
			this.stayOntopCheckBox.Checked = global::SymeZa.AirfoilSpeakers.Properties.Settings.Default.AlwaysOnTop;
			this.stayOntopCheckBox.DataBindings.Add(new System.Windows.Forms.Binding("Checked", global::SymeZa.AirfoilSpeakers.Properties.Settings.Default, "AlwaysOnTop", true, System.Windows.Forms.DataSourceUpdateMode.OnPropertyChanged));
			this.stayOntopCheckBox.Location = new System.Drawing.Point(6, 42);
			this.stayOntopCheckBox.Name = "stayOntopCheckBox";
			this.stayOntopCheckBox.Size = new System.Drawing.Size(168, 17);
			this.stayOntopCheckBox.TabIndex = 1;
			this.stayOntopCheckBox.Text = "Float above other applications";
			this.stayOntopCheckBox.UseVisualStyleBackColor = true;
			// 
			// startAtLoginCheckBox
			// 
			this.startAtLoginCheckBox.AutoSize = true;
			this.startAtLoginCheckBox.Location = new System.Drawing.Point(6, 19);
			this.startAtLoginCheckBox.Name = "startAtLoginCheckBox";
			this.startAtLoginCheckBox.Size = new System.Drawing.Size(161, 17);
			this.startAtLoginCheckBox.TabIndex = 0;
			this.startAtLoginCheckBox.Text = "Start Airfoil Speakers at login";
			this.startAtLoginCheckBox.UseVisualStyleBackColor = true;
			// 
			// speakerGroupBox
			// 
			this.speakerGroupBox.Controls.Add(this.lblOutputDevice);
			this.speakerGroupBox.Controls.Add(this.cmbOutputDevice);
			this.speakerGroupBox.Controls.Add(this.passwordTextBox);
			this.speakerGroupBox.Controls.Add(this.requirePasswordCheckBox);
			this.speakerGroupBox.Controls.Add(this.nameTextBox);
			this.speakerGroupBox.Controls.Add(this.nameLabel);
			this.speakerGroupBox.Location = new System.Drawing.Point(12, 104);
			this.speakerGroupBox.Name = "speakerGroupBox";
			this.speakerGroupBox.Size = new System.Drawing.Size(332, 96);
			this.speakerGroupBox.TabIndex = 1;
			this.speakerGroupBox.TabStop = false;
			this.speakerGroupBox.Text = "Speaker";
			// 
			// lblOutputDevice
			// 
			this.lblOutputDevice.AutoSize = true;
			this.lblOutputDevice.Location = new System.Drawing.Point(6, 66);
			this.lblOutputDevice.Name = "lblOutputDevice";
			this.lblOutputDevice.Size = new System.Drawing.Size(98, 13);
			this.lblOutputDevice.TabIndex = 6;
			this.lblOutputDevice.Text = "Play audio through:";
			// 
			// cmbOutputDevice
			// 
			this.cmbOutputDevice.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cmbOutputDevice.DropDownWidth = 215;
			this.cmbOutputDevice.FormattingEnabled = true;
			this.cmbOutputDevice.Location = new System.Drawing.Point(111, 63);
			this.cmbOutputDevice.Name = "cmbOutputDevice";
			this.cmbOutputDevice.Size = new System.Drawing.Size(215, 21);
			this.cmbOutputDevice.TabIndex = 5;
			// 
			// passwordTextBox
			// 
			this.passwordTextBox.DataBindings.Add(new System.Windows.Forms.Binding("Enabled", global::SymeZa.AirfoilSpeakers.Properties.Settings.Default, "PasswordEnabled", true, System.Windows.Forms.DataSourceUpdateMode.OnPropertyChanged));
			this.passwordTextBox.Enabled = global::SymeZa.AirfoilSpeakers.Properties.Settings.Default.PasswordEnabled;
			this.passwordTextBox.Location = new System.Drawing.Point(183, 37);
			this.passwordTextBox.Name = "passwordTextBox";
			this.passwordTextBox.Size = new System.Drawing.Size(143, 20);
			this.passwordTextBox.TabIndex = 3;
			// 
			// requirePasswordCheckBox
			// 
			this.requirePasswordCheckBox.AutoSize = true;
			this.requirePasswordCheckBox.Checked = global::SymeZa.AirfoilSpeakers.Properties.Settings.Default.PasswordEnabled;
			this.requirePasswordCheckBox.DataBindings.Add(new System.Windows.Forms.Binding("Checked", global::SymeZa.AirfoilSpeakers.Properties.Settings.Default, "PasswordEnabled", true, System.Windows.Forms.DataSourceUpdateMode.OnPropertyChanged));
			this.requirePasswordCheckBox.Location = new System.Drawing.Point(9, 39);
			this.requirePasswordCheckBox.Name = "requirePasswordCheckBox";
			this.requirePasswordCheckBox.Size = new System.Drawing.Size(168, 17);
			this.requirePasswordCheckBox.TabIndex = 2;
			this.requirePasswordCheckBox.Text = "Require password to connect:";
			this.requirePasswordCheckBox.UseVisualStyleBackColor = true;
			// 
			// nameTextBox
			// 
			this.nameTextBox.Location = new System.Drawing.Point(50, 13);
			this.nameTextBox.Name = "nameTextBox";
			this.nameTextBox.Size = new System.Drawing.Size(276, 20);
			this.nameTextBox.TabIndex = 1;
			// 
			// nameLabel
			// 
			this.nameLabel.AutoSize = true;
			this.nameLabel.Location = new System.Drawing.Point(6, 16);
			this.nameLabel.Name = "nameLabel";
			this.nameLabel.Size = new System.Drawing.Size(38, 13);
			this.nameLabel.TabIndex = 0;
			this.nameLabel.Text = "Name:";
			// 
			// AFSConfigWindow
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(356, 212);
			this.Controls.Add(this.speakerGroupBox);
			this.Controls.Add(this.generalGroupBox);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "AFSConfigWindow";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Preferences";
			this.Load += new System.EventHandler(this.AFSConfigWindow_Load);
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.AFSConfigWindow_FormClosing);
			this.generalGroupBox.ResumeLayout(false);
			this.generalGroupBox.PerformLayout();
			this.speakerGroupBox.ResumeLayout(false);
			this.speakerGroupBox.PerformLayout();
			this.ResumeLayout(false);

		}

		#endregion
	}
}
