/*
 * Builds an 8-byte resend request: the RTP header, then the missed sequence number at offset 4 and
 * the count at offset 6, each passed through Endian.LEArray.
 */
using System;
using System.Text;

namespace AirfoilServer.AirTunes.RTP {
	class RTPResendHeader {
		RTPHeader mHeader;
		ushort mMissedSeqNum;
		ushort mCount;

		public RTPResendHeader(RTPHeader header, ushort missedSeqNum, ushort count) {
			mHeader = header;
			mMissedSeqNum = missedSeqNum;
			mCount = count;
		}

		public byte[] PacketData {
			get {
				byte[] retVal = new byte[8];

				byte[] headerLoc = mHeader.PacketData;
				// Whatever the header puts past offset 4 is overwritten by the two fields below.
				Array.Copy(headerLoc, 0, retVal, 0, RTPHeader.kRTPHeaderSize);

				byte[] msnloc = BitConverter.GetBytes(mMissedSeqNum);
				Endian.LEArray(msnloc);
				Array.Copy(msnloc, 0, retVal, 4, 2);

				byte[] countloc = BitConverter.GetBytes(mCount);
				Endian.LEArray(countloc);
				Array.Copy(countloc, 0, retVal, 6, 2);

				return retVal;
			}
		}
	}
}
