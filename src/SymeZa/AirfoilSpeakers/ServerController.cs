/*
 * Hosts the streaming server: it copies the speaker name and password from the config dictionary
 * into the server's static properties, creates the server with itself as the factory for audio
 * players, and relays connection events as its own parameterless events. It tracks the current
 * connection and keeps the latest metadata under a lock, clearing both when a connection stops.
 * Run fills in defaults for any name or password still unset and starts the server.
 */
using System;
using System.Collections.Generic;

using SymeZa.AirTunes.Server;

namespace SymeZa.AirfoilSpeakers {
	public class ServerController
		: SymeZa.AirTunes.Server.ISyncedAudioPlayerFactory
		, IDisposable
	{
		private Server					_server;
		private InvokableObject			_invokableObject;
		private Connection              _currentConnection;
		private Object                  _metadataLock = new Object();
		private Dictionary<string,string>  _metadata;
		private Dictionary<string,string>  _config;

		public ServerController( Dictionary<string,string> config)
		{
			_config = config;

			if (_config.ContainsKey ("SpeakerName"))
				SymeZa.AirTunes.Server.Properties.HostName = _config ["SpeakerName"];
			
			if (_config.ContainsKey ("SpeakerPassword")) {
				SymeZa.AirTunes.Server.Properties.PasswordEnabled = true;
				// A password in config both sets and enables it; Run disables the password if none
				// was set.
				SymeZa.AirTunes.Server.Properties.Password = _config ["SpeakerPassword"];
			}
				
			_invokableObject = new InvokableObject();
			_server = new Server(this, 64);
			_server.AcceptedConnection += new ConnectionEventHandler(ConnectionMade);
			_server.ConnectionDidStop += new ConnectionEventHandler(ConnectionEnded);
			_server.ConnectionHealthChanged += ConnectionHealthChanged;
		}
            
		public void Run()
		{
			// Falls back to the machine name when no host name has been set.
			if (SymeZa.AirTunes.Server.Properties.HostName == null) {
				SymeZa.AirTunes.Server.Properties.HostName = Environment.MachineName;
			}
			if (SymeZa.AirTunes.Server.Properties.Password == null) {
				SymeZa.AirTunes.Server.Properties.PasswordEnabled = false;
				SymeZa.AirTunes.Server.Properties.Password = "";
			}
			_server.Run();
		}

		#region -= Events =-

		public event EventHandler<System.EventArgs> ServerVolumeLevelChanged;
		public event EventHandler<System.EventArgs> ServerMetadataChanged;
		public event EventHandler<System.EventArgs> ServerConnectionEnded;
		public event EventHandler<System.EventArgs> ServerConnectionMade;
		public event EventHandler<System.EventArgs> ServerResolvedClient;
		public event EventHandler<System.EventArgs> ServerHealthChanged;


		protected void OnVolumeChanged()
		{
			// Each On method checks for subscribers first and raises its event with this
			// controller as sender and empty EventArgs.
			if (ServerVolumeLevelChanged != null)
				ServerVolumeLevelChanged(this, new System.EventArgs());
		}

		protected void OnMetadataChanged()
		{
			if (ServerMetadataChanged != null)
				ServerMetadataChanged(this, new System.EventArgs());
		}

		protected void OnServerConnectionEnded()
		{
			if (ServerConnectionEnded != null)
				ServerConnectionEnded(this, new System.EventArgs());
		}

		protected void OnServerConnectionMade()
		{
			if (ServerConnectionMade != null)
				ServerConnectionMade(this, new System.EventArgs());
		}

		protected void OnServerResolvedClient()
		{
			if (ServerResolvedClient != null)
				ServerResolvedClient(this, new System.EventArgs());
		}

		protected void OnServerHealthChanged()
		{
			if (ServerHealthChanged != null)
				ServerHealthChanged(this, new System.EventArgs());
		}
		
		void ConnectionHealthChanged(object sender, EventArgs e)
		{
			// An unstable connection is stopped; the health event is raised either way.
			if (_currentConnection != null && _currentConnection.Health == ConnectionHealth.Unstable)
				_currentConnection.Stop ();
			
			OnServerHealthChanged ();
		}

		void ConnectionNameResolved(object sender, EventArgs e)
		{
			OnServerResolvedClient();
		}

		void ConnectionVolumeChanged(object sender, EventArgs e)
		{
			OnVolumeChanged();
		}

		void ConnectionEnded(object sender, ConnectionEventArgs e)
		{
			// The connection and metadata are cleared before the events fire, so listeners then
			// read null from CurrentConnection and MetaData.
			_currentConnection = null;
			lock (_metadataLock) {
				_metadata = null;
			}
			OnServerConnectionEnded();
			OnMetadataChanged();
		}

		void ConnectionMade(object sender, ConnectionEventArgs e)
		{
			_currentConnection = e.Connection;
			// Per-connection handlers are attached before ServerConnectionMade fires.
			_currentConnection.MetadataChanged += new EventHandler<MetadataEventArgs>(ConnectionMetadataChanged);
			_currentConnection.ResolvedRemoteComputerName += new EventHandler(ConnectionNameResolved);
			_currentConnection.PlaybackVolumeChanged += new EventHandler(ConnectionVolumeChanged);
			OnServerConnectionMade();
		}

		void ConnectionMetadataChanged(object sender, MetadataEventArgs e)
		{
			lock(_metadataLock) {
				// The cast requires e.Metadata to be a Dictionary<string,string>; any other type
				// throws here.
				_metadata = (Dictionary<string,string>) e.Metadata;
			}

			OnMetadataChanged();
		}

		#endregion

		public Dictionary<string,string> MetaData
		{
			get{
				lock (_metadataLock) {
					// The lock guards only the read of the field; callers receive the stored
					// dictionary object itself.
					return _metadata;
				}
			}
		}

		public Connection CurrentConnection 
		{
			get{
				// Null when no connection is active.
				return _currentConnection;
			}
		}
		#region ISyncedAudioPlayerFactory Members

		public ISyncedAudioPlayer CreateSyncedAudioPlayer(ICloseSignaler closeSignaler)
		{
			// Each call builds a new AudioPlayer for the given close signaler.
			AudioPlayer player = new AudioPlayer(closeSignaler);
			return player;
		}

		#endregion

		public void Dispose ()
		{
			_server.Stop ();
		}

	}
}
