/*
 * Owns the server window and ends the message loop through ExitThread when the window closes or an
 * exit is requested. On closing, it saves whether the window was hidden as StartMinimized, and Run
 * reads that setting to hide the window at startup. Invokable exposes the form as
 * ISynchronizeInvoke, so other threads can marshal calls onto the UI thread. AudioPlayer uses it
 * this way for DirectSound setup.
 */
using System;
using System.Windows.Forms;
using AirfoilServer.ApplicationSupport;
using System.Runtime.CompilerServices;
using AirfoilServer.IPNetworking;
using System.Net.Sockets;
using System.ComponentModel;
using AirfoilServer.GUI;
using System.Threading;
using AirfoilServer.AirTunes;

namespace AirfoilServer.Glue {
	class AFSApplicationContext_GUI : ApplicationContext, IAFSApplicationContext  {
		public AFSServerWindow mAFSWindowForm;
		AFSServerController mServerController;

		public AFSServerWindow AFSMainForm {
			get { return mAFSWindowForm; }
		}

		public ISynchronizeInvoke Invokable {
			get { return AFSMainForm; }
		}

		public AFSApplicationContext_GUI(AFSServerController serverController) {
			mServerController = serverController;
			mAFSWindowForm = new AFSServerWindow(mServerController);

			mAFSWindowForm.FormClosing += new FormClosingEventHandler(MainForm_FormClosing);
			mAFSWindowForm.FormClosed += new FormClosedEventHandler(MainForm_FormClosed);
			mAFSWindowForm.ExitRequested += new EventHandler(MainForm_ExitRequested);
		}

		public void Run() {
			// Show runs before Hide, so the form is created even when starting minimized.
			mAFSWindowForm.Show();
			if (Properties.Settings.Default.StartMinimized) {
				mAFSWindowForm.Hide();
			}
		}

		void MainForm_ExitRequested(object sender, EventArgs e) {
			this.ExitThread();
		}

		void MainForm_FormClosed(object sender, FormClosedEventArgs e) {
			// during form closed the message loop is exited
			this.ExitThread();
		}

		void MainForm_FormClosing(object sender, FormClosingEventArgs e) {
			// This is saved while closing, because Visible still reflects the user's choice at
			// that point.
			Properties.Settings.Default.StartMinimized = !mAFSWindowForm.Visible;
			Properties.Settings.Default.Save();
		}

		#region IAFSApplicationContext Members

		public ITimer CreateTimer() {
			return new WFTimer();
		}

		public bool Created {
			get { return AFSMainForm.Created; }
		}

		#endregion
	}
}
