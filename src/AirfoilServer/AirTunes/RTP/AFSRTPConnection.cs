using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using AirfoilServer.IPNetworking;

namespace AirfoilServer.AirTunes.RTP {
	/// <summary>
	/// One UDP socket of a session: bound at creation to PreferredPort, or to any free port when that
	/// is taken or -1; Run reads its packets on a thread of its own until the session's close signal,
	/// and hands those of an accepted payload type to HandlePacket.
	/// </summary>
	abstract class AFSRTPConnection {
		protected UdpClient mUdpClient;
		protected AFSSyncCloseSignaler mCloseSignaler;

		public AFSRTPConnection(AFSSyncCloseSignaler closeSignaler) {
			mCloseSignaler = closeSignaler;
			try {
				mUdpClient = new UdpClient(PreferredPort < 0 ? 0 : PreferredPort);
			} catch (SocketException ex) {
				if (ex.SocketErrorCode != SocketError.AddressAlreadyInUse) {
					throw;
				}
				mUdpClient = new UdpClient(0);
			}
		}

		protected abstract void HandlePacket(RTPHeader header, byte[] packetData);

		protected abstract bool AcceptsPayloadType(byte payloadType);

		protected abstract int PreferredPort { get; }

		public int LocalPort {
			get { return ((IPEndPoint)mUdpClient.Client.LocalEndPoint).Port; }
		}

		public virtual void Run() {
			Thread thread = new Thread(ReadThread);
			thread.IsBackground = true;
			thread.Start();
		}

		public virtual void Stop() {
			mUdpClient.Close();
		}

		void ReadThread() {
			AFSUdpClientReader reader = new AFSUdpClientReader(mUdpClient, mCloseSignaler);
			while (true) {
				byte[] data;
				try {
					IPEndPoint remote = new IPEndPoint(IPAddress.Any, 0);
					data = reader.ReceiveMessage(ref remote);
				} catch (SocketException ex) {
					// A send to a closed port of the sender comes back as an error on the next
					// receive; the socket itself is still good.
					AFSLogging.Write("RTP receive failed: {0}", ex.Message);
					continue;
				} catch (Exception) {
					// The close signal, or the socket closed by Stop.
					return;
				}

				RTPHeader header = RTPHeader.PacketFromData(data);
				if (header == null || !AcceptsPayloadType(header.PayloadType)) {
					AFSLogging.Write("Dropping RTP packet of {0} bytes on port {1}", data.Length, LocalPort);
					continue;
				}
				HandlePacket(header, data);
			}
		}
	}
}
