/*
 * Parses a 0x14-byte sync packet with four 32-bit fields: the timestamp at 4, the now-playing time
 * as integer and fraction at 8 and 12, and the next timestamp at 16.
 */
using System;

namespace AirfoilServer.AirTunes.RTP {
	class RTPSyncHeader {
		// RTP
		public const int kRTPSyncHeaderSize = 0x14;
		RTPHeader mRTPHeader;

		// other
		uint mTimestamp;
		RTPTimeField mNowPlaying;
		uint mNextTimestamp;

		private RTPSyncHeader(RTPHeader header, byte[] packetData) {
			mRTPHeader = header;

			// Each field is passed through Endian.LEArray on the caller's own array before it is
			// read.
			Endian.LEArray(packetData, 0x04, 4);
			mTimestamp = BitConverter.ToUInt32(packetData, 0x04);
			
			Endian.LEArray(packetData, 0x08, 4);
			mNowPlaying.Integer = BitConverter.ToUInt32(packetData, 0x08);

			Endian.LEArray(packetData, 0x0c, 4);
			mNowPlaying.Fraction = BitConverter.ToUInt32(packetData, 0x0C);

			Endian.LEArray(packetData, 0x10, 4);
			mNextTimestamp = BitConverter.ToUInt32(packetData, 0x10);
		}
		
		public static RTPSyncHeader PacketFromData(RTPHeader header, byte[] packetData) {
			// Any length other than exactly 0x14 gives null, which the control connection logs and
			// drops.
			if (packetData.Length != kRTPSyncHeaderSize) {
				return null;
			}
			return new RTPSyncHeader(header, packetData);
		}

		public uint Timestamp {
			get { return mTimestamp; }
		}

		public RTPTimeField NowPlaying {
			get { return mNowPlaying; }
		}

		public uint NextTimestamp {
			get { return mNextTimestamp; }
		}
	}
}
