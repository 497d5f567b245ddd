/*
 * Plays RTP audio packets through an AudioPlayer at the time their timestamps give, and tracks the
 * newest sequence number so gaps can be reported. AddPacket extends each packet's 32-bit timestamp
 * with its own AFSRTPTimestampFixer, divides the result by 44100 to get seconds, and queues the
 * decoded audio. IsNewPacket and MissingRangeForNewPacket compare a packet against mLastSeqNum,
 * which AddPacket advances, so a gap for a packet can only be found before that packet is added.
 */
using AirfoilServer.SpecMeter;
using AirfoilServer.IPNetworking;

namespace AirfoilServer.AirTunes.RTP.Audio {
	class AFSRTPAudioPacketPlayer {
		AudioPlayer mAudioPlayer;
		AFSRTPTimestampFixer mTimestampFixer;
		const double kPlaybackTimeFudge = 0.25;
	
		public AFSRTPAudioPacketPlayer(Meters meter, AFSSyncCloseSignaler closeSignaler, int framesPerPacket) {
			mTimestampFixer = new AFSRTPTimestampFixer();
			mAudioPlayer = new AudioPlayer(meter, closeSignaler);
		}

		bool mIsPlaying = false;

		bool mHasLastSeqNum = false;
		ushort mLastSeqNum = 0;

		public void AddPacket(AFSRTPAudioPacket packet) {
			byte[] audioData = packet.DecodedAudioData;
			ulong fulltimestamp = mTimestampFixer.FullTimestampForTimestamp(packet.Timestamp);
			double playbackTime = fulltimestamp / 44100.0;
			mAudioPlayer.Play(audioData, playbackTime);
			if (IsNewPacket(packet)) {
				mLastSeqNum = packet.SequenceNumber;
				mHasLastSeqNum = true;
			}
		}

		public bool IsNewPacket(AFSRTPAudioPacket packet) {
			if (!mHasLastSeqNum) {
				return true;
			}
			return AFSRTPTimestampFixer.SeqNumGT(packet.SequenceNumber, mLastSeqNum);
		}

		public AFSRTPResendRange MissingRangeForNewPacket(AFSRTPAudioPacket packet) {
			if (mHasLastSeqNum) {
				// The subtraction wraps. For example, last 10 and packet 14 give diff 4 and the
				// range (11, 3), and last 65534 and packet 1 give diff 3 and the range (65535, 2).
				ushort diff = (ushort)(packet.SequenceNumber - mLastSeqNum);
				// A diff of 0 or 1 means there is no gap, and a diff of 32767 or more is taken as
				// an older packet.
				if (diff < 32767 && diff > 1) {
					AFSLogging.Write("MissingRangeForNewPacket: {0} is {1} {2}", packet.SequenceNumber, mLastSeqNum + 1, diff - 1);
					return new AFSRTPResendRange((ushort)(mLastSeqNum + 1), (ushort)(diff - 1));
				}
			}
			return new AFSRTPResendRange(0, 0);
		}

		public double PlaybackTimeDelta {
			set {
				// The 0.25 s taken off here is the same value that Latency reports.
				mAudioPlayer.TimeAdjustment = value - kPlaybackTimeFudge;
			}
		}

		public void CanStartPlaying() {
			// called when we should ideally start playback
			if (!mIsPlaying) {
				mAudioPlayer.StartPlay();
			}
			mIsPlaying = true;
		}

		public void StopPlay() {
			mIsPlaying = false;
			mAudioPlayer.StopPlay();
		}

		public void Run() {
			mAudioPlayer.Run();
		}

		public void Stop() {
			mAudioPlayer.Stop();
		}

		public float PlaybackVolume {
			get { return mAudioPlayer.PlaybackVolume; }
			set { mAudioPlayer.PlaybackVolume = value; }
		}

		public void Flush() {
			mAudioPlayer.Flush();
		}

		public static double Latency {
			get { return kPlaybackTimeFudge; }
		}
	}
}
