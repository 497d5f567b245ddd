/*
 * Turns launch at login on or off through the current user's Run registry key. The value is named
 * after the product, holds the quoted executable path, and its presence alone decides whether the
 * feature counts as enabled. A single shared instance is reached through Current.
 */
using System;
using System.Windows.Forms;
using Microsoft.Win32;

namespace AirfoilServer.Utilities
{
	class AutoStart
	{
		/// <summary>
		/// CreateSubKey opens the key for writing, creating it if absent, when the instance is
		/// built.
		/// </summary>
		private RegistryKey mStartupRegKey = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
		private string mApplicationName = null;
		private string mApplicationPath = null;
		
		public AutoStart()
		{
			this.mApplicationName = System.Windows.Forms.Application.ProductName;
			this.mApplicationPath = System.Windows.Forms.Application.ExecutablePath;
		}
		
		public bool EnabledThroughRegistry
		{
			get
			{
				return this.mStartupRegKey.GetValue(this.mApplicationName) != null;
			}
			set
			{
				// Returning when nothing changes keeps DeleteValue from being called on a missing
				// value, which would throw.
				if (value == this.EnabledThroughRegistry) return;
				
				if (value)
				{
					// Quotes the path so one containing spaces is read as a single command.
					string argument = String.Format("\"{0}\"", this.mApplicationPath);
					this.mStartupRegKey.SetValue(this.mApplicationName, argument);
				}
				else
				{
					this.mStartupRegKey.DeleteValue(this.mApplicationName);
				}
			}
		}
		
		private static AutoStart CurrentInstance;
		public static AutoStart Current
		{
			get
			{
				// The instance is created on first access and reused after that.
				if (CurrentInstance == null)
				{
					CurrentInstance = new AutoStart();
				}
				return CurrentInstance;
			}
		}
	}
}
