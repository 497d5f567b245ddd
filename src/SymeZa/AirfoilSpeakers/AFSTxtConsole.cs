/*
 * Connects a ServerController to a console output: it subscribes to the controller's events, turns
 * volume and metadata changes into output calls, and holds back metadata until the peer's name has
 * resolved. Run starts the server, prints the ready messages and then keeps the calling thread
 * alive forever.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Mono.Options;

namespace SymeZa.AirfoilSpeakers {
	public class AFSTxtConsole {

		protected ServerController _serverController;
		protected IAFSConsoleOutput _consoleOutput;
		protected Dictionary<string,string> _config;

		private bool _clientNameResolved = false;
		
		
		public AFSTxtConsole (Dictionary<string,string> config){
			_config = config;
			// The XML output is chosen here regardless of config; the other console outputs
			// implement the same interface.
			_consoleOutput = new AFSXMLConsoleOutput(_config);
			_serverController = new ServerController (_config);
			_serverController.ServerVolumeLevelChanged += ServerVolumeLevelChanged;
			_serverController.ServerMetadataChanged += ServerMetadataChanged;
			_serverController.ServerConnectionMade += ServerConnectionMade;
			_serverController.ServerResolvedClient += ServerResolvedClient;
			_serverController.ServerConnectionEnded += ServerConnectionEnded;
			_consoleOutput.OutputStatusMessage ("Airfoil Speakers Initialized");
		}

		#region "Event Handlers"

		/// <summary>
		/// Handles the ServerResolvedClient event of the serverController_ control.
		/// It happens before a Metadata Event when the client is determined (can take a while).
		/// If it arrives after the Metadata event, set the _clientNameResolved flag and
		/// re-publish the Metadata events
		/// </summary>
		/// <param name="sender">Sender.</param>
		/// <param name="e">E.</param>
		void ServerResolvedClient(object sender, EventArgs e) {
			// Opening the gate before re-running the metadata handler lets metadata that arrived
			// earlier be printed now.
			_clientNameResolved = true;
			ServerMetadataChanged (sender, e);
		}

		void ServerConnectionEnded(object sender, EventArgs e) {
			_consoleOutput.OutputStatusMessage ("\nConnection Ended\n");
			// Resetting clears the gate, so metadata events for the next connection are held until
			// its name resolves again.
			ServerReset (this, new EventArgs ());
		}

		void ServerConnectionMade(object sender, EventArgs e) {
			ServerMetadataChanged (sender, e);
		}

		void ServerMetadataChanged(object sender, EventArgs e) {
			if (!_clientNameResolved) {
				return;
			}
			Dictionary<string,string> metadata = _serverController.MetaData;
			// After a connection ends the controller's metadata is null, so nothing is printed.
			if (metadata != null) {
				_consoleOutput.OutputMetadataMessage (metadata, _serverController.CurrentConnection.HumanReadablePeerName);
			}
		}

		void ServerReset(object sender, EventArgs e) {
			_clientNameResolved = false;
			_consoleOutput.ClearMemory ();
			_consoleOutput.OutputStatusMessage("Ready for connection");
			_consoleOutput.OutputStatusMessage("[Send audio to Airfoil Speakers with Airfoil on your Mac or Windows machine.]");
		}

		void ServerVolumeLevelChanged(object sender, EventArgs e) {
			_consoleOutput.OutputVolumeMessage(_serverController.CurrentConnection.PlaybackVolume);
		}

		#endregion
			
		public void Run ()
		{
			_serverController.Run ();
			// Resetting after starting the server empties the output's memory and makes the ready
			// text appear first.
			ServerReset (this, new EventArgs());
			while (true) {
				Thread.Sleep(250);
			}
		}

	}
}
