/*
 * Keeps one server running and tracks which accepted sender is current, turning the server's
 * per-connection events into controller events for the window and tray. Each server callback goes
 * through Invoke, which posts it to InvokeObject's thread when the caller is on another thread and
 * otherwise runs it inline. A new connection replaces the current one and stops the previous one.
 * A one-second timer drives the time display while a connection is current. Run creates that timer
 * before starting the server, because the accept handler starts it.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using AirfoilServer.AirTunes;
using AirfoilServer.ApplicationSupport;

namespace AirfoilServer {
	/// <summary>
	/// Owns the server and follows its current connection: the newest accepted sender, the one
	/// before it being stopped. Its events are raised on InvokeObject's thread.
	/// </summary>
	class AFSServerController {
		AFSServer mServer = new AFSServer();
		AFSConnection mCurrentConnection;
		/// <summary>
		/// Set when a connection becomes current; SmallStatusText measures the connected time from
		/// it.
		/// </summary>
		DateTime mConnectedTime;
		ITimer mTimeTimer;
		ISynchronizeInvoke mInvokeObject;

		public event EventHandler CurrentConnectionDidChange;
		public event EventHandler CurrentConnectionTimeDidChange;
		public event EventHandler CurrentStatusTextDidChange;
		public event EventHandler CurrentConnectionHealthDidChange;
		public event EventHandler CurrentConnectionVolumeDidChange;

		public AFSServerController() {
			mServer.AcceptedConnection += new ConnectionEventHandler(server_AcceptedConnection);
			mServer.ConnectionDidStop += new ConnectionEventHandler(server_ConnectionDidStop);
			// Events from a connection that is no longer current are dropped, because
			// RaiseForCurrent compares against the current connection on the invoke thread.
			mServer.ConnectionStatusTextChanged += delegate(AFSServer server, AFSConnection connection) {
				RaiseForCurrent(connection, CurrentStatusTextDidChange);
			};
			mServer.ConnectionHealthChanged += delegate(AFSServer server, AFSConnection connection) {
				RaiseForCurrent(connection, CurrentConnectionHealthDidChange);
			};
		}

		/// <summary>
		/// When this is null, or when the caller is already on its thread, handlers and events run
		/// inline on the thread that raised them.
		/// </summary>
		public ISynchronizeInvoke InvokeObject {
			get { return mInvokeObject; }
			set { mInvokeObject = value; }
		}

		/// <summary>
		/// Publishes the speaker under the HostName setting, the machine's name when it is empty.
		/// </summary>
		public void Run() {
			if (string.IsNullOrEmpty(Properties.Settings.Default.HostName)) {
				Properties.Settings.Default.HostName = Environment.MachineName;
			}
			mTimeTimer = Program.Ctx.CreateTimer();
			mTimeTimer.Interval = 1000;
			mTimeTimer.Tick += delegate(object sender, EventArgs e) {
				OnEvent(CurrentConnectionTimeDidChange);
			};
			mServer.Run();
		}

		public void Stop() {
			// Null when Stop comes before Run.
			if (mTimeTimer != null) {
				mTimeTimer.Stop();
				mTimeTimer.Dispose();
			}
			mServer.Stop();
		}

		public AFSConnection CurrentConnection {
			get { return mCurrentConnection; }
		}

		/// <summary>
		/// The current sender's name; null with no connection or before the sender gave it.
		/// </summary>
		public string RemoteComputerName {
			get { return mCurrentConnection == null ? null : mCurrentConnection.RemoteComputerName; }
		}

		/// <summary>
		/// The window's status line: the time connected, or null while waiting.
		/// </summary>
		public string SmallStatusText {
			get {
				if (mCurrentConnection == null) {
					return null;
				}
				// TotalMinutes folds hours into minutes: 1 h 5 min 7 s shows "Connected for
				// 65:07".
				TimeSpan connected = DateTime.Now - mConnectedTime;
				return string.Format("Connected for {0}:{1:00}", (int)connected.TotalMinutes, connected.Seconds);
			}
		}

		/// <summary>
		/// The tray menu's status.
		/// </summary>
		public string FullStatusText {
			get {
				if (mCurrentConnection == null) {
					return "Waiting for connection...";
				}
				return RemoteComputerName == null ? "Connected" : "Connected to " + RemoteComputerName;
			}
		}

		void server_AcceptedConnection(AFSServer server, AFSConnection connection) {
			Invoke(delegate() {
				// The new connection becomes current before the previous one is stopped, so a
				// later stop notice for the previous one fails the check in
				// server_ConnectionDidStop and leaves the new one in place.
				AFSConnection previous = mCurrentConnection;
				mCurrentConnection = connection;
				mConnectedTime = DateTime.Now;
				// The handler captures this connection, so volume changes stop being raised once
				// another connection is current.
				connection.PlaybackVolumeChanged += delegate(object sender, EventArgs e) {
					RaiseForCurrent(connection, CurrentConnectionVolumeDidChange);
				};
				mTimeTimer.Start();
				if (previous != null) {
					previous.Stop();
				}
				OnEvent(CurrentConnectionDidChange);
			});
		}

		void server_ConnectionDidStop(AFSServer server, AFSConnection connection) {
			Invoke(delegate() {
				// A stop of a connection that was already replaced changes nothing.
				if (connection != mCurrentConnection) {
					return;
				}
				mCurrentConnection = null;
				mTimeTimer.Stop();
				OnEvent(CurrentConnectionDidChange);
			});
		}

		void RaiseForCurrent(AFSConnection connection, EventHandler handler) {
			Invoke(delegate() {
				if (connection == mCurrentConnection) {
					OnEvent(handler);
				}
			});
		}

		void Invoke(MethodInvoker method) {
			if (mInvokeObject != null && mInvokeObject.InvokeRequired) {
				// BeginInvoke only queues the call, so the update runs after the server's handler
				// has returned.
				mInvokeObject.BeginInvoke(method, null);
			} else {
				method();
			}
		}

		void OnEvent(EventHandler handler) {
			if (handler != null) {
				handler(this, EventArgs.Empty);
			}
		}
	}
}
