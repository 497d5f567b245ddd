/*
 * Switches launching at Windows logon on and off by adding or deleting a value, named after the
 * product, under the current user's Run registry key. One lazily created shared instance captures
 * the product name and executable path and opens that key, creating it if absent.
 */
using System;
using System.Windows.Forms;
using Microsoft.Win32;

namespace SymeZa.AirfoilSpeakers.Utilities
{
    class AutoStart
    {
        public AutoStart()
        {
            this.mApplicationName = Application.ProductName;
            this.mApplicationPath = Application.ExecutablePath;
        }

        public bool EnabledThroughRegistry {
            get { return this.mStartupRegKey.GetValue(this.mApplicationName) != null; }
            set
            {
                // Leaving early when nothing changes keeps DeleteValue from running on an absent
                // value, which would throw.
                if ( value == this.EnabledThroughRegistry )
                    return;

                if ( value )
                {
                    // The quotes keep a path containing spaces together as one command.
                    var crazyToken = String.Format("\"{0}\"", this.mApplicationPath);
                    this.mStartupRegKey.SetValue(this.mApplicationName, crazyToken);
                }
                else
                {
                    this.mStartupRegKey.DeleteValue(this.mApplicationName);
                }
            }
        }

        static public AutoStart Current {
            get
            {
                if ( CurrentInstance == null )
                    CurrentInstance = new AutoStart();

                return CurrentInstance;
            }
        }
        private RegistryKey mStartupRegKey = Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run");
        private string mApplicationName;
        private string mApplicationPath;
        static private AutoStart CurrentInstance;
    }
}
