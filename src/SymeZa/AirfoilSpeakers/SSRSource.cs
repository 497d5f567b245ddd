/*
 * Wraps one SSRConnection to a remote source. Public methods build request messages with fresh
 * request IDs and send them through SendMessage, which registers a callback keyed by message ID in
 * _responseCallbacks. ssrConnection_MessageReceived routes each incoming message to one of three
 * places: its callback, an authentication retry when the reply carries error code 402, or handlers
 * for unsolicited notices about speaker state, metadata, defaults and lost Zeroconf records.
 * Callbacks update the cached connection state, remote-control capabilities and metadata, then
 * raise the matching events. A positive connectability answer, a connect reply and a disconnect
 * reply each lead to a fresh metadata request, and Dispose clears the request maps and disposes
 * the connection.
 */
using Microsoft.Win32;
using Mono.Zeroconf;
using SymeZa;
using SymeZa.AirTunesServer;
using SymeZa.Epidermis;
using SymeZa.Neurotransmitter;
using SymeZa.SlipstreamRemote;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using System.Text;
using System.IO.Compression;

namespace SymeZa.AirfoilSpeakers
{
	/// <summary>
	/// Handlers receive the source that raised the event; the SSREventArgs is built with a failure
	/// reason string when one exists and with null or no reason otherwise.
	/// </summary>
	public delegate void SSRSourceEventHandler(SSRSource sender,  SSREventArgs e);
	public delegate void SpeakerStatesChangedHandler(SSRStateChangedEventArgs e);
	/// <summary>
	/// Raised with the command that was sent once the remote answers it, whether or not the reply
	/// reports success.
	/// </summary>
	public delegate void SSRRemoteCommandResponseEventHandler(SSRSource sender, SSRRemoteCommand command);

    /// <summary>
    /// Represents a distant computer over Slipstream Remote
    /// </summary>
	public class SSRSource : IDisposable
	{
		/// <summary>
		/// Pairs a sent request with its callback, so the same request can be resent with the same
		/// callback after a 402 reply has been answered by authentication.
		/// </summary>
		struct SSRMessagePayload
		{
			public SSRRequestMessage originalMessage;
			public SSRResultCallback responseCallBack;
		}
		delegate void SSRResultCallback(SSRMessage message);
		
		/// <summary>
		/// Events raised from reply callbacks fire on the thread that raises the connection's
		/// MessageReceived, and SpeakerStatesChanged runs on a thread of its own. SSRWillConnect
		/// and send-failure events fire on the caller's thread.
		/// </summary>
		public event SpeakerStatesChangedHandler SpeakerStatesChanged;
		public event SSRSourceEventHandler SSRWillConnect;
		public event SSRSourceEventHandler SSRConnectFailed;
		public event SSRSourceEventHandler SSRConnectabilityChanged;
		public event SSRSourceEventHandler SSRDisconnected;
		public event SSRSourceEventHandler SSRMetadataChanged;
		public event SSRSourceEventHandler SSRCapabilitiesChanged;
		public event SSRRemoteCommandResponseEventHandler SSRRemoteCommandResponseReceived;
		public event SSRSourceEventHandler SSRSourceDefaultsChanged;
		public event SSRSourceEventHandler SSRSourceLostBonjourRecord;

		private const int kSSRMessageTimeout = 10000;
		private object _requestIDDummyLock = new object();

		private SSRConnection _ssrConnection= null;

		/// <summary>
		/// Outstanding requests keyed by MessageID. SendMessage adds entries, and the reply handler
		/// removes each one before running its callback, except on a 402 reply, where the entry
		/// stays.
		/// </summary>
		private Dictionary<string, SSRMessagePayload> _responseCallbacks = null; // replyMessageID
		/// <summary>
		/// Requests waiting on authentication, keyed by the RequestID of the SSRAuthenticateMessage
		/// and looked up by the ReplyID of its answer.
		/// </summary>
		private Dictionary<string, SSRMessagePayload> _pendingAuthentication = null; // replyMessageID

