using System;
using System.Threading;
using System.Windows.Forms;

namespace AirfoilServer.GUI {
	/// <summary>
	/// Shows or hides a form with a short fade through Opacity, on the calling (UI) thread.
	/// </summary>
	static class WindowsHideAnimation {
		const int Steps = 6;
		const int StepMilliseconds = 25;

		/// <summary>
		/// Showing ends with the form visible, in the Normal state and activated; hiding ends with
		/// it not visible. Either way Opacity is 1 afterwards.
		/// </summary>
		public static void ShowHideAnimated(Form form, bool show) {
			if (show) {
				form.Opacity = 0;
				form.WindowState = FormWindowState.Normal;
				form.Visible = true;
				form.Activate();
				PaintNow(form);
				for (int i = 1; i <= Steps; i++) {
					Thread.Sleep(StepMilliseconds);
					form.Opacity = (double)i / Steps;
				}
			} else {
				for (int i = Steps - 1; i >= 0; i--) {
					form.Opacity = (double)i / Steps;
					Thread.Sleep(StepMilliseconds);
				}
				form.Visible = false;
			}
			form.Opacity = 1;
		}

		/// <summary>
		/// Paints the form and its controls before the fade, since no messages run during it.
		/// </summary>
		static void PaintNow(Control control) {
			control.Update();
			foreach (Control child in control.Controls) {
				PaintNow(child);
			}
		}
	}
}
