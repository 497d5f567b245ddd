using System;

using System.Net;
using AirfoilServer.IPNetworking;
using System.Runtime.CompilerServices;

namespace AirfoilServer.AirTunes.RTP {
	class AFSRTPTimestampFixer {
		bool mGotFirstPacket = false;
		uint mRolloverCount = 0;
		uint mBiggestTimestamp = 0;

		public ulong FullTimestampForTimestamp(uint timestamp) {
			// this check checks for a rollover
			if (timestamp < mBiggestTimestamp && (mBiggestTimestamp - timestamp) > 0x7fffffff) {
				// it's a full 31-bit window since the last packet
				// that is, it's not in the past, it's wayyyy in the future, so it
				// must be assumed we've rolled over
				mBiggestTimestamp = timestamp;
				mRolloverCount++;
			}
			// "fixup" the timestamp by adding the rollover count
			ulong fixedtimestamp = ((ulong)mRolloverCount << 32) | timestamp;
			if (timestamp > mBiggestTimestamp || mGotFirstPacket == false) {
				// this check determines if the timestamp is in the past or the future
				// above, I mentioned timestamp < biggest, but less could mean "negative"
				if (timestamp - mBiggestTimestamp > 0x7fffffff && mGotFirstPacket) {
					// it's stupidly far in the future, so it must be negative
					fixedtimestamp -= 0x100000000; // 1<<32
				} else {
					// it's not too far in the future, so it's ok to set that as our
					// new "current" time
					mBiggestTimestamp = timestamp;
				}
			}
			mGotFirstPacket = true;
			return fixedtimestamp;
		}

		public static bool SeqNumLT(ushort a, ushort b) {
			// we're in LT(b, a)
			ushort diff = (ushort)(a - b); // let it wrap!
			return diff > 0x7fff;
		}

		public static bool SeqNumGT(ushort a, ushort b) {
			return SeqNumLT(b, a);
		}
	}

	class AFSRTPControlConnection : AFSRTPConnection {
		const byte kRTPSyncPayloadType = 84;

		AFSRTPResendManager mResendManager;
		AFSRTPTimestampFixer mTimestampFixer;
		
		ulong mLastTimestampReceived = 0;
		uint mSamplesPerPacket = 352;

		#region Events
		public event PlayTimestampTimeEventHandler PlayTimestampTime;
		#endregion

		public AFSRTPControlConnection(AFSSyncCloseSignaler closeSignaler) : base(closeSignaler) {
			mResendManager = new AFSRTPResendManager();
			mTimestampFixer = new AFSRTPTimestampFixer();
		}

		protected override void HandlePacket(RTPHeader header, byte[] packetData) {
			RTPSyncHeader sh = RTPSyncHeader.PacketFromData(header, packetData);
			if (sh == null) {
				AFSLogging.Write("Received sync packet with invalid header");
				return;
			}

			ulong fulltimestamp = mTimestampFixer.FullTimestampForTimestamp(sh.Timestamp);
			TimeSpan now = sh.NowPlaying.Time;
			AFSLogging.Write("Received sync header, Timestamp: {0}, NowPlaying: {1}, NextTimestamp {2}", sh.Timestamp, now.TotalSeconds, sh.NextTimestamp);

			// Sync packets that are old or repeated are ignored, so the clock offset and
			// packet latency only ever move forward.
			if (fulltimestamp > mLastTimestampReceived) {
				uint frames = sh.NextTimestamp - sh.Timestamp;

				// Example: a gap of 88200 frames between the two timestamps with 352 frames
				// per packet gives 250 packets.
				uint packetjump = frames / mSamplesPerPacket;
				mResendManager.PacketLatency = (ushort)packetjump;
				
				OnPlayTimestampTime(fulltimestamp, now);
				mLastTimestampReceived = fulltimestamp;
			}
		}

		protected override bool AcceptsPayloadType(byte payloadType) {
			return payloadType == kRTPSyncPayloadType;
		}

		protected override int PreferredPort {
			get { return 6001; }
		}

		public IPEndPoint RemoteAddress {
			set {
				mUdpClient.Connect(value);
			}
		}

		public uint SamplesPerPacket {
			get { return mSamplesPerPacket; }
			set { mSamplesPerPacket = value; }
		}

		void ResendRanges(AFSRTPResendRange[] ranges) {
			if (ranges.Length == 0)
				return;

			const byte kRTPResendPayloadType = 85;
			
			RTPHeader header = new RTPHeader();
			header.PayloadType = kRTPResendPayloadType;
			header.Marker = true;
			// Each resend request carries the same fixed header; the ranges are told apart only by
			// their payload.
			header.SequenceNumber = 1;
			AFSLogging.Write("ResendRanges(len = {0}) (for {1})", ranges.Length, mResendManager.CurrentSequenceNumber);

			foreach (AFSRTPResendRange range in ranges) {
				AFSLogging.Write("Asking for a resend of {0} {1}", range.Location, range.Length);
				RTPResendHeader rsHeader = new RTPResendHeader(
					header,
					range.Location, range.Length);
				byte[] data = rsHeader.PacketData;
				mUdpClient.Send(data, data.Length);
			}
		}

		#region AFSRTPDataConnectionDelegate Members

		public void ReceivedNewSequenceNumber(ushort seqNum, AFSRTPResendRange missingSeqRange) {
			mResendManager.CurrentSequenceNumber = seqNum;
			mResendManager.AddMissingSequenceRange(missingSeqRange);

			AFSRTPResendRange[] ranges = mResendManager.GetSequencesToResend();
			ResendRanges(ranges);
		}

		public void ReceivedOldSequenceNumber(ushort seqNum) {
			mResendManager.MarkSequenceNumberReceived(seqNum);
		}

		#endregion

		protected virtual void OnPlayTimestampTime(ulong timestamp, TimeSpan atTime) {
			if (PlayTimestampTime != null) {
				PlayTimestampTime(this, timestamp, atTime);
			}
		}
	}
}