		/// <summary>
		/// Counter behind GetNextRequestID, guarded by _requestIDDummyLock rather than by the
		/// dictionaries' locks.
		/// </summary>
		private int _currentRequestID = 0;

		private string _sourceName = "";
		private string _machineName = "";
		private string _title = "";
		private string _artist = "";

		/// <summary>
		/// Set true once a metadata reply with non-null Metadata has been parsed; nothing here sets
		/// it back to false.
		/// </summary>
		private bool _hasInitialMetadata = false;

		/// <summary>
		/// Pixel sizes requested for icons and album art; the constructor replaces these defaults
		/// with scaled values.
		/// </summary>
		private int _smallImageSize = 16;
		private int _largeImageSize = 64;

		private bool _canConnect = false;
		private bool _isConnected = false;
		
		private string _DACPID = "";

		private byte[] _sourceIconData = null;
		private byte[] _machineIconData = null;
		private byte[] _albumArtData = null;
		private Guid _ssrClientID = Guid.Empty;

		/// <summary>
		/// _supportsRemoteControl comes from metadata replies, while _remoteControlProtocol and
		/// _remoteCommands come from capability replies, so SupportsRemoteControl needs answers to
		/// both requests.
		/// </summary>
		private bool _supportsRemoteControl = false;
		private string _remoteControlProtocol = null;
		private List<string> _remoteCommands = null;
		Settings _appSettings = null;

		
		public bool SupportsRemoteControl
        {
			get
			{
				return _remoteControlProtocol == "ssr" && _supportsRemoteControl;
			}
		}

		public int SmallImageSize
		{
			get
			{
				return _smallImageSize;
			}
			set
			{
				_smallImageSize = value;
			}
		}

		public int LargeImageSize
		{
			get
			{
				return _largeImageSize;
			}
			set
			{
				_largeImageSize = value;
			}
		}

		public bool HasInitialMetadata
		{
			get
			{
				return _hasInitialMetadata;
			}
		}

		public bool IsConnected
		{
			get 
			{
				return _isConnected;
			}
			set
			{
				_isConnected = value;
			}
		}
		
		/// <summary>
		/// Maps the three handled enum values to command names from the capabilities reply. Any
		/// other value gives false, as does a null list, which means no reply yet or no "ssr"
		/// protocol.
		/// </summary>
		public bool SupportsRemoteCommand(SSRRemoteCommand command)
		{
			if (_remoteCommands == null) return false;

			switch(command)
			{
			case SSRRemoteCommand.PlayPause:
				return _remoteCommands.Contains("PlayPause");
			case SSRRemoteCommand.NextTrack:
				return _remoteCommands.Contains("NextTrack");
			case SSRRemoteCommand.PreviousTrack:
				return _remoteCommands.Contains("PreviousTrack");
			}

			return false;
		}

		public string DACPID
		{
			get
			{
				return _DACPID;
			}
			set
			{
				_DACPID = value;
			}
		}

		public Guid SSRClientID
		{
			get
			{
				return _ssrConnection.SSRClientID;
			}
		}

		public bool CanConnect
		{
			get
			{
				return _canConnect;
			}
		}

		public string SourceName
		{
			get
			{
				return _sourceName;
			}
		}

		public string MachineName
		{
			get
			{
				return _machineName;
			}
		}

		public string Title
		{
			get
			{
				return _title;
			}
		}

		public string Artist
		{
			get
			{
				return _artist;
			}
		}

		public byte[] SourceIconData
		{
			get
			{
				return _sourceIconData;
			}
		}

		public byte[] MachineIconData
		{
			get
			{
				return _machineIconData;
			}
		}
		
		public string LocalNetworkID
		{
			get
			{
				return _ssrConnection.LocalNetworkID;
			}
		}

		public string RemoteAddress
		{
			get
			{
				return _ssrConnection.RemoteAddress;
			}
		}

