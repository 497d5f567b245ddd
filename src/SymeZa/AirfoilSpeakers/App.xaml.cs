/*
 * Startup builds the main window, loads preferences from a file under the local application data
 * folder and hands them to the window before checking for another instance. A named global mutex
 * decides whether this process is the first. If it is not, the process tries to bring the other
 * process's window forward and shuts down. Otherwise it configures logging and the registration
 * analyzers, applies the saved window position and shows the window modally. When the window
 * closes, it releases the mutex and stops logging.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using SymeZa.Neurotransmitter;

namespace SymeZa.AirfoilSpeakers {
	/// <summary>
	/// Interaction logic for App.xaml
	/// </summary>
	public partial class App : Application {
		/// <summary>
		/// Loaded once in Application_Startup and read later by ConfigureLogging (through
		/// DebugSettings) and ConfigureSignalAnalyzers, so it must be set before either runs.
		/// </summary>
		Settings _appSettings;

		[System.Runtime.InteropServices.DllImport("user32.dll")]
		private static extern IntPtr SetForegroundWindow(IntPtr hWnd);

		void Application_Startup(object sender, StartupEventArgs e) {
			UnhandledExceptionHandler.Install();

			var mainWindow = new MainWindow();
			Application.Current.MainWindow = mainWindow;

			var applicationSupportPath = System.Environment.GetFolderPath(
				System.Environment.SpecialFolder.LocalApplicationData);
			var prefsFilePath = Path.Combine(
				applicationSupportPath, @"SymeZa\AirfoilSpeakers.pref");
			_appSettings = Settings.LoadFromFile(prefsFilePath);
			mainWindow.Initialize(_appSettings);

			var guid = @"Global\AirfoilSpeakers_6CCBD182-07C8-44d7-90A2-D64DDD57CF97";
			bool firstInstance;
			// The mutex is requested as owned; firstInstance comes back false when a mutex with
			// this name already exists, and this process then exits with code -1.
			var mutex = new System.Threading.Mutex(true, guid, out firstInstance);
			if (!firstInstance) {
				BringExistingWindowsOfOtherProcessToFront();
				Application.Current.Shutdown(-1);
				return;
			}

			ConfigureLogging();
			ConfigureSignalAnalyzers();

			// Get the window postion from prefs.
			if (_appSettings.Main_Position_Top > -1000d
				&& _appSettings.Main_Position_Left > -1000d) {

				// Both saved coordinates must be above -1000; if either is not, the window keeps
				// its default placement.
				mainWindow.Left = _appSettings.Main_Position_Left;
				mainWindow.Top = _appSettings.Main_Position_Top;
			}

			Logger.SharedLogger.Write("mainWindows is {0}", mainWindow);

			// ShowDialog blocks until the main window closes, so the mutex release and logger stop
			// below run only at application exit.
			mainWindow.ShowDialog();

			mutex.Close();

			Logger.SharedLogger.Stop();
		}

		void ConfigureSignalAnalyzers() {
			try {
				Logger.SharedLogger.Write("Configuring analyzers");

				var child2 = new RASN2RegistrationAnalyzer(
					"HLFZ", "E0FD52F5C58EFA45CC64E9845E8DDC07", "3", new uint[] { });
				var child1 = new RASNRegistrationAnalyzer(
					"HLFZ", "E0FD52F5C58EFA45CC64E9845E8DDC07", "3", new uint[] { });

				var epidermisChild2 = new RASN2RegistrationAnalyzer(
					"KUTA", "EC44384C62BEB633D4FD09D84DD2BE9D", "3", new uint[] { });

				var passportChild = new RASN2RegistrationAnalyzer(
					"ICED", "E5FEB3FC9A6BA606D20D64D9AFE0368B", "3", new uint[] { });
				var passportChild2 = new RASN2RegistrationAnalyzer(
					"BLUE", "D5EFD3B4670A13441D5BF52B7F1835E3", "3", new uint[] { });

				DefaultsManager.SharedManager.Key = _appSettings.Registration_Key;
				DefaultsManager.SharedManager.Message = _appSettings.Registration_Name;
				DefaultsManager.SharedManager.Analyzers =
					new BaseRegistrationAnalyzer[] { epidermisChild2, child1, child2, passportChild, passportChild2 };
			} catch (Exception e) {
				Logger.SharedLogger.Write("Exception coniguration signal analyzers {0}", e);

				if (DefaultsManager.SharedManager == null) {
					Logger.SharedLogger.Write("Shared Manager not allocated");
				}
			}
		}

		void ConfigureLogging() {
			var logSettings = LogSettings.SharedLogSettings;
			logSettings.ConfigureLogs(new List<string>() { "Airfoil Speakers" });
			logSettings.DefaultLogName = "Airfoil Speakers";

			// If the user has a shift key down, then open the debug settings.
			if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift)) {
				// Holding either Shift key at startup opens this dialog modally before logging is
				// enabled, so the log choices made there apply from the first log line.
				var debugSettings = new DebugSettings(_appSettings);
				debugSettings.Activate();
				debugSettings.ShowDialog();
			}

			Logger.SharedLogger.Enable();

			Logger.SharedLogger.Write("Airfoil for Windows {0}", this.ProductVersion());
			Logger.SharedLogger.Write(LocalSystem.OSVersionString());
			Logger.SharedLogger.Write(LocalSystem.FrameworkVersion());

		}

		// Utility to get the version set in the csproj
		string ProductVersion() {
			object[] attributes = Assembly.GetEntryAssembly().GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false);
			if (attributes != null && attributes.Length != 0) {
				return ((AssemblyInformationalVersionAttribute)attributes[0]).InformationalVersion;
			}
			// Returns null when the entry assembly carries no informational version attribute, and
			// the log line then shows an empty version.
			return null;
		}

		//if this is running and another process is running lets just switch to it
		void BringExistingWindowsOfOtherProcessToFront() {
			Process currentProcess = Process.GetCurrentProcess();
			foreach (Process process in Process.GetProcessesByName(currentProcess.ProcessName)) {
				if (process.Id != currentProcess.Id) {
					// Reading another process's MainModule can throw, for example without access
					// rights; such processes are skipped silently.
					try {
						// only do this if the module name is the same
						if (process.MainModule.FileName.ToLower() == currentProcess.MainModule.FileName.ToLower()) {
							SetForegroundWindow(process.MainWindowHandle);
						}
					}
					catch { }
				}
			}
		}
	}
}
