/*
 * Serves the RTSP side of a session. A background thread reads requests through the shared close
 * signaler, answers each one, and stops after TEARDOWN or when reading fails; it then raises
 * Closed. Each request is parsed, checked against the digest password when the PasswordEnabled
 * setting is on, and dispatched by method. ANNOUNCE opens the stream's AES key with the speaker's
 * RSA key, and SETUP, SET_PARAMETER and FLUSH pass their data to the delegate. The session reads
 * AESKey and AESIV when SETUP builds its audio connection, so for encrypted audio the ANNOUNCE has
 * to come before SETUP.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using AirfoilServer.IPNetworking;

namespace AirfoilServer.AirTunes.RTSP {
	/// <summary>
	/// Reads a sender's RTSP requests on a thread of its own and answers each, handing what they set
	/// to its delegate. Closed is raised when the socket closes, the close signal comes or TEARDOWN
	/// has been answered.
	/// </summary>
	class AFSRTSPConnection {
		const string kRealm = "raop";

		TcpClient mClient;
		NetworkStream mStream;
		AFSStreamLineReader mReader;
		AFSRTSPConnectionDelegate mDelegate;
		/// <summary>
		/// Made once per connection, so a digest built for another connection's nonce fails
		/// IsAuthorized.
		/// </summary>
		string mNonce = Guid.NewGuid().ToString("N");
		byte[] mAESKey;
		byte[] mAESIV;

		public event EventHandler Closed;

		public AFSRTSPConnection(TcpClient client, AFSRTSPConnectionDelegate connectionDelegate, AFSSyncCloseSignaler closeSignaler) {
			mClient = client;
			mStream = client.GetStream();
			mReader = new AFSStreamLineReader(mStream, closeSignaler);
			mDelegate = connectionDelegate;
		}

		/// <summary>
		/// The stream's AES key from the last ANNOUNCE, or null when its audio is not encrypted.
		/// </summary>
		public byte[] AESKey {
			get { return mAESKey; }
		}

		public byte[] AESIV {
			get { return mAESIV; }
		}

		public void Run() {
			Thread thread = new Thread(ReadThread);
			thread.IsBackground = true;
			thread.Start();
		}

		void ReadThread() {
			try {
				// HandleRequest returns false after answering TEARDOWN; the other ways out are the
				// closing exceptions caught below.
				while (HandleRequest()) {
				}
			} catch (AFSConnectionClosed) {
			} catch (AFSSyncClosedException) {
			} catch (System.IO.IOException) {
			} catch (ObjectDisposedException) {
			}
			// Raised however the loop ended, which in AFSConnection stops the whole session.
			if (Closed != null) {
				Closed(this, EventArgs.Empty);
			}
		}

		/// <summary>
		/// Reads and answers one request; false once the session has been torn down.
		/// </summary>
		bool HandleRequest() {
			List<string> lines = new List<string>();
			string line;
			// Leading empty lines are skipped, and the header block ends at the first empty line
			// after at least one non-empty one: "", "OPTIONS * RTSP/1.0", "CSeq: 1", "" yields two
			// lines.
			while ((line = mReader.ReadLine()).Length > 0 || lines.Count == 0) {
				if (line.Length > 0) {
					lines.Add(line);
				}
			}

			AFSRTSPRequest request;
			int bodyLength = 0;
			try {
				request = new AFSRTSPRequest(lines);
				string contentLength = request.GetHeaderValue("Content-Length");
				if (contentLength != null) {
					bodyLength = int.Parse(contentLength, CultureInfo.InvariantCulture);
				}
			} catch (Exception ex) {
				AFSLogging.Write("Malformed RTSP request: {0}", ex.Message);
				Send(new AFSRTSPResponse(400, "Bad Request", null, null));
				return true;
			}
			if (bodyLength > 0) {
				// The body is read by byte count after the headers and decoded as UTF-8.
				request.Body = Encoding.UTF8.GetString(mReader.ReadBytes(bodyLength));
			}

			AFSLogging.Write("RTSP {0} {1}", request.Method, request.URI);
			Send(Answer(request));
			// The TEARDOWN answer is sent before the loop ends.
			return request.Method != "TEARDOWN";
		}

		void Send(AFSRTSPResponse response) {
			byte[] data = response.Data;
			mStream.Write(data, 0, data.Length);
		}

		AFSRTSPResponse Answer(AFSRTSPRequest request) {
			Dictionary<string, string> headers = new Dictionary<string, string>();
			// Every response built here echoes the request's CSeq, or 0 when it has none.
			headers.Add("CSeq", request.GetHeaderValue("CSeq") ?? "0");

			// With a password enabled, every method, OPTIONS included, needs the digest; the
			// challenge carries this connection's nonce.
			if (Properties.Settings.Default.PasswordEnabled && !IsAuthorized(request)) {
				headers.Add("WWW-Authenticate", string.Format("Digest realm=\"{0}\", nonce=\"{1}\"", kRealm, mNonce));
				return new AFSRTSPResponse(401, "Unauthorized", headers, null);
			}

			switch (request.Method) {
				case "OPTIONS":
					headers.Add("Public", "ANNOUNCE, SETUP, RECORD, SET_PARAMETER, FLUSH, TEARDOWN, OPTIONS");
					break;
				case "ANNOUNCE":
					if (!Announce(request)) {
						return new AFSRTSPResponse(500, "Internal Server Error", headers, null);
					}
					break;
				case "SETUP":
					int serverPort, controlPort, timingPort;
					int remoteControlPort = TransportPort(request, "control_port");
					int remoteTimingPort = TransportPort(request, "timing_port");
					// A missing or unparsable port reads as 0 and gets 400.
					if (remoteControlPort <= 0 || remoteTimingPort <= 0) {
						return new AFSRTSPResponse(400, "Bad Request", headers, null);
					}
					// SetRemotePorts builds the UDP connections on the first SETUP; the reply then
					// names their bound local ports, which can differ from the preferred ones.
					if (!mDelegate.SetRemotePorts(remoteControlPort, remoteTimingPort)
						|| !mDelegate.GetLocalPorts(out serverPort, out controlPort, out timingPort)) {
						return new AFSRTSPResponse(500, "Internal Server Error", headers, null);
					}
					headers.Add("Transport", string.Format("RTP/AVP/UDP;unicast;mode=record;server_port={0};control_port={1};timing_port={2}", serverPort, controlPort, timingPort));
					headers.Add("Session", "1");
					break;
				case "SET_PARAMETER":
					if (request.GetHeaderValue("Content-Type") == "text/parameters" && request.Body != null) {
						// Each line is split at its first colon into a trimmed name and value, so
						// "volume: -15.0" passes volume and -15.0; lines with no name before the
						// colon are skipped.
						foreach (string parameter in request.Body.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries)) {
							int pos = parameter.IndexOf(':');
							if (pos > 0) {
								mDelegate.SetParameter(parameter.Substring(0, pos).Trim(), parameter.Substring(pos + 1).Trim());
							}
						}
					}
					break;
				case "FLUSH":
					mDelegate.RTSPRequestFlush();
					break;
				case "RECORD":
				// Both get 200 and no other action here; TEARDOWN then ends the read loop.
				case "TEARDOWN":
					break;
				default:
					return new AFSRTSPResponse(501, "Not Implemented", headers, null);
			}
			return new AFSRTSPResponse(200, "OK", headers, null);
		}

		/// <summary>
		/// Reads the stream's format, AES key and IV from the SDP body and names the sender; false
		/// when the stream is encrypted with a key that the speaker's RSA key does not open.
		/// </summary>
		bool Announce(AFSRTSPRequest request) {
			string rsaKey = null;
			string iv = null;
			foreach (string line in (request.Body ?? "").Split(new string[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries)) {
				uint frames;
				string[] fmtp = line.Split(' ');
				// The second space-separated field of an fmtp line is taken as the frames per
				// packet: "a=fmtp:96 352 ..." gives 352.
				if (line.StartsWith("a=fmtp:") && fmtp.Length > 1 && uint.TryParse(fmtp[1], out frames)) {
					mDelegate.SetSamplesPerPacket(frames);
				} else if (line.StartsWith("a=rsaaeskey:")) {
					// 12 and 8 are the lengths of the "a=rsaaeskey:" and "a=aesiv:" prefixes.
					rsaKey = line.Substring(12);
				} else if (line.StartsWith("a=aesiv:")) {
					iv = line.Substring(8);
				}
			}
			// Without a client name header, the sender's IP address becomes the name.
			mDelegate.SetClientComputerName(request.GetHeaderValue("X-Apple-Client-Name")
				?? ((IPEndPoint)mClient.Client.RemoteEndPoint).Address.ToString());

			// Key and IV from an earlier ANNOUNCE are cleared, so an unencrypted stream does not
			// inherit them.
			mAESKey = null;
			mAESIV = null;
			if (rsaKey == null) {
				return true;
			}
			try {
				Properties.Settings settings = Properties.Settings.Default;
				RSAParameters key = new RSAParameters();
				key.Modulus = Convert.FromBase64String(settings.AirTunesKeyN);
				key.Exponent = Convert.FromBase64String(settings.AirTunesKeyE);
				key.D = Convert.FromBase64String(settings.AirTunesKeyD);
				using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider()) {
					rsa.ImportParameters(key);
					// The true argument selects OAEP padding. A key without an aesiv line fails in
					// FromBase64 on the null string and returns false.
					mAESKey = rsa.Decrypt(FromBase64(rsaKey), true);
				}
				mAESIV = FromBase64(iv);
			} catch (Exception ex) {
				AFSLogging.Write("Cannot open the stream's AES key: {0}", ex.Message);
				// Both end up null after a failure, since mAESIV is only set once everything has
				// decoded.
				mAESKey = null;
				return false;
			}
			return true;
		}

		/// <summary>
		/// Senders leave the padding off their base64.
		/// </summary>
		static byte[] FromBase64(string text) {
			text = text.Trim();
			// Pads to a multiple of four: 22 characters get (4 - 2) % 4 = 2 '=' signs, and 24
			// characters get (4 - 0) % 4 = 0.
			return Convert.FromBase64String(text.PadRight(text.Length + (4 - text.Length % 4) % 4, '='));
		}

		static int TransportPort(AFSRTSPRequest request, string name) {
			int port = 0;
			// The last matching part decides; a value that does not parse sets the port to 0.
			foreach (string part in (request.GetHeaderValue("Transport") ?? "").Split(';')) {
				if (part.StartsWith(name + "=")) {
					int.TryParse(part.Substring(name.Length + 1), out port);
				}
			}
			return port;
		}

		/// <summary>
		/// An RFC 2617 MD5 digest (without qop) of the Password setting, for this connection's nonce.
		/// </summary>
		bool IsAuthorized(AFSRTSPRequest request) {
			string authorization = request.GetHeaderValue("Authorization");
			if (authorization == null || !authorization.StartsWith("Digest ")) {
				return false;
			}
			Dictionary<string, string> fields = new Dictionary<string, string>();
			// Each comma-separated part is split at its first '=', with whitespace and surrounding
			// quotes removed from the value.
			foreach (string part in authorization.Substring(7).Split(',')) {
				int pos = part.IndexOf('=');
				if (pos > 0) {
					fields[part.Substring(0, pos).Trim()] = part.Substring(pos + 1).Trim().Trim('"');
				}
			}
			string username, uri, response, nonce;
			if (!fields.TryGetValue("username", out username) || !fields.TryGetValue("uri", out uri)
				|| !fields.TryGetValue("response", out response) || !fields.TryGetValue("nonce", out nonce)
				|| nonce != mNonce) {
				return false;
			}
			// The expected response is MD5(HA1:nonce:HA2), with HA1 = MD5(username:raop:password)
			// and HA2 = MD5(method:uri). Any username passes as long as the hash matches.
			string ha1 = MD5Hex(username + ":" + kRealm + ":" + Properties.Settings.Default.Password);
			string ha2 = MD5Hex(request.Method + ":" + uri);
			// The hex case of the sender's response does not matter.
			return string.Equals(MD5Hex(ha1 + ":" + mNonce + ":" + ha2), response, StringComparison.OrdinalIgnoreCase);
		}

		static string MD5Hex(string text) {
			using (MD5 md5 = MD5.Create()) {
				return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant();
			}
		}
	}
}