		public byte[] AlbumArtData
		{
			get
			{
				return _albumArtData;
			}
			set
			{
				_albumArtData = value;
			}
		}

		/// <summary>
		/// Scales the default 16 and 64 pixel sizes by the display scale factor and truncates; a
		/// factor of 1.3 gives 16*1.3 = 20.8 -&gt; 20 and 64*1.3 = 83.2 -&gt; 83. Subscribing to
		/// MessageReceived here is what lets replies reach their callbacks.
		/// </summary>
		internal SSRSource(SSRConnection theConnection, Settings appSettings)
		{
			_appSettings = appSettings;
			_smallImageSize = (int)(16 * ScaleFactor.GetScaleFactor());
			_largeImageSize = (int)(64 * ScaleFactor.GetScaleFactor());
			_responseCallbacks = new Dictionary<string, SSRMessagePayload>();
			_pendingAuthentication = new Dictionary<string, SSRMessagePayload>();

			_ssrConnection = theConnection;
			_ssrConnection.MessageReceived += 
				new MessageReceivedHandler(ssrConnection_MessageReceived);
		}
		
		/// <summary>
		/// Registers the callback before handing the message to the connection, so a reply that
		/// arrives at once still finds its entry. Dictionary.Add throws if the MessageID is already
		/// outstanding, and every caller catches and logs send exceptions.
		/// </summary>
		private void SendMessage(SSRRequestMessage message, SSRResultCallback callback)
		{
			SSRMessagePayload payload = new SSRMessagePayload();
			payload.originalMessage = message;
			payload.responseCallBack = callback;

			lock (_responseCallbacks)
			{
				_responseCallbacks.Add(message.MessageID, payload);
			}

			_ssrConnection.SendMessage(message);
		}
		
		/// <summary>
		/// Replies whose MessageID is registered go to their callback; anything else is checked
		/// against the known notice types, and other messages are ignored. Exceptions from
		/// callbacks and handlers are caught and logged here, so they don't propagate back into the
		/// connection's event raiser.
		/// </summary>
		private void ssrConnection_MessageReceived(SSRConnection sender, SSRMessageEventArgs e)
		{
			try
            {
				SSRMessagePayload payload = new SSRMessagePayload();
				bool isReply;
				lock (_responseCallbacks)
				{
					isReply = e.Message.MessageID != null && _responseCallbacks.ContainsKey(e.Message.MessageID);
				}
				if (isReply)
				{
					lock (_responseCallbacks)
					{
						payload = _responseCallbacks[e.Message.MessageID];
					}
					// A 402 reply starts authentication and leaves the entry in
					// _responseCallbacks; the original request is resent with its callback once
					// AuthenticateCallback sees success.
					if(e.Message.ErrorCode == 402)
					{
						Authenticate(payload);
						return;
					}
					// Before callback:
					lock (_responseCallbacks)
					{
						// Removing first means a callback that throws, which the catch below logs,
						// doesn't leave its entry behind.
						_responseCallbacks.Remove(e.Message.MessageID);
					}
					
					payload.responseCallBack(e.Message);
					return;
				}

				if (e.Message is SSRSpeakerStateChangedMessage)
				{
					SSRSpeakerStateChangedMessage smsg = (SSRSpeakerStateChangedMessage)e.Message;
					string[] identifiers = null;
					identifiers = smsg.Identifiers.ToArray();

					SSRStateChangedEventArgs args = 
						new SSRStateChangedEventArgs(this, identifiers);

					// Speaker-state subscribers run on a new thread per notice, so they don't hold
					// up message processing; two quick notices may therefore reach subscribers in
					// either order.
					Thread t = 
						new Thread(OnSpeakersChanged);
					t.Start(args);
				}
				else if (e.Message is SSRSourceMetadataChangedMessage)
				{
					// Metadata and defaults notices are not read further; each just triggers a
					// fresh request.
					GetSourceMetadata();
				}
				else if (e.Message is SSRSourceDefaultsChangedMessage)
				{
					SynchronizeSourceDefaults();
				}
				else if (e.Message is SSRSpeakerZeroconfRemovedMessage)
				{
					if (SSRSourceLostBonjourRecord != null)
					{
						SSRSourceLostBonjourRecord(this, new SSREventArgs());
                    }
                }
            }
            catch(Exception ex)
            {
				Logger.SharedLogger.Write("Error processing SSR message: {0}", ex);
            }
        }

