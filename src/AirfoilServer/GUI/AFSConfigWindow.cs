/*
 * Edits preferences kept in the application settings. Bound check boxes write settings as they
 * change; name, password and start-at-login are loaded on open and written back on close, when
 * settings are saved.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using AirfoilServer.Utilities;

namespace AirfoilServer.GUI {
    public class AFSConfigWindow : Form {
        private IContainer components;
        private GroupBox generalGroupBox;
        private CheckBox autoUpdateCheckBox;
        private CheckBox stayOntopCheckBox;
        private CheckBox startAtLoginCheckBox;
        private GroupBox speakerGroupBox;
        private TextBox passwordTextBox;
        private CheckBox requirePasswordCheckBox;
        private TextBox nameTextBox;
        private Label nameLabel;

        public AFSConfigWindow() {
            InitializeComponent();
        }

        /// <summary>
        /// These three controls are not data-bound, so they are copied in here; start-at-login
        /// comes from AutoStart's registry state.
        /// </summary>
        private void AFSConfigWindow_Load(object sender, EventArgs e) {
            nameTextBox.Text = Properties.Settings.Default.HostName;
            passwordTextBox.Text = Properties.Settings.Default.Password;
            startAtLoginCheckBox.Checked = AutoStart.Current.EnabledThroughRegistry;
        }


        /// <summary>
        /// Save also persists the values the bound check boxes already wrote, and start-at-login
        /// goes through AutoStart, not settings.
        /// </summary>
        private void AFSConfigWindow_FormClosing(object sender, FormClosingEventArgs e) {
            if (Properties.Settings.Default.HostName != nameTextBox.Text) {
                Properties.Settings.Default.HostName = nameTextBox.Text;
            }
            if (Properties.Settings.Default.Password != passwordTextBox.Text) {
                Properties.Settings.Default.Password = passwordTextBox.Text;
            }
            Properties.Settings.Default.Save();

            AutoStart.Current.EnabledThroughRegistry = startAtLoginCheckBox.Checked;
        }

        protected override void Dispose(bool disposing) {
            if (disposing && components != null) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Binding PasswordEnabled to both the check box's Checked and the password box's Enabled
        /// enables the text box as soon as the box is ticked.
        /// </summary>
        private void InitializeComponent() {
            generalGroupBox = new GroupBox();
            autoUpdateCheckBox = new CheckBox();
            stayOntopCheckBox = new CheckBox();
            startAtLoginCheckBox = new CheckBox();
            speakerGroupBox = new GroupBox();
            passwordTextBox = new TextBox();
            requirePasswordCheckBox = new CheckBox();
            nameTextBox = new TextBox();
            nameLabel = new Label();
            generalGroupBox.SuspendLayout();
            speakerGroupBox.SuspendLayout();
            SuspendLayout();
            // 
            // generalGroupBox
            // 
            generalGroupBox.Controls.Add(autoUpdateCheckBox);
            generalGroupBox.Controls.Add(stayOntopCheckBox);
            generalGroupBox.Controls.Add(startAtLoginCheckBox);
            generalGroupBox.Location = new Point(12, 12);
            generalGroupBox.Name = "generalGroupBox";
            generalGroupBox.Size = new Size(332, 86);
            generalGroupBox.TabIndex = 0;
            generalGroupBox.TabStop = false;
            generalGroupBox.Text = "General";
            // 
            // autoUpdateCheckBox
            // 
            autoUpdateCheckBox.AutoSize = true;
            autoUpdateCheckBox.Checked = Properties.Settings.Default.AutoUpdateCheck;
            autoUpdateCheckBox.CheckState = CheckState.Checked;
            autoUpdateCheckBox.DataBindings.Add(new Binding("Checked", Properties.Settings.Default, "AutoUpdateCheck", true, DataSourceUpdateMode.OnPropertyChanged));
            autoUpdateCheckBox.Location = new Point(6, 65);
            autoUpdateCheckBox.Name = "autoUpdateCheckBox";
            autoUpdateCheckBox.Size = new Size(220, 17);
            autoUpdateCheckBox.TabIndex = 2;
            autoUpdateCheckBox.Text = "Automatically check for software updates";
            autoUpdateCheckBox.UseVisualStyleBackColor = true;
            // 
            // stayOntopCheckBox
            // 
            stayOntopCheckBox.AutoSize = true;
            stayOntopCheckBox.Checked = Properties.Settings.Default.AlwaysOnTop;
            stayOntopCheckBox.DataBindings.Add(new Binding("Checked", Properties.Settings.Default, "AlwaysOnTop", true, DataSourceUpdateMode.OnPropertyChanged));
            stayOntopCheckBox.Location = new Point(6, 42);
            stayOntopCheckBox.Name = "stayOntopCheckBox";
            stayOntopCheckBox.Size = new Size(168, 17);
            stayOntopCheckBox.TabIndex = 1;
            stayOntopCheckBox.Text = "Float above other applications";
            stayOntopCheckBox.UseVisualStyleBackColor = true;
            // 
            // startAtLoginCheckBox
            // 
            startAtLoginCheckBox.AutoSize = true;
            startAtLoginCheckBox.Location = new Point(6, 19);
            startAtLoginCheckBox.Name = "startAtLoginCheckBox";
            startAtLoginCheckBox.Size = new Size(161, 17);
            startAtLoginCheckBox.TabIndex = 0;
            startAtLoginCheckBox.Text = "Start Airfoil Speakers at login";
            startAtLoginCheckBox.UseVisualStyleBackColor = true;
            // 
            // speakerGroupBox
            // 
            speakerGroupBox.Controls.Add(passwordTextBox);
            speakerGroupBox.Controls.Add(requirePasswordCheckBox);
            speakerGroupBox.Controls.Add(nameTextBox);
            speakerGroupBox.Controls.Add(nameLabel);
            speakerGroupBox.Location = new Point(12, 104);
            speakerGroupBox.Name = "speakerGroupBox";
            speakerGroupBox.Size = new Size(332, 63);
            speakerGroupBox.TabIndex = 1;
            speakerGroupBox.TabStop = false;
            speakerGroupBox.Text = "Speaker";
            // 
            // passwordTextBox
            // 
            passwordTextBox.DataBindings.Add(new Binding("Enabled", Properties.Settings.Default, "PasswordEnabled", true, DataSourceUpdateMode.OnPropertyChanged));
            passwordTextBox.Enabled = Properties.Settings.Default.PasswordEnabled;
            passwordTextBox.Location = new Point(183, 37);
            passwordTextBox.Name = "passwordTextBox";
            passwordTextBox.Size = new Size(143, 20);
            passwordTextBox.TabIndex = 3;
            // 
            // requirePasswordCheckBox
            // 
            requirePasswordCheckBox.AutoSize = true;
            requirePasswordCheckBox.Checked = Properties.Settings.Default.PasswordEnabled;
            requirePasswordCheckBox.DataBindings.Add(new Binding("Checked", Properties.Settings.Default, "PasswordEnabled", true, DataSourceUpdateMode.OnPropertyChanged));
            requirePasswordCheckBox.Location = new Point(9, 39);
            requirePasswordCheckBox.Name = "requirePasswordCheckBox";
            requirePasswordCheckBox.Size = new Size(168, 17);
            requirePasswordCheckBox.TabIndex = 2;
            requirePasswordCheckBox.Text = "Reqiure password to connect:";
            requirePasswordCheckBox.UseVisualStyleBackColor = true;
            // 
            // nameTextBox
            // 
            nameTextBox.Location = new Point(50, 13);
            nameTextBox.Name = "nameTextBox";
            nameTextBox.Size = new Size(276, 20);
            nameTextBox.TabIndex = 1;
            // 
            // nameLabel
            // 
            nameLabel.AutoSize = true;
            nameLabel.Location = new Point(6, 16);
            nameLabel.Name = "nameLabel";
            nameLabel.Size = new Size(38, 13);
            nameLabel.TabIndex = 0;
            nameLabel.Text = "Name:";
            // 
            // AFSConfigWindow
            // 
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(356, 176);
            Controls.Add(speakerGroupBox);
            Controls.Add(generalGroupBox);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "AFSConfigWindow";
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Preferences";
            FormClosing += new FormClosingEventHandler(AFSConfigWindow_FormClosing);
            Load += new EventHandler(AFSConfigWindow_Load);
            generalGroupBox.ResumeLayout(false);
            generalGroupBox.PerformLayout();
            speakerGroupBox.ResumeLayout(false);
            speakerGroupBox.PerformLayout();
            ResumeLayout(false);
        }
    }
}
