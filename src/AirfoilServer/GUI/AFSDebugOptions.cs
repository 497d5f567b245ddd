using System;
using System.Drawing;
using System.Windows.Forms;

namespace AirfoilServer.GUI {
	/// <summary>
	/// Chooses the log level for this run only; the DebugLevel setting is not saved.
	/// </summary>
	public class AFSDebugOptions : Form {
		int mDebugLevel;
		Label mLevelLabel;
		ComboBox mLevelComboBox;
		Button mOKButton;

		public AFSDebugOptions() {
			mDebugLevel = Properties.Settings.Default.DebugLevel;

			mLevelLabel = new Label();
			mLevelLabel.AutoSize = true;
			mLevelLabel.Location = new Point(12, 15);
			mLevelLabel.Text = "Log level:";

			mLevelComboBox = new ComboBox();
			mLevelComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
			mLevelComboBox.Location = new Point(80, 12);
			mLevelComboBox.Size = new Size(220, 21);
			// The item index is the level.
			mLevelComboBox.Items.AddRange(new object[] {
				"0 - Off",
				"1 - Normal",
				"2 - Verbose",
				"3 - Very verbose (each audio fill)" });
			if (mDebugLevel >= 0 && mDebugLevel < mLevelComboBox.Items.Count) {
				mLevelComboBox.SelectedIndex = mDebugLevel;
			}
			mLevelComboBox.SelectedIndexChanged += delegate(object sender, EventArgs e) {
				mDebugLevel = mLevelComboBox.SelectedIndex;
			};

			mOKButton = new Button();
			mOKButton.Location = new Point(225, 45);
			mOKButton.Size = new Size(75, 23);
			mOKButton.Text = "OK";
			mOKButton.DialogResult = DialogResult.OK;

			AcceptButton = mOKButton;
			ClientSize = new Size(312, 80);
			Controls.Add(mLevelLabel);
			Controls.Add(mLevelComboBox);
			Controls.Add(mOKButton);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			StartPosition = FormStartPosition.CenterScreen;
			Text = "Debug Options";
		}

		/// <summary>
		/// Starts at the saved DebugLevel setting and follows the chosen level.
		/// </summary>
		public int DebugLevel {
			get { return mDebugLevel; }
		}
	}
}
