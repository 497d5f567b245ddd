/*
 * Runs the server controller without a GUI, on a run loop that also serves as its invoke target,
 * and writes health changes to the console. The constructor hooks the controller's connection and
 * health events, then makes the run loop the controller's invoke object. Run queues the
 * controller's own Run onto the loop before starting the loop. The last logged health is kept in a
 * field so each change is printed once.
 */
using System;
using AirfoilServer.SimpleRunLoop;
using AirfoilServer.AirTunes;
using AirfoilServer.GUI;

namespace AirfoilServer.Glue {
	class AFSApplicationContext_CmdLine : IAFSApplicationContext {
		private RunLoop mRunLoop;
		private AFSConnectionHealth mHealth;
		private AFSServerController mServerController;
		public System.ComponentModel.ISynchronizeInvoke Invokable { get { return mRunLoop; } }

		public AFSApplicationContext_CmdLine(AFSServerController serverController) {
			mServerController = serverController;
			mServerController.CurrentConnectionHealthDidChange += new EventHandler(HealthDidChange);
			mServerController.CurrentConnectionDidChange += new EventHandler(ConnectionDidChange);
			mRunLoop = new RunLoop();
			// Handlers and controller work passed through this object are queued on the loop
			// rather than run inline.
			mServerController.InvokeObject = mRunLoop;        // things will get run not immediately, but pretty soon.
		}
		public ApplicationSupport.ITimer CreateTimer() { return new Timer(); }

		public void Run() {
			// Queued before the loop starts, so the controller begins its work from inside the
			// running loop.
			mRunLoop.BeginInvoke((System.Windows.Forms.MethodInvoker)delegate() {
				this.mServerController.Run();
			});
			mRunLoop.Run();
		}
		public bool Created { get { return true; } }

		void ConnectionDidChange(object sender, EventArgs e) {
			// A new connection resets the baseline, so a fresh connection reporting Healthy prints
			// nothing.
			mHealth = AFSConnectionHealth.Healthy;
		}

		void HealthDidChange(object sender, EventArgs e) {
			AFSConnection theConnection = mServerController.CurrentConnection;
			AFSConnectionHealth newHealth = theConnection.Health;
			// Prints only a real change: going from Healthy to Unhappy prints one line, and a
			// repeat Unhappy prints none.
			if (newHealth != mHealth) {
				Console.WriteLine("Connection health changed from {0} to {1}.", mHealth, newHealth);
				mHealth = newHealth;
			}
		}

	}
}