		/// <summary>
		/// Entry point for the thread started for each speaker-state notice; the object argument is
		/// the SSRStateChangedEventArgs built from that notice.
		/// </summary>
		void OnSpeakersChanged(object args)
		{
			if (this.SpeakerStatesChanged != null)
			{
				SSRStateChangedEventArgs e = (SSRStateChangedEventArgs)args;
				SpeakerStatesChanged(e);
			}
		}

		/// <summary>
		/// Yields "0", "1", "2" and so on; reading and incrementing inside one lock keeps two
		/// callers from getting the same ID. On any exception it logs and returns an empty string.
		/// </summary>
		private string GetNextRequestID()
		{
			try
			{
				int requestID;
				lock (_requestIDDummyLock)
				{
                    requestID = _currentRequestID;
					_currentRequestID++;
				}
				
                return requestID.ToString();
            }
            catch (Exception ex)
            {
				Logger.SharedLogger.Write("Couldn't get lock for requestID: {0}", ex);
                return "";
            }
		}
		
		#region SSR Commands ***********************************************
		
		/// <summary>
		/// Asks whether this machine, identified by the connection's LocalNetworkID, may connect;
		/// the answer arrives in CanConnectToSpeakerCallback.
		/// </summary>
		public void CanConnectToSpeaker()
		{
			SSRCanConnectToSpeakerMessage message = 
				new SSRCanConnectToSpeakerMessage();
			message.RequestID = GetNextRequestID();
			message.Identifier = _ssrConnection.LocalNetworkID;


			try
			{
				SendMessage(message, CanConnectToSpeakerCallback);
			}
			catch(Exception ex)
			{
				Logger.SharedLogger.Write(
					"Error sending canConnectToSpeaker. {0}",
					ex);
			}
		}
		
		/// <summary>
		/// Stores the answer and requests metadata only when connecting is allowed.
		/// SSRConnectabilityChanged fires in every case, with a null reason on success and a reason
		/// text when reading the reply threw.
		/// </summary>
		private void CanConnectToSpeakerCallback(SSRMessage msg)
		{
			SSRCanConnectToSpeakerReplyMessage reply = 
				(SSRCanConnectToSpeakerReplyMessage)msg;

			string failureReason = null;
			if (reply != null)
			{
				try
				{
					this._canConnect = 
						reply.CanConnect.Value;
					
					if (reply.CanConnect.Value)
					{
						GetSourceMetadata();
					}
				}
				catch(Exception ex)
				{
					Logger.SharedLogger.Write("Error parsing canConnect reply. {0}", ex);
					failureReason = "Error parsing SSR reply.";
					this._canConnect = false;
				}
			}

			if (this.SSRConnectabilityChanged != null)
			{
				this.SSRConnectabilityChanged(this, new SSREventArgs(failureReason));
			}
		}

