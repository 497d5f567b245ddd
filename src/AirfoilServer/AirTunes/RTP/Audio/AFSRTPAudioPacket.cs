using System;

namespace AirfoilServer.AirTunes.RTP.Audio {
	/// <summary>
	/// One audio packet: the RTP header, the 32-bit timestamp at offset 4 and the payload from offset
	/// 12, decoded to PCM when the packet is made.
	/// </summary>
	class AFSRTPAudioPacket {
		const int kRTPAudioHeaderSize = 12;

		RTPHeader mHeader;
		uint mTimestamp;
		byte[] mDecodedAudioData;

		/// <summary>
		/// Returns null for a packet too short to hold a payload or whose payload does not decode.
		/// </summary>
		public static AFSRTPAudioPacket PacketFromData(RTPHeader header, byte[] packetData, AFSAudioDecoder decoder) {
			if (packetData.Length <= kRTPAudioHeaderSize) {
				return null;
			}
			AFSRTPAudioPacket packet = new AFSRTPAudioPacket();
			packet.mHeader = header;
			Endian.LEArray(packetData, 4, 4);
			packet.mTimestamp = BitConverter.ToUInt32(packetData, 4);

			byte[] payload = new byte[packetData.Length - kRTPAudioHeaderSize];
			Array.Copy(packetData, kRTPAudioHeaderSize, payload, 0, payload.Length);
			try {
				packet.mDecodedAudioData = decoder.Decode(payload);
			} catch (Exception ex) {
				AFSLogging.Write("Audio packet {0} does not decode: {1}", header.SequenceNumber, ex.Message);
				return null;
			}
			return packet;
		}

		public ushort SequenceNumber {
			get { return mHeader.SequenceNumber; }
		}

		public uint Timestamp {
			get { return mTimestamp; }
		}

		public byte[] DecodedAudioData {
			get { return mDecodedAudioData; }
		}
	}
}
