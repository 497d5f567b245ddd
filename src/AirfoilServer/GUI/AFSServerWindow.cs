/*
 * Shows the current connection in a borderless, always-redrawn window: computer name, status text,
 * a volume slider and spectrum meters, plus a tray icon whose menu opens the window, preferences,
 * help and exit. The controller's connection, volume and health events all call RefreshDisplay,
 * which pulls the current state from the controller. The slider writes changes back to the
 * connection. The window paints its own caption strip, clips itself to a rounded shape, and moves
 * by dragging anywhere on it. Loading starts the controller and an automatic update check, and
 * closing stops the controller.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.Design;

using AirfoilServer;
using AirfoilServer.ApplicationSupport;
using AirfoilServer.AirTunes;
using AirfoilServer.Utilities;
using AirfoilServer.SpecMeter;

using Drawing2D = System.Drawing.Drawing2D;

namespace AirfoilServer.GUI
{
	internal partial class AFSServerWindow : Form
	{
		AFSServerController mServerController;
		UpdateChecker mUpdateChecker = new UpdateChecker("com.symeza.AirfoilSpeakersWindows", false);
		/// <summary>
		/// Raised by the Exit menu item after Close, with null event args.
		/// </summary>
		public EventHandler ExitRequested;

		/// <summary>
		/// Drag state: mClickedPoint holds the cursor position in client coordinates at mouse down,
		/// and is only used while mIsDragging is true.
		/// </summary>
		bool mIsDragging = false;
		/// <summary>
		/// Used as the width and height of each corner arc's bounding box, so the corners have a
		/// radius of half this value.
		/// </summary>
		int CurveRadius = 20;
		Point mClickedPoint;

		public AFSServerWindow(AFSServerController serverController)
		{
			mServerController = serverController;
			mServerController.InvokeObject = this;

			this.mServerController.CurrentConnectionDidChange +=
				new EventHandler(RefreshDisplayDelegate);

			this.mServerController.CurrentConnectionVolumeDidChange +=
				new EventHandler(RefreshDisplayDelegate);

			this.mServerController.CurrentConnectionHealthDidChange +=
				new EventHandler(RefreshDisplayDelegate);

			// The designer must run first, because the background image and region both read
			// Width, Height and Text, which it sets through ClientSize (268x207).
			InitializeComponent();
			GenerateBackgroundImage();

			this.Region = new Region(GetWindowShape());

			// Moving the slider sets the current connection's volume, and does nothing while there
			// is no connection.
			this.volumeSlider.ValueChanged += delegate(Object sender, EventArgs e)
			{
				if (mServerController.CurrentConnection == null)
					return;

				mServerController.CurrentConnection.PlaybackVolume = this.volumeSlider.Value;
			};
		}

		/// <summary>
		/// Dead health turns both labels red and Unhappy turns them yellow; any other health, or no
		/// connection, leaves them white.
		/// </summary>
		void SetStatusColor()
		{
			var connection = mServerController.CurrentConnection;
			var color = Color.White;
			if (connection != null)
			{
				switch (connection.Health)
				{
					case AFSConnectionHealth.Dead:
						color = Color.Red; break;
					case AFSConnectionHealth.Unhappy:
						color = Color.Yellow; break;
				}
			}
			this.serverLabel.ForeColor = color;
			this.statusLabel.ForeColor = color;
		}

		/// <summary>
		/// With a connection, the slider mirrors its volume and the meters show its data; without
		/// one, the slider is zeroed and disabled and the meters are cleared.
		/// </summary>
		void RefreshDisplay()
		{
			var connection = mServerController.CurrentConnection;

			if (connection != null)
			{
				this.volumeSlider.Value = connection.PlaybackVolume;
				this.volumeSlider.Enabled = true;

				this.fxSpecMetersView.Meters = connection.Meters;
			}
			else
			{
				this.volumeSlider.Value = 0;
				this.volumeSlider.Enabled = false;

				this.fxSpecMetersView.Meters = null;
			}
			SetStatusColor();
		}

		void RefreshDisplayDelegate(Object sender, EventArgs e)
		{
			RefreshDisplay();
		}

		/// <summary>
		/// Marshals the slider update onto the UI thread with Invoke; senders that are not an
		/// AFSConnection are ignored.
		/// </summary>
		void connection_PlaybackVolumeChanged(object sender, EventArgs e)
		{
			var connection = sender as AFSConnection;
			if (connection != null)
				this.Invoke(new System.Windows.Forms.MethodInvoker(
					delegate()
					{
						this.volumeSlider.Value = connection.PlaybackVolume;
					}));
		}

		public string ComputerName
		{
			set
			{
				// A null value restores the same placeholder text the designer sets.
				this.serverLabel.Text = (value != null) ? value : "Waiting...";
				SetStatusColor();
			}
		}

		public string StatusText
		{
			set
			{
				this.statusLabel.Text = (value != null) ? value : "Waiting for connection...";
				SetStatusColor();
			}
		}

		public string NotifyIconStatusText
		{
			set
			{
				// Unlike the label setters, this has no null fallback.
				this.currentStatusToolStripMenuItem.Text = value;
			}
		}

		override protected void OnClosed(EventArgs e)
		{
			// The controller is stopped before the base class raises Closed.
			mServerController.Stop();
			// Mono finalizes the tray icon again at exit even after it is disposed, and then fails
			// or hangs talking to the X server.
			GC.SuppressFinalize(notifyIcon);

			base.OnClosed(e);
		}

		override protected void OnLoad(EventArgs e)
		{
			// The controller starts before base.OnLoad raises Load.
			mServerController.Run();

			mUpdateChecker.AutoCheckForLatest();

			base.OnLoad(e);
		}

		override protected void OnBackColorChanged(EventArgs e)
		{
			// The background bakes in BackColor, so it must be redrawn when that colour changes.
			GenerateBackgroundImage();

			base.OnBackColorChanged(e);
		}

		override protected void OnMouseDown(MouseEventArgs e)
		{
			mIsDragging = true;
			mClickedPoint = new Point(e.X, e.Y);

			base.OnMouseDown(e);
		}

		override protected void OnMouseUp(MouseEventArgs e)
		{
			mIsDragging = false;

			base.OnMouseUp(e);
		}

		override protected void OnMouseMove(MouseEventArgs e)
		{
			if (mIsDragging)
			{
				// Subtracting the grab point keeps it under the cursor: grabbed at client (30,10),
				// with the cursor now at screen (500,300), the window moves to (470,290).
				Point ptNew = this.PointToScreen(e.Location);
				ptNew.Offset(mClickedPoint.X * (-1), mClickedPoint.Y * (-1));

				this.Location = ptNew;
			}

			base.OnMouseMove(e);
		}

		Drawing2D.GraphicsPath GetWindowShape()
		{
			Drawing2D.GraphicsPath retval = new Drawing2D.GraphicsPath();
			retval.StartFigure();
			// Arcs start at -1 so the outline covers the top and left edge pixels; with Width 268
			// the top-right arc box spans x 248 to 268.
			retval.AddArc(-1, -1, CurveRadius, CurveRadius, 180, 90);
			retval.AddArc(Width - CurveRadius, -1, CurveRadius, CurveRadius, 270, 90);
			retval.AddArc(Width - CurveRadius, Height - CurveRadius, CurveRadius, CurveRadius, 0, 90);
			retval.AddArc(-1, Height - CurveRadius, CurveRadius, CurveRadius, 90, 90);
			retval.CloseFigure();

			return retval;
		}

		/// <summary>
		/// Paints the whole client area in BackColor, then a darker caption strip whose height is
		/// the measured title height plus 6 pixels, a lighter line under it, and the title centred
		/// horizontally and 3 pixels down; for example, a 15-pixel title gives a 21-pixel strip.
		/// </summary>
		void GenerateBackgroundImage()
		{
			Image image = new Bitmap(Width, Height);
			Graphics g = Graphics.FromImage(image);

			g.CompositingQuality = Drawing2D.CompositingQuality.HighQuality;
			g.SmoothingMode = Drawing2D.SmoothingMode.None;

			using (Brush b = new SolidBrush(BackColor))
			{
				g.FillRectangle(b, ClientRectangle);
			}

			int textTopPadding = 6;
			Size textSize;
			TextFormatFlags flags = TextFormatFlags.SingleLine | TextFormatFlags.PathEllipsis;
			using (Font f = SystemFonts.CaptionFont)
			{
				textSize = TextRenderer.MeasureText(g, Text, f, Size, flags);
			}

			int captionHeight = textSize.Height + textTopPadding;

			Drawing2D.GraphicsPath captionPath = new Drawing2D.GraphicsPath();
			captionPath.StartFigure();
			captionPath.AddLine(0, 0, Width, 0);
			captionPath.AddLine(Width, 0, Width, captionHeight);
			captionPath.AddLine(Width, captionHeight, 0, captionHeight);
			captionPath.AddLine(0, captionHeight, 0, 0);
			captionPath.CloseFigure();

			Color topColor = Color.FromArgb(55, 55, 55);
			using (Brush b = new SolidBrush(topColor))
			{
				g.FillPath(b, captionPath);
			}

			Color halfTopColor = Color.FromArgb(80, 80, 80);
			using (Pen p = new Pen(halfTopColor))
			{
				g.DrawLine(p, new Point(0, captionHeight), new Point(Width - 2, captionHeight));
			}

			Point textPoint = new Point();
			// Clamped at 0 so a title wider than the window starts at the left edge instead of a
			// negative X.
			textPoint.X = Math.Max(0, (Width - textSize.Width) / 2);
			textPoint.Y = textTopPadding / 2;
			using (Font f = SystemFonts.CaptionFont)
			{
				TextRenderer.DrawText(g, Text, f, textPoint, Color.White);
			}

			g.Flush();
			g.Dispose();

			this.BackgroundImage = image;
		}

		private void closeButton_Click(object sender, EventArgs e)
		{
			// Plays the hide animation and then hides the window.
			WindowsHideAnimation.ShowHideAnimated(this, false);
			this.Visible = false;
			return;
		}

		private void notifyIcon_MouseDoubleClick(object sender, MouseEventArgs e)
		{
			// A hidden window is shown with the animation; a visible one is restored from
			// minimized and brought to the front.
			if (!this.Visible)
			{
				WindowsHideAnimation.ShowHideAnimated(this, true);
				return;
			}
			this.WindowState = FormWindowState.Normal;
			this.Visible = true;
			this.Activate();
			this.Focus();
		}

		private void showAirfoilSpeakersToolStripMenuItem_Click(object sender, EventArgs e)
		{
			if (!this.Visible)
			{
				WindowsHideAnimation.ShowHideAnimated(this, true);
				return;
			}
			this.WindowState = FormWindowState.Normal;
			this.Visible = true;
			this.Activate();
			this.Focus();
		}

		private void exitToolStripMenuItem_Click(object sender, EventArgs e)
		{
			// Close runs OnClosed, so the controller is stopped before ExitRequested is raised.
			Close();

			if (ExitRequested != null)
				ExitRequested(this, null);
			return;
		}

		private void preferencesToolStripMenuItem_Click(object sender, EventArgs e)
		{
			// The shared preferences window is reused while alive and recreated if it is null or
			// disposed.
			if (Program.ConfigWindow == null
				|| Program.ConfigWindow.IsDisposed)
			{
				Program.ConfigWindow = new AFSConfigWindow();
				Program.ConfigWindow.Visible = true;
			}
			else
			{
				Program.ConfigWindow.Visible = true;
				Program.ConfigWindow.BringToFront();
				Program.ConfigWindow.Focus();
			}
			return;
		}
		private void airfoilSpeakersManualToolStripMenuItem_Click(object sender, EventArgs e)
		{
			System.Windows.Forms.Help.ShowHelp(this, "AirfoilSpeakers.chm");
		}

		private void aboutAirfoilSpeakersToolStripMenuItem_Click(object sender, EventArgs e)
		{
			AboutBox AppAbout = new AboutBox();
			// Modal with the tray menu as owner, and disposed once the dialog returns.
			AppAbout.ShowDialog(this.notifyContextMenu);
			AppAbout.Dispose();
		}

		private void contactSupportToolStripMenuItem_Click(object sender, EventArgs e)
		{
			// If no browser can be launched, the address is shown in an error box instead.
			try
			{
				Process.Start("http://www.vendor.example/support/supportRequest.php");
			}
			catch (Exception)
			{
				MessageBox.Show(String.Format("Airfoil Speakers was unable to launch your default web browser. Please visit {0}", "http://www.vendor.example/support/supportRequest.php"), "Airfoil Speakers", MessageBoxButtons.OK, MessageBoxIcon.Stop);
			}
			return;
		}

		private void visitSymeZacomToolStripMenuItem_Click(object sender, EventArgs e)
		{
			// Same fallback as the support item: show the address if launching fails.
			try
			{
				Process.Start("http://www.vendor.example/");
			}
			catch (Exception)
			{
				MessageBox.Show(String.Format("Airfoil Speakers was unable to launch your default web browser. Please visit {0}", "http://www.vendor.example/"), "Airfoil Speakers", MessageBoxButtons.OK, MessageBoxIcon.Stop);
			}
			return;
		}

		private void AFSServerWindow_Load(object sender, EventArgs e)
		{

		}
	}
}
