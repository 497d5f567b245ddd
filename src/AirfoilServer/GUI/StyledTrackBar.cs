/*
 * Draws a slider whose Value is a 0..1 fraction and sets it from the mouse's x while the left
 * button is held. GetThumbRange is shared by painting and by SetValueFromX, so the thumb drawn for
 * a value sits where a click would set that value. End images and thumb are drawn at natural size
 * and centred vertically. When disabled, everything is painted faded and any drag stops.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace AirfoilServer.GUI {
	/// <summary>
	/// A horizontal slider for a Value from 0 to 1: LowImage at the left end, HighImage at the
	/// right end and ThumbImage moving on the track between them. Pressing or dragging on the
	/// control sets Value from the mouse's x position.
	/// </summary>
	public class StyledTrackBar : Control {
		/// <summary>
		/// Pixels between an end image and the track range.
		/// </summary>
		const int ImageGap = 4;
		const int TrackThickness = 3;

		float mValue;
		bool mDragging;
		Image mLowImage;
		Image mHighImage;
		Image mThumbImage;

		public event EventHandler ValueChanged;

		public StyledTrackBar() {
			SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
				| ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
		}

		/// <summary>
		/// Clamped to 0..1; ValueChanged is raised only when the stored value changes.
		/// </summary>
		public float Value {
			get { return mValue; }
			set {
				float clamped = Math.Max(0f, Math.Min(1f, value));
				if (clamped == mValue) {
					return;
				}
				mValue = clamped;
				Invalidate();
				OnValueChanged(EventArgs.Empty);
			}
		}

		public Image LowImage {
			get { return mLowImage; }
			set {
				mLowImage = value;
				Invalidate();
			}
		}

		public Image HighImage {
			get { return mHighImage; }
			set {
				mHighImage = value;
				Invalidate();
			}
		}

		public Image ThumbImage {
			get { return mThumbImage; }
			set {
				mThumbImage = value;
				Invalidate();
			}
		}

		protected virtual void OnValueChanged(EventArgs e) {
			if (ValueChanged != null) {
				ValueChanged(this, e);
			}
		}

		int ThumbWidth {
			// Without a ThumbImage, a Height-wide square is still reserved at each end of the
			// range.
			get { return (mThumbImage != null) ? mThumbImage.Width : Height; }
		}

		/// <summary>
		/// The x positions of the thumb's centre at Value 0 and at Value 1.
		/// </summary>
		void GetThumbRange(out int minX, out int maxX) {
			int left = (mLowImage != null) ? mLowImage.Width + ImageGap : 0;
			int right = Width - ((mHighImage != null) ? mHighImage.Width + ImageGap : 0);
			minX = left + ThumbWidth / 2;
			// Width 200, 16-pixel end images, 11-pixel thumb: left 20, right 180, minX 25, maxX
			// 174. Splitting the width into /2 and its remainder keeps odd widths in bounds; Max
			// keeps a too-narrow control from inverting the range.
			maxX = Math.Max(minX, right - (ThumbWidth - ThumbWidth / 2));
		}

		void SetValueFromX(int x) {
			int minX, maxX;
			GetThumbRange(out minX, out maxX);
			// A zero-length range would divide by zero, so Value is left as it is.
			if (maxX == minX) {
				return;
			}
			// With range 25..174, x 100 gives 75/149, about 0.503; positions past either end are
			// clamped by Value.
			Value = (float)(x - minX) / (maxX - minX);
		}

		protected override void OnMouseDown(MouseEventArgs e) {
			if (Enabled && e.Button == MouseButtons.Left) {
				mDragging = true;
				SetValueFromX(e.X);
			}
			base.OnMouseDown(e);
		}

		protected override void OnMouseMove(MouseEventArgs e) {
			if (mDragging && Enabled) {
				SetValueFromX(e.X);
			}
			base.OnMouseMove(e);
		}

		protected override void OnMouseUp(MouseEventArgs e) {
			if (e.Button == MouseButtons.Left) {
				mDragging = false;
			}
			base.OnMouseUp(e);
		}

		protected override void OnEnabledChanged(EventArgs e) {
			// Ends a drag that was under way, so later moves without a new press leave Value
			// alone.
			mDragging = false;
			Invalidate();
			base.OnEnabledChanged(e);
		}

		protected override void OnPaint(PaintEventArgs e) {
			base.OnPaint(e);

			Graphics g = e.Graphics;
			// Disabled, everything is drawn at reduced opacity.
			ImageAttributes attributes = null;
			if (!Enabled) {
				ColorMatrix matrix = new ColorMatrix();
				// Scales alpha, so the images are drawn at 40% opacity.
				matrix.Matrix33 = 0.4f;
				attributes = new ImageAttributes();
				attributes.SetColorMatrix(matrix);
			}
			try {
				if (mLowImage != null) {
					DrawImage(g, mLowImage, 0, (Height - mLowImage.Height) / 2, attributes);
				}
				if (mHighImage != null) {
					DrawImage(g, mHighImage, Width - mHighImage.Width, (Height - mHighImage.Height) / 2, attributes);
				}

				int minX, maxX;
				GetThumbRange(out minX, out maxX);
				int trackY = (Height - TrackThickness) / 2;
				Color trackColor = Enabled ? Color.FromArgb(160, 160, 160) : Color.FromArgb(100, 100, 100);
				using (Brush b = new SolidBrush(trackColor)) {
					g.FillRectangle(b, minX, trackY, maxX - minX, TrackThickness);
				}

				// Value 0.5 over 25..174: Math.Round(74.5) rounds to even, giving 74, so the
				// centre is at 99 and the left edge at 94.
				int thumbX = minX + (int)Math.Round(mValue * (maxX - minX)) - ThumbWidth / 2;
				if (mThumbImage != null) {
					DrawImage(g, mThumbImage, thumbX, (Height - mThumbImage.Height) / 2, attributes);
				}
			} finally {
				if (attributes != null) {
					attributes.Dispose();
				}
			}
		}

		static void DrawImage(Graphics g, Image image, int x, int y, ImageAttributes attributes) {
			Rectangle dest = new Rectangle(x, y, image.Width, image.Height);
			if (attributes == null) {
				g.DrawImage(image, dest);
			} else {
				g.DrawImage(image, dest, 0, 0, image.Width, image.Height, GraphicsUnit.Pixel, attributes);
			}
		}
	}
}
