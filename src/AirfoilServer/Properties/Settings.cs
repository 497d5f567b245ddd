using System;
using System.ComponentModel;
using System.Configuration;

namespace AirfoilServer.Properties {
	/// <summary>
	/// The user's settings, saved by Save in the user.config of this program; each set raises
	/// PropertyChanged with the setting's name.
	/// </summary>
	internal sealed class Settings : ApplicationSettingsBase {
		static Settings defaultInstance = (Settings)Synchronized(new Settings());

		public static Settings Default {
			get { return defaultInstance; }
		}

		/// <summary>
		/// Mono's data binding follows a source property only through its Changed event, not
		/// through PropertyChanged; the main window's TopMost follows AlwaysOnTop by it. (The
		/// preferences' password box is bound both ways to PasswordEnabled, and a modal window
		/// under Mono disables it and so writes false back; that setting has no Changed event.)
		/// </summary>
		public event EventHandler AlwaysOnTopChanged;

		protected override void OnPropertyChanged(object sender, PropertyChangedEventArgs e) {
			base.OnPropertyChanged(sender, e);
			if (e.PropertyName == "AlwaysOnTop" && AlwaysOnTopChanged != null) {
				AlwaysOnTopChanged(this, EventArgs.Empty);
			}
		}

		[UserScopedSetting, DefaultSettingValue("0")]
		public int DebugLevel {
			get { return (int)this["DebugLevel"]; }
			set { this["DebugLevel"] = value; }
		}

		[UserScopedSetting, DefaultSettingValue("False")]
		public bool StartMinimized {
			get { return (bool)this["StartMinimized"]; }
			set { this["StartMinimized"] = value; }
		}

		[UserScopedSetting, DefaultSettingValue("")]
		public string HostName {
			get { return (string)this["HostName"]; }
			set { this["HostName"] = value; }
		}

		[UserScopedSetting, DefaultSettingValue("")]
		public string Password {
			get { return (string)this["Password"]; }
			set { this["Password"] = value; }
		}

		[UserScopedSetting, DefaultSettingValue("False")]
		public bool PasswordEnabled {
			get { return (bool)this["PasswordEnabled"]; }
			set { this["PasswordEnabled"] = value; }
		}

		[UserScopedSetting, DefaultSettingValue("False")]
		public bool AlwaysOnTop {
			get { return (bool)this["AlwaysOnTop"]; }
			set { this["AlwaysOnTop"] = value; }
		}

		[UserScopedSetting, DefaultSettingValue("True")]
		public bool AutoUpdateCheck {
			get { return (bool)this["AutoUpdateCheck"]; }
			set { this["AutoUpdateCheck"] = value; }
		}

		[UserScopedSetting, DefaultSettingValue("")]
		public DateTime LastUpdateCheck {
			get { return (DateTime)this["LastUpdateCheck"]; }
			set { this["LastUpdateCheck"] = value; }
		}

		/// <summary>
		/// The speaker's RSA key (modulus, public and private exponent), base64; empty until set.
		/// </summary>
		[UserScopedSetting, DefaultSettingValue("")]
		public string AirTunesKeyN {
			get { return (string)this["AirTunesKeyN"]; }
			set { this["AirTunesKeyN"] = value; }
		}

		[UserScopedSetting, DefaultSettingValue("")]
		public string AirTunesKeyE {
			get { return (string)this["AirTunesKeyE"]; }
			set { this["AirTunesKeyE"] = value; }
		}

		[UserScopedSetting, DefaultSettingValue("")]
		public string AirTunesKeyD {
			get { return (string)this["AirTunesKeyD"]; }
			set { this["AirTunesKeyD"] = value; }
		}
	}
}
