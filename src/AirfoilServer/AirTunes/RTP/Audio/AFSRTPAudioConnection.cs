/*
 * Receives RTP audio packets, parses them with a shared decoder and passes them to a packet
 * player, while telling subscribers about each sequence number it sees. HandlePacket parses a
 * packet and asks the player whether it is new. A new packet raises ReceivedNewSequenceNumber with
 * the player's missing range, and any other packet raises ReceivedOldSequenceNumber; the packet is
 * then added to the player. Playback timing comes from ClockDelta and SetNowPlayingTimestamp,
 * whose values are summed into the player's delta, and playing is allowed only once both have been
 * set.
 */
using System;
using AirfoilServer.IPNetworking;
using AirfoilServer.SpecMeter;

namespace AirfoilServer.AirTunes.RTP.Audio
{
	class AFSRTPAudioConnection : AFSRTPConnection
	{

		private AFSRTPAudioPacketPlayer mPlayer;
		private AFSAudioDecoder mDecoder;
		private const int kRTPAudioPayloadType = 0x60;
        /// <summary>
        /// Frames per packet, given to both the decoder and the player so they agree on packet
        /// size.
        /// </summary>
        private const int kPacketFrameCount = 352;

		public AFSRTPAudioConnection(Meters meter, AFSSyncCloseSignaler closeSignaler) : base(closeSignaler)
		{
			mDecoder = new AFSAudioDecoder(kPacketFrameCount);
			mPlayer = new AFSRTPAudioPacketPlayer(meter, closeSignaler, kPacketFrameCount);
		}
		
		protected override void HandlePacket(RTPHeader header, byte[] packetData)
		{
			// PacketFromData returns null for a bad header; such packets are logged and dropped
			// before any sequence tracking or event.
			AFSRTPAudioPacket packet = AFSRTPAudioPacket.PacketFromData(header, packetData, mDecoder);
			if (packet == null)
			{
				AFSLogging.Write("Received audio packet with invalid header");
				return;
			}
			
			// The new-or-old check and the missing range are computed before AddPacket, so they
			// reflect the player's state before this packet arrived.
			if (mPlayer.IsNewPacket(packet))
			{
				AFSRTPResendRange missingRange = mPlayer.MissingRangeForNewPacket(packet);
				OnReceivedNewSequenceNumber(packet.SequenceNumber, missingRange);
			}
			else
			{
				OnReceivedOldSequenceNumber(packet.SequenceNumber);
			}
			
			// New and old packets alike reach the player.
			mPlayer.AddPacket(packet);
		}

		protected override bool AcceptsPayloadType(byte payloadType)
		{
			return payloadType == kRTPAudioPayloadType;
		}
		
		protected override int PreferredPort
		{
			get
			{
				return -1;
			}
		}
		
        private void UpdateDeltas()
        {
            // The delta is pushed on every update even when only one part is known; the unset part
            // still holds its default of 0.
            mPlayer.PlaybackTimeDelta = mClockDelta + mTimestampDelta;
            // Example: with ClockDelta 2.0 and a timestamp delta of 6.0, the player gets 8.0, and
            // CanStartPlaying is called once both flags are true.
            if (mHaveClockDelta && mHaveTimestampDelta)
            {
                mPlayer.CanStartPlaying();
            }
        }
        
		private double mClockDelta;
        public double ClockDelta
        {
            set 
            {
                mClockDelta = value;
                mHaveClockDelta = true;
                UpdateDeltas();
            }
        }
        
        private double mTimestampDelta;
        private bool mHaveClockDelta;
        private bool mHaveTimestampDelta;
        public void SetNowPlayingTimestamp(ulong timestamp, TimeSpan remoteTime)
        {
            // Converts the timestamp from 44100-per-second units to seconds: 441000 gives 10.0,
            // and with remoteTime of 4 s the delta is 6.0.
            double playbackTimestamp = timestamp / 44100.0;
            mTimestampDelta = playbackTimestamp - remoteTime.TotalSeconds;
            mHaveTimestampDelta = true;
            UpdateDeltas();
        }
        
		public float PlaybackVolume
		{
			get 
			{
				return mPlayer.PlaybackVolume;
			}
			set 
			{
				mPlayer.PlaybackVolume = value;
			}
		}
		
		public AFSAudioDecoder Decoder
		{
			get { return mDecoder; }
		}

		public void Flush()
		{
			mPlayer.Flush();
		}

		public override void Run()
		{
			base.Run();
			// The base connection is started before the player.
			mPlayer.Run();
		}

		public override void Stop()
		{
			base.Stop();
			
			// Playback is halted with StopPlay before the player itself is stopped.
			mPlayer.StopPlay();
			mPlayer.Stop();
		}

        public delegate void ReceivedNewSequenceNumberEventHandler(AFSRTPAudioConnection sender, ushort seqNum, AFSRTPResendRange missingSeqRange);
        public delegate void ReceivedOldSequenceNumberEventHandler(AFSRTPAudioConnection sender, ushort seqNum);

        public event ReceivedNewSequenceNumberEventHandler ReceivedNewSequenceNumber;
		protected virtual void OnReceivedNewSequenceNumber(ushort seqNum, AFSRTPResendRange missingSequenceRange)
		{
            // With no subscribers the event is null, so nothing is raised.
            if (this.ReceivedNewSequenceNumber != null)
            {
                this.ReceivedNewSequenceNumber(this, seqNum, missingSequenceRange);
            }
		}

        public event ReceivedOldSequenceNumberEventHandler ReceivedOldSequenceNumber;
		protected virtual void OnReceivedOldSequenceNumber(ushort seqNum)
		{
            if (this.ReceivedOldSequenceNumber != null)
            {
                this.ReceivedOldSequenceNumber(this, seqNum);
            }
		}
	}
}
