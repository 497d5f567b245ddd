/*
 * Runs one sender's session. The RTSP connection reads requests and calls back through the
 * delegate members, and the first SETUP builds the audio, control and timing UDP connections and
 * wires them together. Audio packet notices feed both the health watcher and the control
 * connection's resend tracking. The control connection's timestamp times and the timing
 * connection's clock delta feed the audio player. Volume and samples per packet that arrive before
 * SETUP are stored and applied when the connections are made; later values go straight through.
 * All parts share one close signaler, and the first Stop, whether it comes from the RTSP side
 * closing or from outside, signals it and tears the parts down.
 */
using System;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using AirfoilServer.AirTunes.RTP;
using AirfoilServer.AirTunes.RTP.Audio;
using AirfoilServer.AirTunes.RTSP;
using AirfoilServer.IPNetworking;
using AirfoilServer.SpecMeter;

namespace AirfoilServer.AirTunes {
	/// <summary>
	/// One sender's session: its RTSP connection and, from SETUP on, the audio, control and timing
	/// connections joined to each other, with the health watcher noting every audio packet.
	/// </summary>
	class AFSConnection : AFSRTSPConnectionDelegate {
		TcpClient mClient;
		/// <summary>
		/// One signaler, passed to the RTSP connection and to each UDP connection made at SETUP.
		/// </summary>
		AFSSyncCloseSignaler mCloseSignaler = new AFSSyncCloseSignaler();
		AFSRTSPConnection mRTSPConnection;
		AFSRTPAudioConnection mAudioConnection;
		AFSRTPControlConnection mControlConnection;
		AFSRTPTimingConnection mTimingConnection;
		AFSConnectionHealthWatcher mHealthWatcher;
		Meters mMeters = new Meters();
		/// <summary>
		/// Used until an ANNOUNCE's fmtp line gives the stream's frame count.
		/// </summary>
		uint mSamplesPerPacket = 352;
		/// <summary>
		/// Kept for the audio connection made at SETUP; 1 is full amplitude.
		/// </summary>
		float mPlaybackVolume = 1;
		string mRemoteComputerName;
		bool mStopped;

		public event EventHandler DidStop;
		public event EventHandler StatusTextChanged;
		public event EventHandler HealthChanged;
		public event EventHandler PlaybackVolumeChanged;

		public AFSConnection(TcpClient client) {
			mClient = client;
			mRTSPConnection = new AFSRTSPConnection(client, this, mCloseSignaler);
			// When the RTSP read thread ends, whether by close, error or TEARDOWN, the whole
			// session stops.
			mRTSPConnection.Closed += delegate(object sender, EventArgs e) {
				Stop();
			};
			mHealthWatcher = new AFSConnectionHealthWatcher(TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5));
			mHealthWatcher.HealthChanged += delegate(AFSConnectionHealthWatcher watcher) {
				OnEvent(HealthChanged);
			};
		}

		public void Run() {
			mRTSPConnection.Run();
		}

		/// <summary>
		/// The first call ends the session and raises DidStop; later calls do nothing.
		/// </summary>
		public void Stop() {
			// The lock makes the check and set one step, so two threads calling Stop together tear
			// down only once.
			lock (this) {
				if (mStopped) {
					return;
				}
				mStopped = true;
			}
			// The signal ends every wait of the session's threads; the audio player's Stop waits
			// for its thread to see it.
			mCloseSignaler.SignalClose();
			mHealthWatcher.Stop();
			// SetRemotePorts makes the three UDP connections together and stores the audio one
			// last, so a non-null audio connection means the others exist.
			if (mAudioConnection != null) {
				mAudioConnection.Stop();
				mControlConnection.Stop();
				mTimingConnection.Stop();
			}
			mClient.Close();
			OnEvent(DidStop);
		}

		/// <summary>
		/// The sender's name from its ANNOUNCE, or null before that.
		/// </summary>
		public string RemoteComputerName {
			get { return mRemoteComputerName; }
		}

		public AFSConnectionHealth Health {
			get { return mHealthWatcher.Health; }
		}

		public Meters Meters {
			get { return mMeters; }
		}

		/// <summary>
		/// The amplitude that the audio is played at, 0 to 1.
		/// </summary>
		public float PlaybackVolume {
			// Before SETUP, the stored value is returned.
			get { return mAudioConnection != null ? mAudioConnection.PlaybackVolume : mPlaybackVolume; }
			set {
				mPlaybackVolume = value;
				if (mAudioConnection != null) {
					mAudioConnection.PlaybackVolume = value;
				}
			}
		}

