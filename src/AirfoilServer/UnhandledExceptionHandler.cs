using System;
using System.Threading;
using System.Windows.Forms;

namespace AirfoilServer {
	/// <summary>
	/// Logs exceptions nobody caught. One thrown on the UI thread is also shown to the user, and
	/// the program goes on; one on another thread is only logged.
	/// </summary>
	static class UnhandledExceptionHandler {
		/// <summary>
		/// Must run before the first window is created.
		/// </summary>
		public static void Install() {
			Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
			Application.ThreadException += Application_ThreadException;
			AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
		}

		static void Application_ThreadException(object sender, ThreadExceptionEventArgs e) {
			AFSLogging.Write(0, "Unhandled exception: {0}", e.Exception);
			string message = String.Format("{0}{1}{1}({2})", e.Exception.Message, Environment.NewLine, e.Exception.GetType().FullName);
			MessageBox.Show(message, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
		}

		static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e) {
			AFSLogging.Write(0, "Unhandled exception: {0}", e.ExceptionObject);
		}
	}
}
