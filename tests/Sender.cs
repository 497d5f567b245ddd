using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Tests {
	/// <summary>
	/// A small AirTunes sender on 127.0.0.1: RTSP requests, and UDP for the audio, the sync packets
	/// and the speaker's timing requests (answered while AnswersTiming is set, on a sender clock
	/// ClockOffset seconds ahead of the local one). Resend requests are recorded.
	/// </summary>
	class Sender : IDisposable {
		public byte[] Key = new byte[16];
		public byte[] IV = new byte[16];
		public double ClockOffset = 1000;
		public volatile bool AnswersTiming = true;
		public int TimingRequests;
		public List<int[]> ResendRequests = new List<int[]>();
		public int ServerPort, ServerControlPort;
		public string Authorization;

		TcpClient mRTSP;
		StreamReader mReader;
		int mCSeq;
		UdpClient mControl = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
		UdpClient mTiming = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
		UdpClient mAudio = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));

		public class Response {
			public int Status;
			public Dictionary<string, string> Headers = new Dictionary<string, string>();
		}

		public Sender(int port) {
			mRTSP = new TcpClient("127.0.0.1", port);
			mReader = new StreamReader(mRTSP.GetStream(), Encoding.ASCII);
			RandomNumberGenerator.Create().GetBytes(Key);
			Listen(mTiming, delegate(byte[] packet, IPEndPoint from) {
				if ((packet[1] & 0x7f) != 82 || packet.Length != 32) {
					return;
				}
				Interlocked.Increment(ref TimingRequests);
				if (AnswersTiming) {
					byte[] reply = new byte[32];
					reply[0] = 0x80;
					reply[1] = 0xd3;
					Array.Copy(packet, 24, reply, 8, 8);
					Array.Copy(Ntp(Now), 0, reply, 16, 8);
					Array.Copy(Ntp(Now), 0, reply, 24, 8);
					mTiming.Send(reply, reply.Length, from);
				}
			});
			Listen(mControl, delegate(byte[] packet, IPEndPoint from) {
				if ((packet[1] & 0x7f) == 85 && packet.Length == 8) {
					lock (ResendRequests) {
						ResendRequests.Add(new int[] { packet[4] << 8 | packet[5], packet[6] << 8 | packet[7] });
					}
				}
			});
		}

		/// <summary>
		/// The sender's clock in seconds on the NTP scale.
		/// </summary>
		public double Now {
			get { return (DateTime.UtcNow - new DateTime(1900, 1, 1)).TotalSeconds + ClockOffset; }
		}

		public Response Request(string method, string body = null, string contentType = null, params string[] headers) {
			StringBuilder request = new StringBuilder();
			request.AppendFormat("{0} rtsp://127.0.0.1/1 RTSP/1.0\r\nCSeq: {1}\r\n", method, ++mCSeq);
			foreach (string header in headers) {
				request.Append(header).Append("\r\n");
			}
			if (Authorization != null) {
				request.AppendFormat("Authorization: {0}\r\n", Authorization);
			}
			if (body != null) {
				request.AppendFormat("Content-Type: {0}\r\nContent-Length: {1}\r\n", contentType, body.Length);
			}
			request.Append("\r\n").Append(body);
			Response response = Send(request.ToString());
			Xunit.Assert.Equal(mCSeq.ToString(), response.Headers["CSeq"]);
			return response;
		}

		/// <summary>
		/// True once the speaker has closed the RTSP connection.
		/// </summary>
		public bool Closed {
			get { return mRTSP.Client.Poll(0, SelectMode.SelectRead) && mRTSP.Client.Available == 0; }
		}

		public Response Send(string request) {
			byte[] data = Encoding.ASCII.GetBytes(request);
			mRTSP.GetStream().Write(data, 0, data.Length);
			Response response = new Response();
			response.Status = int.Parse(mReader.ReadLine().Split(' ')[1]);
			string line;
			while ((line = mReader.ReadLine()).Length > 0) {
				int colon = line.IndexOf(": ");
				response.Headers[line.Substring(0, colon)] = line.Substring(colon + 2);
			}
			return response;
		}

		/// <summary>
		/// OPTIONS, ANNOUNCE (with the AES key encrypted for rsaKey, or plain without one), SETUP
		/// and RECORD; the answer of the first that fails, or of RECORD.
		/// </summary>
		public Response Connect(RSACryptoServiceProvider rsaKey, string name = "Test Sender") {
			Response response = Request("OPTIONS");
			string sdp = "v=0\r\nm=audio 0 RTP/AVP 96\r\na=rtpmap:96 AppleLossless\r\na=fmtp:96 352 0 16 40 10 14 2 255 0 0 44100\r\n";
			if (rsaKey != null) {
				sdp += string.Format("a=rsaaeskey:{0}\r\na=aesiv:{1}\r\n", Convert.ToBase64String(rsaKey.Encrypt(Key, true)).TrimEnd('='), Convert.ToBase64String(IV).TrimEnd('='));
			} else {
				Key = null;
			}
			if (response.Status == 200) {
				response = Request("ANNOUNCE", sdp, "application/sdp", "X-Apple-Client-Name: " + name);
			}
			if (response.Status == 200) {
				response = Request("SETUP", null, null, string.Format("Transport: RTP/AVP/UDP;unicast;interleaved=0-1;mode=record;control_port={0};timing_port={1}",
					((IPEndPoint)mControl.Client.LocalEndPoint).Port, ((IPEndPoint)mTiming.Client.LocalEndPoint).Port));
			}
			if (response.Status == 200) {
				string transport = response.Headers["Transport"];
				ServerPort = TransportPort(transport, "server_port");
				ServerControlPort = TransportPort(transport, "control_port");
				response = Request("RECORD", null, null, "Range: npt=0-", "RTP-Info: seq=0;rtptime=0");
			}
			return response;
		}

		public static int TransportPort(string transport, string name) {
			foreach (string part in transport.Split(';')) {
				if (part.StartsWith(name + "=")) {
					return int.Parse(part.Substring(name.Length + 1));
				}
			}
			return 0;
		}

		/// <summary>
		/// Says that the frame at timestamp plays at the sender's time, one second of frames ahead.
		/// </summary>
		public void Sync(uint timestamp, double time) {
			byte[] packet = new byte[20];
			packet[0] = 0x80;
			packet[1] = 0xd4;
			packet[3] = 0x04;
			BigEndian(timestamp, packet, 4);
			Array.Copy(Ntp(time), 0, packet, 8, 8);
			BigEndian(timestamp + 44100, packet, 16);
			mControl.Send(packet, packet.Length, new IPEndPoint(IPAddress.Loopback, ServerControlPort));
		}

		/// <summary>
		/// One audio packet: the frame encrypted with Key (AES-128-CBC over the whole blocks).
		/// </summary>
		public void Audio(ushort sequence, uint timestamp, byte[] frame, byte payloadType = 0x60) {
			byte[] payload = (byte[])frame.Clone();
			if (Key != null) {
				using (Aes aes = Aes.Create()) {
					aes.Mode = CipherMode.CBC;
					aes.Padding = PaddingMode.None;
					aes.Key = Key;
					aes.IV = IV;
					int whole = payload.Length / 16 * 16;
					aes.CreateEncryptor().TransformBlock(frame, 0, whole, payload, 0);
				}
			}
			byte[] packet = new byte[12 + payload.Length];
			packet[0] = 0x80;
			packet[1] = payloadType;
			packet[2] = (byte)(sequence >> 8);
			packet[3] = (byte)sequence;
			BigEndian(timestamp, packet, 4);
			Array.Copy(payload, 0, packet, 12, payload.Length);
			SendAudio(packet);
		}

		public void SendAudio(byte[] packet) {
			mAudio.Send(packet, packet.Length, new IPEndPoint(IPAddress.Loopback, ServerPort));
		}

		/// <summary>
		/// Syncs the first frame to play delay seconds from now, and sends the frames from
		/// sequence number and timestamp 'first' on, skipping the indices in skip.
		/// </summary>
		public void Stream(List<byte[]> frames, int first, double delay, params int[] skip) {
			Sync((uint)(first * 352), Now + delay);
			for (int i = 0; i < frames.Count; i++) {
				if (Array.IndexOf(skip, i) < 0) {
					Audio((ushort)(first + i), (uint)((first + i) * 352), frames[i]);
				}
			}
		}

		static byte[] Ntp(double seconds) {
			byte[] ntp = new byte[8];
			BigEndian((uint)Math.Floor(seconds), ntp, 0);
			BigEndian((uint)((seconds - Math.Floor(seconds)) * 4294967296.0), ntp, 4);
			return ntp;
		}

		static void BigEndian(uint value, byte[] data, int offset) {
			data[offset] = (byte)(value >> 24);
			data[offset + 1] = (byte)(value >> 16);
			data[offset + 2] = (byte)(value >> 8);
			data[offset + 3] = (byte)value;
		}

		static void Listen(UdpClient client, Action<byte[], IPEndPoint> handle) {
			Thread thread = new Thread(delegate() {
				try {
					while (true) {
						IPEndPoint from = null;
						byte[] packet = client.Receive(ref from);
						handle(packet, from);
					}
				} catch (Exception) {
				}
			});
			thread.IsBackground = true;
			thread.Start();
		}

		public void Dispose() {
			mRTSP.Close();
			mControl.Close();
			mTiming.Close();
			mAudio.Close();
		}
	}
}
