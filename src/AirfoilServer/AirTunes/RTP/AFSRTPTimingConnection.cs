using System;
using System.Net;
using System.Threading;
using AirfoilServer.IPNetworking;

namespace AirfoilServer.AirTunes.RTP {
	/// <summary>
	/// Asks the sender for its clock at the start and every few seconds, and reports from each reply
	/// how far the sender's clock is ahead of the local one.
	/// </summary>
	class AFSRTPTimingConnection : AFSRTPConnection {
		const byte kRTPTimingRequestPayloadType = 82;
		const byte kRTPTimingReplyPayloadType = 83;
		const int kRequestInterval = 3000;

		public event TimingDeltaEventHandler TimingDelta;

		public AFSRTPTimingConnection(AFSSyncCloseSignaler closeSignaler) : base(closeSignaler) {
		}

		public IPEndPoint RemoteAddress {
			set {
				mUdpClient.Connect(value);
			}
		}

		protected override int PreferredPort {
			get { return 6002; }
		}

		protected override bool AcceptsPayloadType(byte payloadType) {
			return payloadType == kRTPTimingReplyPayloadType;
		}

		protected override void HandlePacket(RTPHeader header, byte[] packetData) {
			TimeSpan now = RTPTiming.Now;
			RTPTimingPacket packet = RTPTimingPacket.PacketFromData(header, packetData);
			if (packet == null) {
				AFSLogging.Write("Received timing packet with invalid length");
				return;
			}
			// The sender's clock less the local one, with the network delay taken out: half of
			// (out-going offset + returning offset).
			double delta = ((packet.ReceivedTime.Time - packet.ReferenceTime.Time) + (packet.SentTime.Time - now)).TotalSeconds / 2;
			AFSLogging.Write("Timing delta {0}", delta);
			OnTimingDelta(delta);
		}

		public override void Run() {
			base.Run();
			Thread thread = new Thread(RequestThread);
			thread.IsBackground = true;
			thread.Start();
		}

		void RequestThread() {
			try {
				while (true) {
					SendRequest();
					mCloseSignaler.WaitForTimeout(kRequestInterval);
				}
			} catch (AFSSyncClosedException) {
			} catch (ObjectDisposedException) {
			}
		}

		void SendRequest() {
			RTPHeader header = new RTPHeader();
			header.PayloadType = kRTPTimingRequestPayloadType;
			header.Marker = true;
			header.SequenceNumber = 7;
			byte[] data = new RTPTimingPacket(header, new RTPTimeField(RTPTiming.Now)).PacketData;
			try {
				mUdpClient.Send(data, data.Length);
			} catch (System.Net.Sockets.SocketException ex) {
				AFSLogging.Write("Timing request failed: {0}", ex.Message);
			}
		}

		protected virtual void OnTimingDelta(double delta) {
			if (TimingDelta != null) {
				TimingDelta(this, delta);
			}
		}
	}
}
