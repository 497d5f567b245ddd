/*
 * Holds the application's persisted user settings as typed properties over private fields with
 * starting values, built on UserSettings. Instances come from LoadFromFile, and every setter hands
 * its field to the base class's SetProperty together with the property's name. Saving is
 * inherited, as SSRSource shows when it calls Save after writing Registration_Name and
 * Registration_Key.
 */
using System;
using SymeZa.Neurotransmitter;

namespace SymeZa.AirfoilSpeakers
{
	/// <summary>
	/// An object representing our current settings.
	/// </summary>
	internal sealed class Settings : UserSettings
	{
		/// <summary>
		/// The new modifier hides the base class's static LoadFromFile with a version that asks the
		/// generic loader for a Settings instance, so callers get the derived type without casting.
		/// </summary>
		internal new static Settings LoadFromFile(string settingsPath)
		{
			return LoadFromFile<Settings>(settingsPath);
		}

		#region Properties ***************************************************************

		#region Privates *****************************************************************
		/// <summary>
		/// Starting values for each setting before anything is loaded or assigned.
		/// </summary>
		private string		_HostName					= "";
		private string		_Password					= "";
		private bool		_PasswordEnabled			= false;
		private bool		_AlwaysOnTop				= false;
		/// <summary>
		/// DateTime.MinValue is the earliest representable time, so any recorded check compares
		/// later than this default.
		/// </summary>
		private DateTime	_LastUpdateCheck			= DateTime.MinValue;
		private bool		_AutoUpdateCheck			= true;

		private bool		_StartMinimized				= false;

		/// <summary>
		/// Guid.Empty until a device ID is assigned.
		/// </summary>
		private Guid		_OutputDevice				= Guid.Empty;
		private int 		_SpecMeterColor				= 0;

		/// <summary>
		/// Kept as strings, next to a version number and a last-update time that have their own
		/// properties.
		/// </summary>
		private string	    _AirTunesKeyD               = "";
		private string	    _AirTunesKeyE               = "";
		private string	    _AirTunesKeyN               = "";
		private long	    _AirTunesKeyVersion         = 0;
		private DateTime    _AirTunesKeyLastUpdate      = DateTime.MinValue;

		/// <summary>
		/// Written by SSRSource when a source-defaults reply is applied, then saved.
		/// </summary>
		private string      _Registration_Name			= "";
		private string      _Registration_Key 		    = "";
		private bool		_Obscure_Code_In_License_Window = false;

		/// <summary>
		/// Both coordinates start at -1000 until a window position is stored.
		/// </summary>
		private double		_Main_Position_Left			= (double)(-1000);
		private double		_Main_Position_Top			= (double)(-1000);
		#endregion // Privates

		#region Accessors ****************************************************************
		public string HostName
		{
			get
			{
				return _HostName;
			}
			set
			{
				// Each setter passes its backing field by reference along with its own property
				// name; keep the name string identical to the property when adding or renaming
				// one, as every accessor here does.
				SetProperty<string>(ref _HostName, value, "HostName");
			}
		}


		
		public string Password
		{
			get
			{
				return _Password;
			}
			set
			{
				SetProperty<string>(ref _Password, value, "Password");
			}
		}

		public bool PasswordEnabled
		{
			get
			{
				return _PasswordEnabled;
			}
			set
			{
				SetProperty<bool>(ref _PasswordEnabled, value, "PasswordEnabled");
			}
		}

		public bool AlwaysOnTop
		{
			get
			{
				return _AlwaysOnTop;
			}
			set
			{
				SetProperty<bool>(ref _AlwaysOnTop, value, "AlwaysOnTop");
			}
		}
		
		public DateTime LastUpdateCheck
		{
			get
			{
				return _LastUpdateCheck;
			}
			set
			{
				SetProperty<DateTime>(ref _LastUpdateCheck, value, "LastUpdateCheck");
			}
		}
		
		public bool AutoUpdateCheck
		{
			get
			{
				return _AutoUpdateCheck;
			}
			set
			{
				SetProperty<bool>(ref _AutoUpdateCheck, value, "AutoUpdateCheck");
			}
		}

		public bool StartMinimized
		{
			get
			{
				return _StartMinimized;
			}
			set
			{
				SetProperty<bool>(ref _StartMinimized, value, "StartMinimized");
			}
		}

		public Guid OutputDevice
		{
			get
			{
				return _OutputDevice;
			}
			set
			{
				SetProperty<Guid>(ref _OutputDevice, value, "OutputDevice");
			}
		}

		public int SpecMeterColor
		{
			get
			{
				return _SpecMeterColor;
			}
			set
			{
				SetProperty<int>(ref _SpecMeterColor, value, "SpecMeterColor");
			}
		}

		public string AirTunesKeyD
		{
			get
			{
				return _AirTunesKeyD;
			}
			set
			{
				SetProperty<string>(ref _AirTunesKeyD, value, "AirTunesKeyD");
			}
		}

		public string AirTunesKeyE
		{
			get
			{
				return _AirTunesKeyE;
			}
			set
			{
				SetProperty<string>(ref _AirTunesKeyE, value, "AirTunesKeyE");
			}
		}

		public string AirTunesKeyN
		{
			get
			{
				return _AirTunesKeyN;
			}
			set
			{
				SetProperty<string>(ref _AirTunesKeyN, value, "AirTunesKeyN");
			}
		}

		public long AirTunesKeyVersion
		{
			get
			{
				return _AirTunesKeyVersion;
			}
			set
			{
				SetProperty<long>(ref _AirTunesKeyVersion, value, "AirTunesKeyVersion");
			}
		}

		public DateTime AirTunesKeyLastUpdate
		{
			get
			{
				return _AirTunesKeyLastUpdate;
			}
			set
			{
				SetProperty<DateTime>(ref _AirTunesKeyLastUpdate, value, "AirTunesKeyLastUpdate");
			}
		}

		/// <summary>
		/// SSRSource assigns this and Registration_Key together before calling Save.
		/// </summary>
		public string Registration_Name
		{
			get
			{
				return _Registration_Name;
			}
			set
			{
				SetProperty<string>(ref _Registration_Name, value, "Registration_Name");
			}
		}

		public string Registration_Key
		{
			get
			{
				return _Registration_Key;
			}
			set
			{
				SetProperty<string>(ref _Registration_Key, value, "Registration_Key");
			}
		}

		public double Main_Position_Left
		{
			get
			{
				return _Main_Position_Left;
			}
			set
			{
				SetProperty<double>(ref _Main_Position_Left, value, "Main_Position_Left");
			}
		}

		public double Main_Position_Top
		{
			get
			{
				return _Main_Position_Top;
			}
			set
			{
				SetProperty<double>(ref _Main_Position_Top, value, "Main_Position_Top");
			}
		}

		public bool Obscure_Code_In_License_Window
		{
			get
			{
				return _Obscure_Code_In_License_Window;
			}
			set
			{
				SetProperty<bool>(ref _Obscure_Code_In_License_Window, value, "Obscure_Code_In_License_Window");
			}
		}
		#endregion // Accessors

		#endregion // Properties
	}
}