		/// <summary>
		/// Requests the remote source's defaults. The reply goes to
		/// SynchronizeSourceDefaultsCallback, and a defaults-changed notice also calls this method.
		/// </summary>
		public void SynchronizeSourceDefaults()
		{
			SSRSynchronizeSourceDefaultsMessage message =
				new SSRSynchronizeSourceDefaultsMessage();
			message.RequestID = GetNextRequestID();

			try
			{
				SendMessage(message, SynchronizeSourceDefaultsCallback);
			}
			catch (Exception ex)
			{
				Logger.SharedLogger.Write(
					"Error sending synchronizeSourceDefaults. {0}",
					ex);
			}
		}
		private void SynchronizeSourceDefaultsCallback(SSRMessage msg)
		{
			SSRSynchronizeSourceDefaultsReplyMessage reply =
				(SSRSynchronizeSourceDefaultsReplyMessage)msg;

			string failureReason = null;
			if (reply != null)
			{
				try
				{
					// An empty dictionary changes nothing. Otherwise DefaultNames and
					// DefaultValues are both required, and a missing key or bad base64 lands in
					// the catch with a failure reason.
					Dictionary<string, object> md = reply.SourceDefaults;
					if (md.Keys.Count > 0)
					{
						if (md.ContainsKey("NeedsUpdate"))
						{
							bool needsUpdate = (bool)md["NeedsUpdate"];
						}
						// Both entries are base64 text that decodes to UTF-8 bytes, which are then
						// turned back into strings.
						byte[] utf8Names = Convert.FromBase64String(((string)(md["DefaultNames"])));
						byte[] utf8Values = Convert.FromBase64String(((string)(md["DefaultValues"])));
						string name = Encoding.UTF8.GetString(utf8Names);
						string value = Encoding.UTF8.GetString(utf8Values);
						// The decoded pair is written to settings, saved and pushed to
						// DefaultsManager only while its SignalWellFormedness check reports
						// something other than Signed; otherwise the reply is read and discarded.
						if (SymeZa.Neurotransmitter.DefaultsManager.SharedManager.SignalWellFormedness() != SignalWellformedness.Signed)
						{
							_appSettings.Registration_Name = name;
							_appSettings.Registration_Key = value;
							_appSettings.Save();
							SymeZa.Neurotransmitter.DefaultsManager.SharedManager.Message = name;
							SymeZa.Neurotransmitter.DefaultsManager.SharedManager.Key = value;
						}
					}
				}
				catch (Exception ex)
				{
					Logger.SharedLogger.Write("Exception while parsing synchronizeSourceDefaults reply. {0}", ex);
					failureReason = "Error parsing SSR reply.";
				}
			}
			// SSRSourceDefaultsChanged fires whether or not anything was stored, carrying the
			// failure reason if parsing threw.
			if (this.SSRSourceDefaultsChanged != null)
			{
				this.SSRSourceDefaultsChanged(this, new SSREventArgs(failureReason));
			}
		}

