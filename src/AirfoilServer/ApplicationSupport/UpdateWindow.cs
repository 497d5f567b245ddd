/*
 * Shows a topmost prompt announcing the update described by an UpdateResult, sized to fit its
 * message. The constructor fills in the title and text and then resizes the top panel and the
 * window. Download and More Info mark the dialog OK, hide it and open the result's direct download
 * or download page. Later only hides it.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Reflection;
using System.Diagnostics;

namespace AirfoilServer.ApplicationSupport {
    class UpdateWindow : Form {
        UpdateResult res;
        private IContainer components;
        private Panel panel1;
        private Button moreInfoButton;
        private Button laterButton;
        private Button downloadButton;
        private Label infoLabel;
        private Panel panel2;

        public UpdateWindow(UpdateResult result) {
            res = result;
            InitializeComponent();
            this.Text = String.Format("A new version of {0} is available", Assembly.GetExecutingAssembly().GetName().Name);
            // Two line breaks ({3}{3}) separate the fixed sentence from the update message ({2}),
            // so a longer message makes the label, and the window resized below, taller.
            infoLabel.Text = String.Format( "The latest version of {0} is {1}. Download directly or click \"More Info\" to go to the {0} website.{3}{3}{2}.", Assembly.GetExecutingAssembly().GetName().Name, result.Version,result.UpdateMessage, Environment.NewLine);
            // Cancel stays the result unless Download or More Info replaces it with OK, so a
            // caller can tell whether Later was chosen.
            DialogResult = DialogResult.Cancel;
            // The height outside both panels must be taken before panel1 is resized. With panels
            // of 35 and 39 and a Height of 113, it is 39, and a label needing 120 gives 120 + 39 +
            // 39 = 198.
            int outsideHeight = (this.Height - (panel1.Height + panel2.Height));
            int buttonPanelHeight = panel2.Height;
            // The label fills panel1, so giving panel1 the label's preferred height fits the whole
            // message.
            panel1.Height = infoLabel.PreferredHeight;
            this.Height = panel1.Height + buttonPanelHeight + outsideHeight;
        }

        private void downloadButton_Click(object sender, EventArgs e) {
            DialogResult = DialogResult.OK;
            Hide();
            GoURL(res.DirectDownload);
        }

        private void laterButton_Click(object sender, EventArgs e) {
            Hide();
        }

        private void moreInfoButton_Click(object sender, EventArgs e) {
            DialogResult = DialogResult.OK;
            Hide();
            GoURL(res.DownloadPage);
        }

        /// <summary>
        /// If the browser cannot be started, the error box shows the URL so the user can still open
        /// it by hand.
        /// </summary>
        private void GoURL(string url) {
            try {
                Process.Start(url);
            } catch (Exception) {
                MessageBox.Show(String.Format("Airfoil Speakers was unable to launch your default web browser. Please visit {0}", url), "Airfoil Speakers", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        protected override void Dispose(bool disposing) {
            if (disposing && components != null) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The label fills the white top panel, and the buttons sit bottom-right in the bottom
        /// panel. There is no title-bar close box, so the buttons are the only controls offered for
        /// leaving.
        /// </summary>
        private void InitializeComponent() {
            panel1 = new Panel();
            infoLabel = new Label();
            moreInfoButton = new Button();
            laterButton = new Button();
            downloadButton = new Button();
            panel2 = new Panel();
            panel1.SuspendLayout();
            panel2.SuspendLayout();
            SuspendLayout();
            // 
            // panel1
            // 
            panel1.BackColor = Color.White;
            panel1.Controls.Add(infoLabel);
            panel1.Dock = DockStyle.Top;
            panel1.Location = new Point(0, 0);
            panel1.Name = "panel1";
            panel1.Size = new Size(410, 35);
            panel1.TabIndex = 0;
            // 
            // infoLabel
            // 
            infoLabel.Dock = DockStyle.Fill;
            infoLabel.Location = new Point(0, 0);
            infoLabel.Name = "infoLabel";
            infoLabel.Padding = new Padding(5);
            infoLabel.Size = new Size(410, 35);
            infoLabel.TabIndex = 0;
            infoLabel.Text = "label1";
            // 
            // moreInfoButton
            // 
            moreInfoButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            moreInfoButton.Location = new Point(326, 3);
            moreInfoButton.Name = "moreInfoButton";
            moreInfoButton.Size = new Size(75, 23);
            moreInfoButton.TabIndex = 1;
            moreInfoButton.Text = "More Info";
            moreInfoButton.UseVisualStyleBackColor = true;
            moreInfoButton.Click += new EventHandler(moreInfoButton_Click);
            // 
            // laterButton
            // 
            laterButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            laterButton.Location = new Point(245, 4);
            laterButton.Name = "laterButton";
            laterButton.Size = new Size(75, 23);
            laterButton.TabIndex = 2;
            laterButton.Text = "Later";
            laterButton.UseVisualStyleBackColor = true;
            laterButton.Click += new EventHandler(laterButton_Click);
            // 
            // downloadButton
            // 
            downloadButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            downloadButton.Location = new Point(164, 4);
            downloadButton.Name = "downloadButton";
            downloadButton.Size = new Size(75, 23);
            downloadButton.TabIndex = 3;
            downloadButton.Text = "Download";
            downloadButton.UseVisualStyleBackColor = true;
            downloadButton.Click += new EventHandler(downloadButton_Click);
            // 
            // panel2
            // 
            panel2.Controls.Add(downloadButton);
            panel2.Controls.Add(moreInfoButton);
            panel2.Controls.Add(laterButton);
            panel2.Dock = DockStyle.Bottom;
            panel2.Location = new Point(0, 35);
            panel2.Name = "panel2";
            panel2.Size = new Size(410, 39);
            panel2.TabIndex = 4;
            // 
            // UpdateWindow
            // 
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(410, 74);
            ControlBox = false;
            Controls.Add(panel1);
            Controls.Add(panel2);
            MaximizeBox = false;
            MinimizeBox = false;
            MinimumSize = new Size(400, 36);
            Name = "UpdateWindow";
            ShowIcon = false;
            ShowInTaskbar = false;
            SizeGripStyle = SizeGripStyle.Hide;
            Text = "UpdateWindow";
            TopMost = true;
            panel1.ResumeLayout(false);
            panel2.ResumeLayout(false);
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
