/*
 * Draws a spectrum as a row of vertical bars. A timer, recreated whenever Meters, BarSegments or
 * UpdateInterval changes, polls Meters for one value per bar. Each value is snapped to
 * BarVSegments steps, and only the span of bars whose snapped height changed is invalidated.
 * OnPaint then redraws the bars inside the clip, either cut from ForegroundBarImage or filled red.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.ComponentModel;

namespace AirfoilServer.SpecMeter {
	public class FXSpecMetersView : Control {
		Meters mMeters = null;
		int mBarSegments = 21;
		int mBarVSegments = 16; // 0 for no limit
		int mTimerInterval = 40;

		System.Windows.Forms.Timer mTimer = null;
		float[] mCurrentResults = null;
		float[] mNewResults = null;
		Image mFgBarImage = null;

		private System.ComponentModel.IContainer components;


		public FXSpecMetersView() {
			InitializeComponent();

			SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
		}

		/// <summary>
		/// With a foreground image, layout follows the image's size rather than the control's, so
		/// bars line up with the image pixels they are cut from.
		/// </summary>
		int drawWidth {
			get {
				if (mFgBarImage != null) {
					return mFgBarImage.Width;
				} else {
					return Width;
				}
			}
		}

		int drawHeight {
			get {
				if (mFgBarImage != null) {
					return mFgBarImage.Height;
				} else {
					return Height;
				}
			}
		}

		void GetNewResults() {
			if (mMeters == null) {
				return;
			}
			// The previous fetch becomes the baseline for comparison; on the first tick the
			// baseline is null and counts as zero.
			mCurrentResults = mNewResults;
			mNewResults = mMeters.GetLogSpectrum(mBarSegments);

			int minX = -1;
			int maxX = -1;

			for (int i = 0; i < mBarSegments; i++) {
				float cur = mCurrentResults == null ? 0 : mCurrentResults[i];
				float nw = mNewResults == null ? 0 : mNewResults[i];

				if (mBarVSegments != 0) {
					// Snapping hides changes smaller than one step: with 16 steps, 0.52 and 0.53
					// both become 0.5, so no repaint is requested.
					cur = (float)Math.Round(cur * mBarVSegments) / mBarVSegments;
					nw = (float)Math.Round(nw * mBarVSegments) / mBarVSegments;
				}

				if (cur != nw) {
					// Bar bounds use integer division: with width 244 and 21 bars, bar 1 spans 11
					// to 22 and bar 20 ends at 243, so the last column is never drawn.
					int left = drawWidth * i / mBarSegments;
					int right = left + (drawWidth / mBarSegments);
					if (minX == -1 || minX > left) {
						minX = left;
					}
					if (maxX == -1 || maxX < right) {
						maxX = right;
					}
				}
			}
			if (minX != -1) {
				// One rectangle spans from the leftmost to the rightmost changed bar, so unchanged
				// bars between them are repainted too.
				Rectangle invalidRect = new Rectangle(minX, 0, maxX - minX, drawHeight);
				this.Invalidate(invalidRect);
			}
		}

		private void SetupChanged() {
			if (mTimer != null) {
				mTimer.Stop();
				mTimer.Dispose();
				mTimer = null;
			}
			if (mMeters == null) {
				mCurrentResults = null;
				mNewResults = null;
				Invalidate();
				return;
			}

			mCurrentResults = null;
			mNewResults = null;
			Invalidate();

			// Adding the timer to components ties its disposal to the control's Dispose.
			mTimer = new Timer(components);
			mTimer.Tick += delegate(object sender, EventArgs e) {
				GetNewResults();
			};
			mTimer.Interval = mTimerInterval;
			mTimer.Start();
		}

		protected override void OnPaint(PaintEventArgs pe) {
			for (int i = 0; i < mBarSegments; i++) {
				int left = drawWidth * i / mBarSegments;
				int right = left + (drawWidth / mBarSegments);

				// Bars wholly outside the clip are skipped; bars merely touching its edges are
				// still drawn.
				if (left > pe.ClipRectangle.Left + pe.ClipRectangle.Width) {
					// right of the clip area
					continue;
				}
				if (right < pe.ClipRectangle.Left) {
					// left of the clip area
					continue;
				}

				float newResult = mNewResults == null ? 0 : mNewResults[i];

				if (mBarVSegments != 0) {
					newResult = (float)Math.Round(newResult * mBarVSegments) / mBarVSegments;
				}

				// For example, 0.5 on a 78-pixel height gives a 39-pixel bar whose top is at y 39.
				int resultPixels = (int)(newResult * drawHeight);
				Rectangle drawRect = new Rectangle(left, drawHeight - resultPixels, right - left, resultPixels);

				// draw fg
				Brush barBrush = new SolidBrush(Color.Red);
				try {
					if (mFgBarImage != null) {
						// Source and destination rectangles are the same, so each bar reveals the
						// matching part of the image.
						pe.Graphics.DrawImage(mFgBarImage, drawRect, drawRect, GraphicsUnit.Pixel);
					} else {
						// looks better, you can see that there are blocks at the top, unlike the photoshop image
						drawRect.Width -= 2;
						pe.Graphics.FillRectangle(barBrush, drawRect);
					}
				} finally {
					if (barBrush != null) {
						barBrush.Dispose();
						barBrush = null;
					}
				}
			}

			base.OnPaint(pe);
		}

		protected override Size DefaultSize {
			get {
				return new Size(244, 78);
			}
		}

		[Category("Appearance")]
		[DefaultValue(21)]
		[Description("bar segment count")]
		public int BarSegments {
			// Both spectra are indexed up to this count, so a change clears them (and restarts the
			// timer); BarVSegments takes effect on the next tick.
			get {
				return mBarSegments;
			}
			set {
				this.mBarSegments = value;
				SetupChanged();
			}
		}

		[Category("Appearance")]
		[DefaultValue(16)]
		[Description("bar vertical segment count")]
		public int BarVSegments {
			get {
				return mBarVSegments;
			}
			set {
				this.mBarVSegments = value;
			}
		}

		[Category("Behavior")]
		[DefaultValue(40)]
		[Description("how often to update, in milliseconds")]
		public int UpdateInterval {
			get {
				return mTimerInterval;
			}
			set {
				this.mTimerInterval = value;
				SetupChanged();
			}
		}

		[Category("Appearance")]
		[Description("Image to use for the foreground")]
		[DefaultValue(null)]
		public Image ForegroundBarImage {
			get {
				return mFgBarImage;
			}
			set {
				mFgBarImage = value;
			}
		}

		[Browsable(false)]
		public Meters Meters {
			get {
				return mMeters;
			}
			set {
				// Assigning the same instance returns early, so the timer and spectra are not
				// reset.
				if (mMeters == value) {
					return;
				}
				mMeters = value;
				SetupChanged();
			}
		}

		protected override void Dispose(bool disposing) {
			if (disposing && (components != null))
				components.Dispose();
			base.Dispose(disposing);
		}

		private void InitializeComponent() {
			this.components = new System.ComponentModel.Container();
		}
	}
}