		/// <summary>
		/// Resets the connected flag and drops the machine icon and album art before SSRWillConnect
		/// fires, so listeners see no images left from an earlier connection. If sending throws,
		/// SSRConnectFailed fires with the exception's message.
		/// </summary>
		public void ConnectToSpeaker()
		{
		    _isConnected = false;

			this._machineIconData = null;
			this._albumArtData = null;
			if (this.SSRWillConnect != null)
			{
				this.SSRWillConnect(this, new SSREventArgs());
			}
			SSRConnectToSpeakerMessage message = 
				new SSRConnectToSpeakerMessage();
			message.RequestID = GetNextRequestID();
			message.Identifier = _ssrConnection.LocalNetworkID;

			try
			{
				SendMessage(message, ConnectToSpeakerCallback);
			}
			catch (Exception ex)
			{
				Logger.SharedLogger.Write(
					"Error sending connectToSpeaker. {0}",
					ex);
                if (SSRConnectFailed != null)
                {
					SSRConnectFailed(this, new SSREventArgs(ex.Message));
                }
			}
		}
		/// <summary>
		/// With no try block here, an exception from reading the reply reaches the catch in
		/// ssrConnection_MessageReceived and is only logged.
		/// </summary>
		private void ConnectToSpeakerCallback(SSRMessage msg)
		{
			SSRConnectToSpeakerReplyMessage reply = 
				(SSRConnectToSpeakerReplyMessage)msg;

            bool connectionEstablished = reply.Success.Value == true;
            if (connectionEstablished)
            {
                _isConnected = connectionEstablished;
                // Metadata is requested after _isConnected is set, so the request asks for the
                // large machine icon.
                GetSourceMetadata();
            }
            else if (SSRConnectFailed != null)
			{
				SSRConnectFailed(this, new SSREventArgs(reply.ErrorMessage));
			}
		}
		/// <summary>
		/// Results land in GetRemoteCommandCapabilitiesCallback, which fills _remoteControlProtocol
		/// and _remoteCommands.
		/// </summary>
		public void GetRemoteCommandCapabilities()
		{
			SSRGetRemoteCommandCapabilitiesMessage message =
				new SSRGetRemoteCommandCapabilitiesMessage();
			message.RequestID = GetNextRequestID();

			try
			{
				SendMessage(message, GetRemoteCommandCapabilitiesCallback);
			}
			catch (Exception ex)
			{
				Logger.SharedLogger.Write(
					"Error sending getRemoteCommandCapabilities. {0}",
					ex);
			}
		}
		/// <summary>
		/// Only the "ssr" protocol is recognized, and its command list is kept as is; without it
		/// both fields are cleared. A parse error clears only the protocol, which is enough for
		/// SupportsRemoteControl to report false. SSRCapabilitiesChanged fires in all three cases.
		/// </summary>
		private void GetRemoteCommandCapabilitiesCallback(SSRMessage msg)
		{
			SSRGetRemoteCommandCapabilitiesReply reply =
				(SSRGetRemoteCommandCapabilitiesReply)msg;
			try
			{
				if (reply.Protocol.ContainsKey("ssr"))
				{
					_remoteControlProtocol = "ssr";
					_remoteCommands = reply.Protocol["ssr"].Commands;
				}
				else
				{
					_remoteControlProtocol = null;
					_remoteCommands = null;
				}
			}
			catch (Exception ex)
			{
				Logger.SharedLogger.Write("Error parsing getRemoteCommandCapabilities reply. {0}", ex);
				_remoteControlProtocol = null;
			}
			if (SSRCapabilitiesChanged != null)
			{
				SSRCapabilitiesChanged(this, new SSREventArgs((string)null));
			}
		}

		/// <summary>
		/// The lambda captures command so the response event can report which command it answers. A
		/// failed reply is logged, and the event still fires.
		/// </summary>
		public void SendRemoteCommand(SSRRemoteCommand command)
		{
			SSRRemoteCommandMessage message =
				new SSRRemoteCommandMessage();
			message.RequestID = GetNextRequestID();
			message.CommandName = command;

			try
			{
				
				SendMessage(message, (SSRMessage msg) => {
					SSRRemoteCommandReplyMessage reply =
						(SSRRemoteCommandReplyMessage)msg;
						
					if (!reply.Success.Value) {
						Logger.SharedLogger.Write(
						    "Error sending remoteCommand. {0}",
						    reply.ErrorMessage);
					}
					
					if (SSRRemoteCommandResponseReceived != null) {
						SSRRemoteCommandResponseReceived(this, command);
					}
					});
				}
			  catch (Exception ex)
			  {
				Logger.SharedLogger.Write(
					"Error sending remoteCommand. {0}",
					ex);
			}
		}

