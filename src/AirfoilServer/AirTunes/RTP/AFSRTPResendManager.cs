/*
 * Tracks missing RTP sequence numbers and decides which of them to request again, returned as
 * contiguous ranges. Missing numbers are added by range. Each call to GetSequencesToResend
 * measures how far CurrentSequenceNumber has moved past each entry, drops entries older than
 * PacketLatency, and re-requests an entry only once enough new packets have arrived since its last
 * request. All sequence arithmetic is UInt16, so distances wrap at 65536.
 */
using System;
using System.Collections.Generic;

namespace AirfoilServer.AirTunes.RTP
{
    struct AFSRTPResendRange
    {
        public UInt16 Location;
        public UInt16 Length;
        public AFSRTPResendRange(UInt16 location, UInt16 length)
        {
            Location = location;
            Length = length;
        }

        public AFSRTPResendRange(UInt16 location)
            :
            this(location, 0)
        {

        }

        public UInt16 Max
        {
            get
            {
                // Wraps at 65536: Location 65535 with Length 1 gives Max 0.
                return (UInt16)(Location + Length);
            }
        }

        public override string ToString()
        {
            return string.Format("{{{0}, {1}}}", Location, Length);
        }
    }

    class AFSRTPResendPacket
    {
        private UInt16 mSeqNum;
        private UInt16 mLastResentSeqNum;

        public AFSRTPResendPacket(UInt16 seqNum)
        {
            mSeqNum = seqNum;
            // Starts equal to the packet's own number, so the first resend is judged from when the
            // packet was first recorded.
            mLastResentSeqNum = mSeqNum;
        }

        public UInt16 SequenceNumber
        {
            get
            {
                return mSeqNum;
            }
        }

        public UInt16 LastResentSequenceNumber
        {
            get
            {
                return mLastResentSeqNum;
            }
            set
            {
                mLastResentSeqNum = value;
            }
        }
    }
    class AFSRTPResendManager
    {
        Dictionary<UInt16, AFSRTPResendPacket> mPackets;
        UInt16 mCurSeqNum;
        UInt16 mPacketLatency;

        public AFSRTPResendManager()
        {
            mPackets = new Dictionary<UInt16, AFSRTPResendPacket>();
        }

        public UInt16 CurrentSequenceNumber
        {
            get
            {
                return mCurSeqNum;
            }
            set
            {
                mCurSeqNum = value;
            }
        }




        public UInt16 PacketLatency
        {
            get
            {
                return mPacketLatency;
            }
            set
            {
                mPacketLatency = value;
            }
        }



        public void AddMissingSequenceRange(AFSRTPResendRange range)
        {
            for (int offset = 0; offset < range.Length; offset++)
            {
                // Wraps past 65535 back to 0; already tracked numbers are skipped so their resend
                // history is kept, and Length 0 adds nothing.
                UInt16 i = (UInt16)(range.Location + offset);
                if (!mPackets.ContainsKey(i))
                    mPackets.Add(i, new AFSRTPResendPacket(i));
            }
        }



        /// <summary>
        /// Removed entries are collected and deleted after the loop, because the dictionary cannot
        /// be modified while it is enumerated.
        /// </summary>
        public AFSRTPResendRange[] GetSequencesToResend()
        {
            List<UInt16> sequencesToResend = new List<ushort>();
            List<UInt16> sequencesToRemove = new List<ushort>();
            foreach (KeyValuePair<UInt16, AFSRTPResendPacket> kvp in mPackets)
            {
                AFSRTPResendPacket packet = kvp.Value;

                // Modular distance from the packet to the current number, so 65535 to 2 gives 3.
                UInt16 sequenceDelta = (UInt16)(mCurSeqNum - packet.SequenceNumber);
                UInt16 resentSequenceDelta = (UInt16)(mCurSeqNum - packet.LastResentSequenceNumber);


                // packets with a valid packet latency
                if (sequenceDelta > mPacketLatency || AFSRTPTimestampFixer.SeqNumGT(packet.SequenceNumber, mCurSeqNum))
                {
                    if (sequenceDelta > mPacketLatency)
                        AFSLogging.Write("Removing packet {0} due to too long for response ({2} > {1})", 
                            packet.SequenceNumber,
                            mPacketLatency,
                            sequenceDelta
                        );
                    sequencesToRemove.Add(packet.SequenceNumber);
                }

                // A packet is asked for again once more than seven eighths (rounded down in
                // eighths) of its age has passed since its last request. With delta 0 it waits,
                // since 0 > 0 fails. At deltas 1 to 7 the threshold is 0, so it is requested. A
                // packet requested at age 20 is next requested when its age reaches 161, since 141
                // > (161/8)*7 = 140.
                if (resentSequenceDelta > (sequenceDelta / 8) * 7)
                {
                    packet.LastResentSequenceNumber = mCurSeqNum;
                    sequencesToResend.Add(packet.SequenceNumber);
                }
            }

            foreach (UInt16 packet in sequencesToRemove)
            {
                mPackets.Remove(packet);
            }

            // Sorting lets consecutive numbers merge: [3, 4, 5, 9] becomes {3, 3} and {9, 1}.
            sequencesToResend.Sort();
            if (sequencesToResend.Count > 15)
                AFSLogging.Write("Warning: asking for a large resend of {0} packets.", sequencesToResend.Count);

            List<AFSRTPResendRange> ranges = new List<AFSRTPResendRange>();

            // Starts empty at 0; a first packet of 0 simply extends it to {0, 1}.
            AFSRTPResendRange curRange = new AFSRTPResendRange(0, 0);
            foreach (UInt16 packet in sequencesToResend)
            {
                if (packet == curRange.Max)
                {
                    curRange.Length++;
                    continue;
                }
                else
                {
                    if (curRange.Length > 0)
                    {
                        ranges.Add(curRange);
                    }
                    curRange = new AFSRTPResendRange (packet, 1);
                }
            }

            if (curRange.Length > 0)
            {
                ranges.Add(curRange);
            }

            return ranges.ToArray();
        }


        public void MarkSequenceNumberReceived(UInt16 seqNum)
        {
            AFSLogging.Write("Recieved old packet {0}", seqNum);
            // A number that is not tracked is ignored.
            mPackets.Remove(seqNum);
        }

    }
}
