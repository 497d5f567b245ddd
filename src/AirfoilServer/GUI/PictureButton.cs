using System;
using System.Drawing;
using System.Windows.Forms;

namespace AirfoilServer.GUI {
	/// <summary>
	/// A button made of images: NormalImage, or DownImage while the left button is held down
	/// over it. Click is the Control's own.
	/// </summary>
	public class PictureButton : Control {
		Image mNormalImage;
		Image mDownImage;
		bool mPressed;
		bool mShowDown;

		public PictureButton() {
			SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
				| ControlStyles.OptimizedDoubleBuffer | ControlStyles.SupportsTransparentBackColor, true);
			BackColor = Color.Transparent;
		}

		public Image NormalImage {
			get { return mNormalImage; }
			set {
				mNormalImage = value;
				Invalidate();
			}
		}

		public Image DownImage {
			get { return mDownImage; }
			set {
				mDownImage = value;
				Invalidate();
			}
		}

		void SetShowDown(bool showDown) {
			if (mShowDown == showDown) {
				return;
			}
			mShowDown = showDown;
			Invalidate();
		}

		protected override void OnMouseDown(MouseEventArgs e) {
			if (e.Button == MouseButtons.Left) {
				mPressed = true;
				SetShowDown(true);
			}
			base.OnMouseDown(e);
		}

		protected override void OnMouseMove(MouseEventArgs e) {
			// The mouse is captured while the button is held, so moving off shows NormalImage again.
			if (mPressed) {
				SetShowDown(ClientRectangle.Contains(e.Location));
			}
			base.OnMouseMove(e);
		}

		protected override void OnMouseUp(MouseEventArgs e) {
			if (e.Button == MouseButtons.Left) {
				mPressed = false;
				SetShowDown(false);
			}
			base.OnMouseUp(e);
		}

		protected override void OnPaint(PaintEventArgs e) {
			base.OnPaint(e);

			Image image = (mShowDown && mDownImage != null) ? mDownImage : mNormalImage;
			if (image != null) {
				e.Graphics.DrawImage(image, ClientRectangle);
			}
		}
	}
}