		/// <summary>
		/// Asks the remote to release this machine; the callback updates _isConnected.
		/// </summary>
		public void DisconnectSpeaker()
		{
			SSRDisconnectSpeakerMessage message = 
				new SSRDisconnectSpeakerMessage();
			message.RequestID = GetNextRequestID();
			message.Identifier = _ssrConnection.LocalNetworkID;
			try
			{
				SendMessage(message, DisconnectSpeakerCallback);
			}
			catch(Exception ex)
			{
				Logger.SharedLogger.Write(
					"Error sending disconnectSpeaker. {0}",
					ex);
			}
		}
		/// <summary>
		/// A true Success sets _isConnected to false and raises SSRDisconnected; a false Success
		/// leaves it true. Metadata is refetched either way, so after a successful disconnect the
		/// request asks for the small machine icon.
		/// </summary>
		private void DisconnectSpeakerCallback(SSRMessage msg)
		{
			SSRDisconnectSpeakerReplyMessage reply = 
				(SSRDisconnectSpeakerReplyMessage)msg;

			try
			{
                this._isConnected = !reply.Success.Value;
				if (!this._isConnected && SSRDisconnected != null)
				{
					SSRDisconnected(this, new SSREventArgs());
				}
				GetSourceMetadata();
			}
			catch(Exception ex)
			{
				Logger.SharedLogger.Write("Error parsing disconnectSpeaker reply. {0}", ex);
			}
		}
		/// <summary>
		/// Sends the stored DACPID and parks the request that got the 402 under the authentication
		/// message's RequestID until the answer comes back.
		/// </summary>
		private void Authenticate(SSRMessagePayload originalPayload)
		{
			SSRAuthenticateMessage message = 
				new SSRAuthenticateMessage();
			message.RequestID = GetNextRequestID();
			message.DACPID = _DACPID;

			try
			{
				lock (_pendingAuthentication)
				{
					_pendingAuthentication[message.RequestID] = originalPayload;
				}
				SendMessage(message, AuthenticateCallback);
			}
			catch(Exception ex)
			{
				Logger.SharedLogger.Write("Error authenticating. {0}", ex);
			}
		}
		
		/// <summary>
		/// On success the parked request gets a new RequestID and goes out again with its original
		/// callback; on failure the attempt is only logged.
		/// </summary>
		private void AuthenticateCallback(SSRMessage msg)
		{
			SSRAuthenticateReplyMessage reply = 
				(SSRAuthenticateReplyMessage)msg;

			try
			{
				if (reply.DACPSuccess.Value)
				{
					lock (_pendingAuthentication)
					{
						if (_pendingAuthentication.ContainsKey(reply.ReplyID))
						{
							SSRMessagePayload payload = _pendingAuthentication[reply.ReplyID];
							payload.originalMessage.RequestID = GetNextRequestID();
							SendMessage(payload.originalMessage, payload.responseCallBack);
						}
					}
				}
				else
				{
					Logger.SharedLogger.Write("Authentication Failed. {0}", reply);
				}
			}
			catch(Exception ex)
			{
				Logger.SharedLogger.Write("Error with authentication response. {0}", ex);
			}
		}
		
		/// <summary>
		/// Requests names, title, artist and remote-control availability, plus images at set pixel
		/// sizes: the source icon small, album art large, and the machine icon large only while
		/// connected. With sizes 16 and 64, a connected request asks for machineIcon 64 and a
		/// disconnected one for 16.
		/// </summary>
		public void GetSourceMetadata()
		{
			SSRGetSourceMetadataMessage message = 
				new SSRGetSourceMetadataMessage();
			message.RequestID = GetNextRequestID();

			Dictionary<string, object> requestedDict = 
				new Dictionary<string,object>();

			requestedDict.Add("icon", this._smallImageSize);
			requestedDict.Add("machineIcon", _isConnected? this._largeImageSize: this._smallImageSize);
			requestedDict.Add("albumArt", this._largeImageSize);

			requestedDict.Add("machineName", true);
			requestedDict.Add("sourceName", true);
			requestedDict.Add("title", true);
			requestedDict.Add("artist", true);
			requestedDict.Add("remoteControlAvailable", true);

			message.RequestedData = requestedDict;

			try
			{
				SendMessage(message, GetSourceMetadataCallback);
			}
			catch(Exception ex)
			{
				Logger.SharedLogger.Write(
					"Error sending getSourceMetaData. {0}", ex);
			}
		}
		
