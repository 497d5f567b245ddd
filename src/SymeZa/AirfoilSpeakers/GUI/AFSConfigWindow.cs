/*
 * Preferences dialog that loads speaker settings into its controls on Load and writes them back
 * when the form closes. Some checkboxes are bound to settings in the designer, while name,
 * password, output device and start-at-login are copied by hand here. The device list only holds
 * DirectSound devices that can actually be opened.
 */
using System;
using System.Windows.Forms;
using System.Collections.Generic;

using SymeZa.AirfoilSpeakers.Utilities;

using Microsoft.DirectX.DirectSound;

namespace SymeZa.AirfoilSpeakers.GUI
{
	public partial class AFSConfigWindow : Form
	{
		public AFSConfigWindow()
		{
			this.InitializeComponent();

		}

		/// <summary>
		/// Opens each DirectSound device and then disposes it. A device whose constructor throws is
		/// logged and left out of the list, so the result may be empty.
		/// </summary>
		private List<DeviceInformation> GetOutputDevices()
		{
			List<DeviceInformation> validDevices = new List<DeviceInformation>();

			DevicesCollection devices = new DevicesCollection();
			foreach (DeviceInformation device in devices)
			{
				Device dev = null;

				try
				{
					dev = new Device(device.DriverGuid);
					validDevices.Add(device);
				}
				catch (Exception e)
				{
					AFSLogging.Write("Device {0} failed with crash: {1}", device.DriverGuid, e);
				}
				finally
				{
					if (dev != null)
					{
						dev.Dispose();
						dev = null;
					}
				}

			}

			return validDevices;
		}

		private void AFSConfigWindow_Load(object sender, EventArgs e)
		{
			this.nameTextBox.Text = Properties.Settings.Default.HostName;
			this.passwordTextBox.Text = Properties.Settings.Default.Password;
			this.startAtLoginCheckBox.Checked = AutoStart.Current.EnabledThroughRegistry;

			// Set before DataSource so that bound items show their description and yield their
			// driver GUID as the value.
			this.cmbOutputDevice.DisplayMember = "Description";
			this.cmbOutputDevice.ValueMember = "DriverGuid";

			List<DeviceInformation> validDevices = GetOutputDevices();
			this.cmbOutputDevice.DataSource = validDevices;

			Guid selectedDevice = Properties.Settings.Default.OutputDevice;

			// If the saved GUID matches no listed device, the selection is left as the binding set
			// it.
			foreach (DeviceInformation device in validDevices)
			{
				if (selectedDevice == device.DriverGuid)
				{
					this.cmbOutputDevice.SelectedValue = device.DriverGuid;
				}
			}

		}

		private void AFSConfigWindow_FormClosing(Object sender, FormClosingEventArgs e)
		{
			if (Properties.Settings.Default.HostName != this.nameTextBox.Text)
			{
				Properties.Settings.Default.HostName = this.nameTextBox.Text;
			}

			if (Properties.Settings.Default.Password != this.passwordTextBox.Text)
			{
				Properties.Settings.Default.Password = this.passwordTextBox.Text;
			}

			// When nothing is selected, for example with an empty device list, SelectedValue is
			// not a Guid, so the stored device stays unchanged.
			if (this.cmbOutputDevice.SelectedValue is Guid)
			{
				Guid selectedOutput = (Guid)this.cmbOutputDevice.SelectedValue;
				if (Properties.Settings.Default.OutputDevice != selectedOutput)
				{
					Properties.Settings.Default.OutputDevice = selectedOutput;
				}
			}

			Properties.Settings.Default.Save();
			// Start-at-login is stored in the registry rather than in the settings, so it is
			// written separately after Save.
			AutoStart.Current.EnabledThroughRegistry = this.startAtLoginCheckBox.Checked;
		}
	}
}
