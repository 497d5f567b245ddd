using System;
using System.Text;

namespace AirfoilServer.AirTunes.RTP {
	/// <summary>
	/// First four bytes of an RTP packet: flags, marker/payload type, and a big-endian sequence
	/// number.
	/// </summary>
	class RTPHeader {
		// header is pretty useless aside from 4 bytes we can use (other bytes seem to be static feather values)
		public const int kRTPHeaderSize = 4;

		bool padding;
		bool extension;
		byte source;
		bool marker;
		byte payloadType;
		ushort sequenceNumber;

		public bool Padding {
			get {
				return padding;
			}
			set {
				padding = value;
			}
		}

		public bool Extension {
			get {
				return extension;
			}
			set {
				extension = value;
			}
		}

		public byte Source {
			get {
				return source;
			}
			set {
				// Masked to four bits so it can be ORed straight into the low nibble of byte 0.
				source = (byte)(value & 0xF);
			}
		}

		public bool Marker {
			get {
				return marker;
			}
			set {
				marker = value;
			}
		}

		public byte PayloadType {
			get {
				return payloadType;
			}
			set {
				payloadType = (byte)(value & 0x7F);
			}
		}

		public ushort SequenceNumber {
			get {
				return sequenceNumber;
			}
			set {
				sequenceNumber = value;
			}
		}

		public static RTPHeader PacketFromData(byte[] data) {
			// Too-short data or a version other than 2 yields null rather than an exception;
			// callers must check.
			if (data.Length < kRTPHeaderSize) {
				return null;
			}
			RTPHeader h = new RTPHeader();

			// 80 = first bit is 1, following bit is padding (0)
			if ((data[0] & 0xC0) != 0x80) {
				return null;
			}

			// ignore padding bit, not sure what it does

			// extension bit is 0x10
			if ((data[0] & 0x10) != 0) {
				h.Extension = true;
			}

			// other 4 bits are the Source info
			h.Source = (byte)(data[0] & 0x0F);


			if ((data[1] & 0x80) != 0) {
				// Marker bit
				h.Marker = true;
			}
			// other 7 form the payload type
			h.PayloadType = (byte)(data[1] & 0x7F);

			// Network order: bytes 0x01,0x02 give sequence 258.
			h.SequenceNumber = (ushort)((data[2] << 8) | (data[3]));

			return h;
		}

		public byte[] PacketData {
			get {
				byte[] rtn = new byte[kRTPHeaderSize];
				// Version 2 with padding clear; the padding flag is never written back.
				rtn[0] = 0x80;
				if (Extension) {
					rtn[0] |= 0x10;
				}
				rtn[0] |= Source;
				rtn[1] = 0;
				if (Marker) {
					rtn[1] |= 0x80;
				}
				rtn[1] |= (byte)(PayloadType & 0x7F);

				byte[] sqn = BitConverter.GetBytes(SequenceNumber);
				// BitConverter gives host order, so this step is needed to place the high byte
				// first as PacketFromData expects.
				Endian.LEArray(sqn);
				Array.Copy(sqn, 0, rtn, 2, 2);
				return rtn;
			}
		}
	}
}