		/// <summary>
		/// A null Metadata leaves every cached value untouched and raises no event. Otherwise each
		/// field is overwritten, so a missing image becomes null, HasInitialMetadata turns true and
		/// SSRMetadataChanged fires. SSRCapabilitiesChanged fires before it, and only when
		/// RemoteControlAvailable is present.
		/// </summary>
		private void GetSourceMetadataCallback(SSRMessage msg)
		{
			SSRGetSourceMetadataReplyMessage reply = 
				(SSRGetSourceMetadataReplyMessage)msg;

			try
			{
				SSRMetadataDictionary reply_data = 
					reply.Metadata;

				if (reply_data != null)
				{
					_machineName = reply_data.MachineName;
					_sourceName = reply_data.SourceName;
					
					if (reply_data.RemoteControlAvailable != null)
					{
						_supportsRemoteControl = (bool)(reply_data.RemoteControlAvailable);
						if (SSRCapabilitiesChanged != null)
						{
							SSRCapabilitiesChanged(this, new SSREventArgs((string)null));
						}
					}

					_title = reply_data.Title;
					_artist = reply_data.Artist;

					this._machineIconData = 
						ImageSourceDataFromBase64(reply_data.MachineIcon);
					this._sourceIconData = 
						ImageSourceDataFromBase64(reply_data.Icon);

					this._albumArtData = 
						ImageSourceDataFromBase64(reply_data.AlbumArt);

					_hasInitialMetadata = true;

					if (SSRMetadataChanged != null)
					{
						SSRMetadataChanged(this, new SSREventArgs());
					}
				}
			}
			catch(Exception ex)
			{
				Logger.SharedLogger.Write(
					"Error parsing getSourceMetaData reply. {0}", ex);
			}
		}

		/// <summary>
		/// Returns the raw decoded bytes, not a decoded image. Null, empty or invalid base64 gives
		/// null, and only the invalid case is logged.
		/// </summary>
		private byte[] ImageSourceDataFromBase64(string base64String)
		{
			if (base64String == null || base64String.Length == 0)
			{
				return null;
			}

			try
			{
				byte[] imageData = 
					Convert.FromBase64String(base64String);

				return imageData;
			}
			catch(Exception exce)
			{
				Logger.SharedLogger.Write(RALogLevel.Error, 
					"Error converting base64 to Image: {0}",
					exce);
			}
			
			return null;
		}

		#endregion

		#region (IDisposable) ******************************************************

		/// <summary>
		/// Backup cleanup that runs if Dispose was not called
		/// </summary>
		~SSRSource()
		{
			// Do cleanup that requires native calls here
			CleanUpNativeResources();
		}
		
		/// <summary>
		/// Clears managed state first, then disposes the connection, then suppresses finalization
		/// so the finalizer's native cleanup doesn't run a second time.
		/// </summary>
		public void Dispose()
		{
			Logger.SharedLogger.Write("Disposing of SSRSource");
			// Nuke the managed resources
			CleanUpManagedResources();
			
			// Release the native resources
			CleanUpNativeResources();
			
			// Mark in the Finalization queue that there's no need to execute
			// the Finalize method of this object.
			GC.SuppressFinalize(this);
		}

		
		/// <summary>
		/// Empty the managed resources
		/// </summary>
		protected virtual void CleanUpManagedResources()
		{
			_artist = null;
			_DACPID = null;
			_machineName = null;

			// Empties and drops both request maps, so callbacks for requests still outstanding are
			// discarded.
			if (_pendingAuthentication != null)
			{
				_pendingAuthentication.Clear();
				_pendingAuthentication = null;
			}

			_requestIDDummyLock = null;

			if (_responseCallbacks != null)
			{
				_responseCallbacks.Clear();
				_responseCallbacks = null;
			}
			_sourceName = null;
			_title = null;
		}
		
		/// <summary>
		/// Clean up native resources
		/// </summary>
		protected virtual void CleanUpNativeResources()
		{
			// Disposes the connection; reached from both Dispose and the finalizer.
			if (_ssrConnection != null)
			{
				_ssrConnection.Dispose();
			}
		}

		#endregion // (IDisposable)
	}
}
