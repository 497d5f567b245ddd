using System;
using System.Text;

namespace AirfoilServer.AirTunes.RTP
{
    /// <summary>
    /// Object holding the timing packets send via RTP.
    /// </summary>
    class RTPTimingPacket
    {

        /// <summary>
        /// Size of a timingpacket.
        /// </summary>
        public const int kRTPTimingPacketSize = 0x20;

        /// <summary>
        /// RTP Header
        /// </summary>
        RTPHeader mRTPHeader;

        /// <summary>
        /// Timestamp
        /// </summary>
        UInt32 mTimestamp;

        /// <summary>
        /// Reference time
        /// </summary>
        RTPTimeField mReferenceTime;

        /// <summary>
        /// Received time
        /// </summary>
        RTPTimeField mReceivedTime;

        /// <summary>
        /// Sent time
        /// </summary>
        RTPTimeField mSendTime;

        /// <summary>
        /// Initializes an RTPTimingPacket.
        /// </summary>
        /// <param name="header">RTP Header.</param>
        /// <param name="sentTime">Sent time.</param>
        public RTPTimingPacket(RTPHeader header, RTPTimeField sentTime)
        {
            // Only the header and send time are set here, and the timestamp is zero; reference and
            // received times stay at the default of the RTPTimeField struct.
            mRTPHeader = header;
            mTimestamp = 0;
            mSendTime = sentTime;
        }

        /// <summary>
        /// Initializes an RTPTimingPacket from a byte array.
        /// </summary>
        /// <param name="header">RTP Header.</param>
        /// <param name="packetData">Timing Packet Data.</param>
        private RTPTimingPacket(RTPHeader header, Byte[] packetData)
        {
            mRTPHeader = header;

            // Each 4-byte field is byte-swapped in place before BitConverter reads it, so this
            // constructor changes the caller's array.
            Endian.LEArray(packetData, 4, 4);
            this.mTimestamp = BitConverter.ToUInt32(packetData, 4);

            Endian.LEArray(packetData, 8, 4);
            // Fields sit at fixed offsets after the 4-byte header: timestamp at 4, then reference,
            // received and send times as integer and fraction pairs at 8, 16 and 24, ending at 32.
            this.mReferenceTime.Integer = BitConverter.ToUInt32(packetData, 8);

            Endian.LEArray(packetData, 12, 4);
            this.mReferenceTime.Fraction = BitConverter.ToUInt32(packetData, 12);

            Endian.LEArray(packetData, 16, 4);
            this.mReceivedTime.Integer = BitConverter.ToUInt32(packetData, 16);

            Endian.LEArray(packetData, 20, 4);
            this.mReceivedTime.Fraction = BitConverter.ToUInt32(packetData, 20);

            Endian.LEArray(packetData, 24, 4);
            this.mSendTime.Integer = BitConverter.ToUInt32(packetData, 24);

            Endian.LEArray(packetData, 28, 4);
            this.mSendTime.Fraction = BitConverter.ToUInt32(packetData, 28);
        }

        /// <summary>
        /// Gets the byte array of the timing packet.
        /// </summary>
        public byte[] PacketData
        {
            get
            {
                // The buffer is 0x20 (32) bytes: 4 header bytes plus seven 4-byte fields.
                byte[] retData = new byte[kRTPTimingPacketSize];


                byte[] headerData = mRTPHeader.PacketData;
                // Only the first 4 bytes of the header are copied, so the header's PacketData must
                // be at least 4 bytes long.
                Array.Copy(headerData, 0, retData, 0, RTPHeader.kRTPHeaderSize);


                Byte[] timeStampData = BitConverter.GetBytes(this.mTimestamp);
                // Each value is passed through the same byte swap used in parsing, so PacketData
                // and PacketFromData use one byte order.
                Endian.LEArray(timeStampData);
                Array.Copy(timeStampData, 0, retData, 4, 4);


                Byte[] referenceDataInt = BitConverter.GetBytes(this.mReferenceTime.Integer);
                Endian.LEArray(referenceDataInt);

                Array.Copy(referenceDataInt, 0, retData, 8, 4);

                Byte[] referenceDataFraction = BitConverter.GetBytes(this.mReferenceTime.Fraction);
                Endian.LEArray(referenceDataFraction);

                Array.Copy(referenceDataFraction, 0, retData, 12, 4);


                Byte[] receivedDataInt = BitConverter.GetBytes(this.mReceivedTime.Integer);
                Endian.LEArray(receivedDataInt);

                Array.Copy(receivedDataInt, 0, retData, 16, 4);

                Byte[] receivedDataFraction = BitConverter.GetBytes(this.mReceivedTime.Fraction);
                Endian.LEArray(receivedDataFraction);

                Array.Copy(receivedDataFraction, 0, retData, 20, 4);


                Byte[] sentDataInt = BitConverter.GetBytes(this.mSendTime.Integer);
                Endian.LEArray(sentDataInt);

                Array.Copy(sentDataInt, 0, retData, 24, 4);

                Byte[] sentDataFraction = BitConverter.GetBytes(this.mSendTime.Fraction);
                Endian.LEArray(sentDataFraction);

                Array.Copy(sentDataFraction, 0, retData, 28, 4);

                return retData;
            }
        }

        /// <summary>
        /// Parses a packet from the given data.
        /// </summary>
        /// <param name="packetData">Timing Packet Data.</param>
        /// <returns>RTPTimingPacket</returns>
        public static RTPTimingPacket PacketFromData(RTPHeader header, Byte[] packetData)
        {
            // Any length other than exactly 32 bytes gives null instead of a packet, so callers
            // must check the result before using it.
            if (packetData.Length != RTPTimingPacket.kRTPTimingPacketSize)
            {
                return null;
            }
            else
            {
                return new RTPTimingPacket(header, packetData);
            }
        }

        /// <summary>
        /// Gets the reference time.
        /// </summary>
        public RTPTimeField ReferenceTime
        {
            get
            {
                return mReferenceTime;
            }
        }


        /// <summary>
        /// Gets the received time.
        /// </summary>
        public RTPTimeField ReceivedTime
        {
            get
            {
                return mReceivedTime;
            }
        }

        /// <summary>
        /// Gets the sent time.
        /// </summary>
        public RTPTimeField SentTime
        {
            get
            {
                return mSendTime;
            }
        }


    }
}
