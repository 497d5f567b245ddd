/*
 * Classifies a connection as Healthy, Unhappy or Dead from the time since the last packet, using
 * two thresholds, and raises HealthChanged when the class changes. CheckHealth re-arms a single
 * timer for the moment the class could next change. Run stamps the current time as the last packet
 * and enables checks, Stop disables them, and calls made off the UI thread are marshalled onto it.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace AirfoilServer.AirTunes {
	class AFSConnectionHealthWatcher {
		public event HealthWatcherHealthChanged HealthChanged;

		AFSConnectionHealth mHealth;
		DateTime mLastReceivedTime = DateTime.MinValue;
		AirfoilServer.ApplicationSupport.ITimer mTimer;
		TimeSpan mUnhappy;
		TimeSpan mDeath;
		bool mRunning = false;

		public AFSConnectionHealthWatcher(TimeSpan unhappy, TimeSpan death) {
			mHealth = AFSConnectionHealth.Healthy;
			this.mUnhappy = unhappy;
			this.mDeath = death;
			mTimer = Program.Ctx.CreateTimer();
			mTimer.Tick += delegate(object sender, EventArgs e) {
				// Stopped first so the tick fires once; CheckHealth restarts it with a fresh
				// interval.
				mTimer.Stop();
				CheckHealth();
			};
		}

		public void NotePacketReceived() {
			mLastReceivedTime = DateTime.Now;

			// While Healthy, the pending timer already covers the next possible change, so only a
			// recovering link needs an immediate check.
			if (mHealth != AFSConnectionHealth.Healthy) {
				if (Program.Ctx.Invokable.InvokeRequired) {
					Program.Ctx.Invokable.Invoke(new MethodInvoker(delegate() {
						CheckHealth();
					}), null);
					return;
				}
				CheckHealth();
			}
		}

		public AFSConnectionHealth Health {
			get {
				return mHealth;
			}
		}

		private void CheckHealth() {
			if (!mRunning) {
				return;
			}
			mTimer.Stop();
			TimeSpan dt = DateTime.Now - mLastReceivedTime;
			AFSConnectionHealth newHealth = AFSConnectionHealth.Dead;

			if (dt < mUnhappy) {
				newHealth = AFSConnectionHealth.Healthy;
			} else if (dt < mDeath) {
				newHealth = AFSConnectionHealth.Unhappy;
			}
			// Wakes when the class could next change. With unhappy 2 s, death 10 s and dt 0.5 s,
			// the timer fires in 1500 ms; once Dead it polls every second.
			TimeSpan nextCheckIn = TimeSpan.FromSeconds(1);
			if (dt < mUnhappy) {
				nextCheckIn = mUnhappy - dt;
			} else if (dt < mDeath) {
				nextCheckIn = mDeath - dt;
			}
			int intNextCheckIn = (int)nextCheckIn.TotalMilliseconds;
			if (intNextCheckIn < 1) {
				intNextCheckIn = 1000;
			}

			// check again in a while when things *could* change
			mTimer.Interval = intNextCheckIn;
			mTimer.Start();

			if (newHealth != mHealth) {
				mHealth = newHealth;
				OnHealthChanged();
			}
		}

		public void Run() {
			mRunning = true;

			NotePacketReceived();
			if (Program.Ctx.Invokable.InvokeRequired) {
				Program.Ctx.Invokable.Invoke(new MethodInvoker(delegate() {
					CheckHealth();
				}), null);
				return;
			}
			CheckHealth();
		}

		public void Stop() {
			mRunning = false;
			mTimer.Stop();
		}

		protected virtual void OnHealthChanged() {
			if (HealthChanged != null) {
				HealthChanged(this);
			}
		}
	}
}