		void OnEvent(EventHandler handler) {
			if (handler != null) {
				handler(this, EventArgs.Empty);
			}
		}

		#region AFSRTSPConnectionDelegate Members

		public bool GetLocalPorts(out int serverPort, out int controlPort, out int timingPort) {
			// The ports stay 0 and false is returned until SETUP has made the connections.
			serverPort = controlPort = timingPort = 0;
			if (mAudioConnection == null) {
				return false;
			}
			serverPort = mAudioConnection.LocalPort;
			controlPort = mControlConnection.LocalPort;
			timingPort = mTimingConnection.LocalPort;
			return true;
		}

		public bool SetRemotePorts(int controlPort, int timingPort) {
			// A SETUP after Stop is refused, so no sockets or threads are made for an ended
			// session.
			if (mStopped) {
				return false;
			}
			// A repeated SETUP keeps the existing connections and reports success.
			if (mAudioConnection != null) {
				return true;
			}
			// The sender's control and timing endpoints use the RTSP peer's address with the ports
			// from its Transport header.
			IPAddress remote = ((IPEndPoint)mClient.Client.RemoteEndPoint).Address;
			AFSRTPAudioConnection audio = new AFSRTPAudioConnection(mMeters, mCloseSignaler);
			mControlConnection = new AFSRTPControlConnection(mCloseSignaler);
			mTimingConnection = new AFSRTPTimingConnection(mCloseSignaler);
			// The key and IV come from the last ANNOUNCE; a null key leaves the payload
			// undecrypted.
			audio.Decoder.SetKey(mRTSPConnection.AESKey, mRTSPConnection.AESIV);
			audio.PlaybackVolume = mPlaybackVolume;
			mControlConnection.SamplesPerPacket = mSamplesPerPacket;
			mControlConnection.RemoteAddress = new IPEndPoint(remote, controlPort);
			mTimingConnection.RemoteAddress = new IPEndPoint(remote, timingPort);

			audio.ReceivedNewSequenceNumber += delegate(AFSRTPAudioConnection sender, ushort seqNum, AFSRTPResendRange missingSeqRange) {
				mHealthWatcher.NotePacketReceived();
				mControlConnection.ReceivedNewSequenceNumber(seqNum, missingSeqRange);
			};
			audio.ReceivedOldSequenceNumber += delegate(AFSRTPAudioConnection sender, ushort seqNum) {
				mHealthWatcher.NotePacketReceived();
				mControlConnection.ReceivedOldSequenceNumber(seqNum);
			};
			mControlConnection.PlayTimestampTime += delegate(AFSRTPControlConnection sender, ulong timestamp, TimeSpan atTime) {
				audio.SetNowPlayingTimestamp(timestamp, atTime);
			};
			mTimingConnection.TimingDelta += delegate(AFSRTPTimingConnection sender, double delta) {
				audio.ClockDelta = delta;
			};

			audio.Run();
			mControlConnection.Run();
			mTimingConnection.Run();
			// Storing the audio connection marks the set as built, which GetLocalPorts, Stop,
			// PlaybackVolume and RTSPRequestFlush test.
			mAudioConnection = audio;
			mHealthWatcher.Run();
			return true;
		}

		/// <summary>
		/// The volume comes in dB, from -30 (quietest) to 0; -144 mutes.
		/// </summary>
		public void SetParameter(string parameter, string value) {
			double volume;
			// Other parameters, and volume values that do not parse as invariant-culture numbers,
			// are ignored.
			if (parameter == "volume" && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out volume)) {
				// Decibels become amplitude as 10^(dB/20): -30 gives about 0.032, -6 about 0.5 and
				// 0 gives 1; -144 or lower gives exactly 0.
				PlaybackVolume = volume <= -144 ? 0 : (float)Math.Pow(10, volume / 20);
				OnEvent(PlaybackVolumeChanged);
			}
		}

		public void SetSamplesPerPacket(uint samplesPerPacket) {
			// The value is applied to the control connection now if it exists, or otherwise at
			// SETUP from the stored value.
			mSamplesPerPacket = samplesPerPacket;
			if (mControlConnection != null) {
				mControlConnection.SamplesPerPacket = samplesPerPacket;
			}
		}

		public void SetClientComputerName(string name) {
			mRemoteComputerName = name;
			// The name appears in the controller's status text, so StatusTextChanged follows.
			OnEvent(StatusTextChanged);
		}

		public void RTSPRequestFlush() {
			// A FLUSH before SETUP does nothing.
			if (mAudioConnection != null) {
				mAudioConnection.Flush();
			}
		}

		#endregion
	}
}
