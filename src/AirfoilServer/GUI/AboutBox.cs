using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

using SymeZa.AirfoilSpeakers.GUI;

namespace AirfoilServer.GUI {
	/// <summary>
	/// A borderless box the size of the AboutBox picture, with the product name, version and
	/// copyright scrolling over its lower half. A click anywhere or Escape closes it.
	/// </summary>
	public class AboutBox : Form {
		TextScroller mScroller;

		public AboutBox() {
			Image background = Properties.Resources.AboutBox;

			FormBorderStyle = FormBorderStyle.None;
			StartPosition = FormStartPosition.CenterScreen;
			ShowInTaskbar = false;
			Text = "About " + Application.ProductName;
			BackgroundImage = background;
			BackgroundImageLayout = ImageLayout.None;
			ClientSize = background.Size;

			mScroller = new TextScroller();
			mScroller.BackColor = Color.Transparent;
			mScroller.ForeColor = Color.White;
			// The bounds are set before Lines, which measures the text against the width.
			mScroller.Bounds = new Rectangle(10, ClientSize.Height / 2, ClientSize.Width - 20, ClientSize.Height / 2 - 10);
			mScroller.Lines = GetLines();
			mScroller.Click += delegate(object sender, EventArgs e) {
				Close();
			};
			Controls.Add(mScroller);
		}

		static string[] GetLines() {
			string copyright = null;
			object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyCopyrightAttribute), false);
			if (attributes.Length > 0) {
				copyright = ((AssemblyCopyrightAttribute)attributes[0]).Copyright;
			}

			if (String.IsNullOrEmpty(copyright)) {
				return new string[] { "<b>" + Application.ProductName, "Version " + Application.ProductVersion };
			}
			return new string[] { "<b>" + Application.ProductName, "Version " + Application.ProductVersion, copyright };
		}

		protected override void OnLoad(EventArgs e) {
			base.OnLoad(e);
			mScroller.Start();
		}

		protected override void OnClick(EventArgs e) {
			base.OnClick(e);
			Close();
		}

		protected override bool ProcessDialogKey(Keys keyData) {
			if (keyData == Keys.Escape) {
				Close();
				return true;
			}
			return base.ProcessDialogKey(keyData);
		}
	}
}
