/*
 * Adapts a Windows Forms timer to ITimer, re-raising its Tick with the WFTimer as sender, so ticks
 * run on the UI thread's message loop.
 */
using System;
using System.Windows.Forms;

namespace AirfoilServer.ApplicationSupport {
	public class WFTimer : ITimer, IDisposable {
		Timer mTimer;

		public WFTimer() {
			mTimer = new Timer();
			mTimer.Tick += delegate(object sender, EventArgs e) {
				OnTick(e);
			};
		}
		#region Timer Members

		public void Start() {
			mTimer.Start();
		}

		public void Stop() {
			mTimer.Stop();
		}

		/// <summary>
		/// Passed straight through, so Windows Forms' own check rejects values below 1.
		/// </summary>
		public int Interval {
			get {
				return mTimer.Interval;
			}
			set {
				mTimer.Interval = value;
			}
		}

		public bool Enabled {
			get {
				return mTimer.Enabled;
			}
			set {
				mTimer.Enabled = value;
			}
		}

		public void Dispose() {
			mTimer.Dispose();
		}

		protected void OnTick(EventArgs e) {
			if (Tick != null) {
				Tick(this, e);
			}
		}

		public event EventHandler Tick;

		#endregion
	}
}
