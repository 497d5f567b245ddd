/*
 * A modal dialog lists the debug logs and hidden preferences as checkboxes, built from the shared
 * log settings and the app settings passed in. Nothing is written while the dialog is open. On
 * closing, each log entry is written back by its displayed name and each hidden preference through
 * reflection, using the property name stored in its tag; then both settings objects are saved. The
 * reset button clears the app settings and any user.config files, relaunches the app and kills the
 * current process.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using SymeZa.Epidermis;
using SymeZa.Neurotransmitter;


namespace SymeZa.AirfoilSpeakers {
	/// <summary>
	/// Interaction logic for DebugSettings.xaml
	/// </summary>
	public partial class DebugSettings : Window {
		LogSettings _logSettings;
		Settings _appSettings;

		internal DebugSettings(Settings appSettings) {
			_appSettings = appSettings;
			InitializeComponent();
			_logSettings = LogSettings.SharedLogSettings;
			PopulateDebugLogs();
			PopulateHiddenPrefs();
		}

		/// <summary>
		/// Hidden-preference entries need the tag because Window_Closing uses it as the Settings
		/// property name; log entries are matched by their content instead.
		/// </summary>
		CheckBox MakeCheckedListEntry(string content, bool isChecked, object tag = null) {
			var style = this.FindResource("ListCheckboxStyle") as Style;
			var entry = new CheckBox();

			entry.Content = content;
			entry.IsChecked = isChecked;
			entry.Style = style;
			if (tag != null) {
				entry.Tag = tag;
			}
			return entry;
		}

		void PopulateHiddenPrefs() {
			// The tag string must match a writable property name on Settings, since Window_Closing
			// looks the property up by that exact string.
			var licenseEntry = MakeCheckedListEntry(
				"Obscure code in license window", _appSettings.Obscure_Code_In_License_Window,
				"Obscure_Code_In_License_Window");
			lbHiddenPrefs.Items.Add(licenseEntry);
		}

		void PopulateDebugLogs() {
			foreach (var log in _logSettings.DebugLogs) {
				// Logs named with the "SymeZa." prefix are never listed, so closing the dialog
				// leaves their state unchanged.
				if (!log.Key.StartsWith("SymeZa.")) {
					var entry = MakeCheckedListEntry(log.Key, log.Value);
					lbDebugLogs.Items.Add(entry);
				}
			}

			chkRemember.IsChecked = _logSettings.ShouldRememberLevels;
		}

		void btnClose_Click(object sender, RoutedEventArgs e) {
			Close();
		}

		/*
		When the window closes, go through the controls and update the log settings.
		 */
		void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e) {
			foreach (CheckBox item in lbDebugLogs.Items) {
				var setActive = item.IsChecked.Value;
				var logName = (string)item.Content;
				_logSettings.SetLogActive(logName, setActive);
			}

			_logSettings.ShouldRememberLevels = chkRemember.IsChecked.Value;
			_logSettings.Save();

			foreach (CheckBox item in lbHiddenPrefs.Items) {
				// The nullable IsChecked is boxed as a plain bool when it has a value, so it can
				// be assigned to a bool property through reflection.
				typeof(Settings)
					.GetProperty((string)item.Tag)
					.SetValue(_appSettings, item.IsChecked);
			}
			_appSettings.Save();
		}

		void btnReset_Click(object sender, RoutedEventArgs e) {
			var result = AlertBox.ShowDialog("Factory Reset",
				"Are you sure you want to reset all of your Airfoil Speakers application settings?",
				AlertBoxType.Warning, AlertBoxButtons.YesNo);

			if (result == AlertBoxResult.Yes) {
				try {
					// A failure here is logged and the user.config cleanup below still runs.
					_appSettings.Reset();

				} catch (Exception error) {
					Logger.SharedLogger.Write("Couldn't delete new config file: {0}", error);
				}

				// This also deletes user.config files anywhere under the SymeZa folder. Each
				// failure is logged and the remaining files are still tried.
				var oldConfigFolder =
					Path.Combine(
						System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
						"SymeZa");
				if (Directory.Exists(oldConfigFolder)) {
					foreach (var userConfigFile in
						Directory.GetFiles(oldConfigFolder, "user.config", SearchOption.AllDirectories)) {
						try {
							File.Delete(userConfigFile);
						} catch (Exception error) {
							Logger.SharedLogger.Write("Couldn't delete old config file: {0}", error);
						}
					}
				}
									
				Restart.RestartApp();
				// Killing the process ends it without the normal close path, so Window_Closing
				// does not run and cannot write the dialog's checkbox values back over the reset
				// settings.
				System.Diagnostics.Process.GetCurrentProcess().Kill();
			}
		}

	}
}
