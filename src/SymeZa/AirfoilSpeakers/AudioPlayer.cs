/*
 * Plays timestamped 16-bit stereo 44.1 kHz PCM through a native audio library, timed against
 * RtpTiming.Now plus a time adjustment. Callers hand packets to Play or Flush, which only enqueue
 * them under a lock. The native run loop, started on its own thread by Run, calls FillBufferCB
 * whenever it needs data. That callback drains the queue into a time-sorted list, drops late and
 * duplicate packets, computes when the requested buffer will be heard, pads silence until the
 * first packet is due, and copies packets out, carrying any excess to the next call in
 * mSampleBuffer. Stop waits for the run loop to return before releasing native resources.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

using SymeZa.AirTunes.Server;
using SymeZa.AirTunes.Server.Rtp;

namespace SymeZa.AirfoilSpeakers
{
	internal class AudioPlayer
		: ISyncedAudioPlayer

	{
		/// <summary>
		/// A head packet up to 0.05 s behind or ahead of the playback time plays at once; older
		/// ones are dropped and later ones get leading silence.
		/// </summary>
		const double				kTimeSyncRadius = 0.05;
		const double				kFillBufferTime = 0.2;
		const double				kMinSpaceFromWritePtr = 0.2;

		public delegate				void fillBufferCB(IntPtr ctx, int bytes, IntPtr bufferOut, uint delaySamples);

		internal enum PlayingFlags
		{
			WaitingToStart,
			Playing,
			PlayingEmptyBuffer,
			Padding
		}

		internal enum PacketFlags
		{
			None,
			Flush
		}

		/// <summary>
		/// Either a flush marker or a block of PCM bytes stamped with the time, in seconds, at
		/// which it should start playing.
		/// </summary>
		internal struct Packet
		{
			public PacketFlags Flags;
			public byte[] Data;
			public double Time;

			public Packet(byte[] _data, double _time)
			{
				Flags = PacketFlags.None;
				Data = _data;
				Time = _time;
			}

			public Packet(PacketFlags _flags, byte[] _data, double _time)
			{
				Flags = _flags;
				Data = _data;
				Time = _time;
			}

		}
		protected object			mMeter;
		protected ICloseSignaler	mCloseSignaler;

		double mLastPlayedTime = 0;

		/// <summary>
		/// Sorted by packet time and touched only from the fill-callback path, so it takes no lock;
		/// mPacketQueue is shared with callers of Play and Flush and is always accessed under its
		/// lock.
		/// </summary>
		SortedList<double, Packet> mPacketList = new SortedList<double, Packet>();
		Queue<Packet> mPacketQueue = new Queue<Packet>();

		[DllImport("AFSAudioPlayer", EntryPoint = "AUDIO_create_sound_buffer")]
		static extern IntPtr AUDIO_create_sound_buffer(string options, int channels, int samples_per_second, int bits_per_sample);
		[DllImport("AFSAudioPlayer", EntryPoint = "AUDIO_free")]
		static extern void AUDIO_free(IntPtr buffer);
		[DllImport("AFSAudioPlayer", EntryPoint = "AUDIO_runloop")]
		static extern int AUDIO_runloop(IntPtr buffer);
		[DllImport("AFSAudioPlayer", EntryPoint = "AUDIO_stop")]
		static extern int AUDIO_stop(IntPtr buffer);
		[DllImport("AFSAudioPlayer", EntryPoint = "AUDIO_set_callback")]
		static extern void AUDIO_set_callback(IntPtr buffer, fillBufferCB cb, IntPtr ctx);
		[DllImport("AFSAudioPlayer", EntryPoint = "AUDIO_get_volume")]
		static extern float AUDIO_get_volume(IntPtr buffer);
		[DllImport("AFSAudioPlayer", EntryPoint = "AUDIO_set_volume")]
		static extern void AUDIO_set_volume(IntPtr buffer, float val);

		private IntPtr				audioPointer;
		private System.Runtime.InteropServices.GCHandle thisPointer;
		private fillBufferCB		mFillBufferCallback;

		public AudioPlayer(ICloseSignaler closeSignaler)
		{
			mMeter = null;
			mCloseSignaler = closeSignaler;
			// Stereo, 44100 Hz and 16-bit give 4 bytes per frame and 44100 x 4 = 176400 bytes per
			// second, the figure stored in mBytesPerSec.
			audioPointer = AUDIO_create_sound_buffer(Environment.CommandLine, 2, 44100, 16);

			fillBufferCB callback = new fillBufferCB(FillBufferCB);
			// The delegate is kept in a field so the garbage collector cannot reclaim it while
			// native code holds the function pointer; the GCHandle lets the static callback find
			// this instance.
			mFillBufferCallback = callback;
			thisPointer = GCHandle.Alloc(this);
			AUDIO_set_callback(audioPointer, callback, (IntPtr)thisPointer);
			mBytesPerSec = 176400;
		}

		#region -= Play stuff =-

		PlayingFlags				mPlayingState = PlayingFlags.WaitingToStart;

		// Our final destination
		byte[]						mSampleBuffer = new byte[44100 * 4 * 2];
		/// <summary>
		/// mSampleBuffer holds 44100 x 4 x 2 = 352800 bytes, two seconds of audio; this count
		/// tracks how many of them are still pending output.
		/// </summary>
		int							mSampleBufferCount = 0;

		double						mTimeAdjustment = 0;

		byte[]						mBlitBuffer= null;

		EventWaitHandle				mStopEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
		#endregion

		#region -= ISyncedAudioPlayer =-

		public void Run()
		{
			ThreadStart start = new ThreadStart(ALSARunThread);
			Thread thread = new Thread(start);
			thread.Start();
		}

		public void Reset()
		{
			if (mCloseSignaler != null) {
			}
		}

		bool				mPlaying = false;

		public void StartPlay()
		{
			mPlaying = true;
			mPlayingState = PlayingFlags.PlayingEmptyBuffer;
		}

		public void StopPlay()
		{
			AUDIO_stop(audioPointer);
			mPlaying = false;
			mPlayingState = PlayingFlags.WaitingToStart;
		}

		public void Stop()
		{
			// Blocks until ALSARunThread's run loop has returned, then detaches the callback
			// before freeing the handle and the native buffer.
			mStopEvent.WaitOne();
			AUDIO_set_callback(audioPointer, null, IntPtr.Zero);
			thisPointer.Free();
			AUDIO_free(audioPointer);
		}

		public void Play(byte[] data, double time)
		{
			Packet p = new Packet(data, time);
			lock (mPacketQueue) {
				mPacketQueue.Enqueue(p);
			}
		}

		public double TimeAdjustment
		{
			set { mTimeAdjustment = value; }	
		}

		public float PlaybackVolume
		{
			get { return (AUDIO_get_volume(audioPointer)); }
			set { AUDIO_set_volume(audioPointer, value); }
		}

		public void Flush()
		{
			lock (mPacketQueue) {
				mPacketQueue.Enqueue(new Packet(PacketFlags.Flush, null, 0));
			}
		}
		#endregion

		/// <summary>
		/// Static entry point for native code; when the player is not playing, the null result
		/// becomes a zeroed buffer, i.e. silence, and exceptions are swallowed so none propagates
		/// into the native caller.
		/// </summary>
		private static void FillBufferCB(IntPtr ctx, int bytes, IntPtr bufferOut, uint delaySamples) {
			try {
				GCHandle gcHandle = GCHandle.FromIntPtr(ctx);
				AudioPlayer player = (AudioPlayer)gcHandle.Target;
				byte[] retVal = player.DoFillBufferCB (bytes, delaySamples);
				if (retVal != null)
					Marshal.Copy (retVal, 0, bufferOut, bytes);
				else
				{
					retVal = new byte[bytes];
					Marshal.Copy (retVal, 0, bufferOut, bytes);
				}
			} catch(Exception) {
			}
		}
		#region -= ALSA playback =-
		byte[] DoFillBufferCB(int bytes, uint delaySamples) {

			if (!mPlaying)
				return null;

			// Reused across callbacks that ask for the same count, and cleared, so what is not
			// filled below is silence.
			if (mBlitBuffer == null || mBlitBuffer.Length != bytes)
				mBlitBuffer = new byte[bytes];
			Array.Clear (mBlitBuffer, 0, bytes);

			StealPacketsFromQueue ();

			TimeSpan timeSpan = RtpTiming.Now;
			double playbackTime = timeSpan.TotalSeconds + mTimeAdjustment;
			// Adds the device's queued delay: 4410 delay samples push the target time 0.1 s later.
			playbackTime += (((double)delaySamples)/44100);

			int fillBufferIndex = 0;
			// Leftover bytes from the previous call go out first, before any new packet.
			FillFromSampleBuffer (mBlitBuffer, ref fillBufferIndex);
			DoFillBuffer (playbackTime, mBlitBuffer, ref fillBufferIndex);

			return mBlitBuffer;
		}

		void ALSARunThread() {
			AUDIO_runloop(audioPointer);
			mStopEvent.Set();
		}

		#endregion

		#region -= Built Up Mathematica =-
		void FillFromSampleBuffer(byte[] buffer, ref int index)
		{
			// Copies the smaller of free space and bytes held: with 4096 bytes free and 6000 held,
			// 4096 are copied and the remaining 1904 shift to the front.
			int bytes = buffer.Length - index;
			if (mSampleBufferCount < bytes)
				bytes = mSampleBufferCount;

			if (bytes == 0)
				return;

			Array.Copy (mSampleBuffer, 0, buffer, index, bytes);
			index += bytes;

			if (mMeter != null) {
				byte[] meterBuffer = new byte[bytes];
				Array.Copy (mSampleBuffer, meterBuffer, bytes);
			}

			// Shift...
			if (mSampleBufferCount > bytes)
			{
				int newCount = mSampleBufferCount - bytes;
				Array.Copy (mSampleBuffer, bytes, mSampleBuffer, 0, newCount);
				mSampleBufferCount = newCount;
			}
			else 
			{
				mSampleBufferCount = 0;
			}
		}

		void NoteEmptyBuffer()
		{
			if ( mPlayingState!= PlayingFlags.PlayingEmptyBuffer) {
				mPlayingState = PlayingFlags.PlayingEmptyBuffer;
			}
		}

		void StealPacketsFromQueue()
		{
			bool bHasPackets;

			lock (mPacketQueue) {
				bHasPackets = mPacketQueue.Count != 0;
			}

			bool bFoundFlushPacket = false;

			while (bHasPackets)
			{
				Packet p;

				lock (mPacketQueue) {
					p = mPacketQueue.Dequeue ();
					bHasPackets = mPacketQueue.Count != 0;
				}

				// A flush empties the list of the packets before it; later packets are kept.
				bFoundFlushPacket = (p.Flags & PacketFlags.Flush) != 0;
				if (bFoundFlushPacket) {
					mPacketList.Clear ();
				}

				if (!bFoundFlushPacket)
				{
					// Skip as late or dup
					if (p.Time <= mLastPlayedTime) {
						continue;// Late
					}

					if (mPacketList.ContainsKey (p.Time))
						continue;		// Dup: Should not happen because sorted queue, but defening against assert

					mPacketList.Add (p.Time, p);
				}
			}
		}
			
		void RemovePacketsUntilTime(double time)
		{
			// Drops head packets due at or before the given time; because the list is sorted, it
			// stops at the first later one.
			while (mPacketList.Count != 0)
			{
				if (mPacketList.Values[0].Time <= time)
				{
					mPacketList.RemoveAt (0);
				} else
				{
					return;
				}
			}
		}

		// Return false if not ready to fill
		bool EvaluateFirstPacket(double playbackTime)
		{
			if (mPacketList.Count == 0) {
				NoteEmptyBuffer();
				return false;
			}

			mPlayingState = PlayingFlags.Playing;
			Packet packet = mPacketList.Values[0];

			// At playbackTime 10.00 the window runs from 9.95 to 10.05: a head at 9.94 prunes
			// everything up to 10.00, a head at 9.97 plays, and a head at 10.08 sets Padding. Near
			// zero the lower bound is clamped to 0.
			double earliestPlayableTime = playbackTime < kTimeSyncRadius ? 0 : playbackTime - kTimeSyncRadius;
			double padThenAfterTime = playbackTime + kTimeSyncRadius;

			// Each recursive call follows a removal, so the list shrinks until it is empty or its
			// head is playable.
			if (packet.Time < earliestPlayableTime) {
				// Clear future packets
				RemovePacketsUntilTime (playbackTime);

				// Start from beginning
				return EvaluateFirstPacket (playbackTime);
			} else if (packet.Time <= mLastPlayedTime) {
				// Remove as it's a dup
				mPacketList.RemoveAt (0);

				// Start from beginning
				return EvaluateFirstPacket (playbackTime);
			}
			else if(packet.Time > padThenAfterTime) {
				mPlayingState = PlayingFlags.Padding;
				return true;
			}

			return true;	
		}

		void DoFillBuffer(double playbackTime, byte[] fillBuffer, ref int fillBufferIndex) {
			bool bDoesFillBufferHavePackets = EvaluateFirstPacket (playbackTime);

			if (!bDoesFillBufferHavePackets)
				return;

			// If not at least one packet to play, output silence
			if (mPlayingState == PlayingFlags.Padding)
			{
				Packet packet = mPacketList.Values[0];

				// Calculate how much silence to put, start an index chunk into buffer
				double timeDelta = packet.Time - playbackTime;
				// Silence is needed before the packet: 0.02 s gives 3528 bytes. If that covers the
				// rest of the buffer, the cleared bytes stay silent and the packet waits for a
				// later call.
				long bytesBeforePacket = (Int32)(timeDelta * mBytesPerSec);

				int fillBufferRemainingBytes = fillBuffer.Length - fillBufferIndex;

				if (bytesBeforePacket >= fillBufferRemainingBytes) {
					fillBufferIndex += fillBufferRemainingBytes;
					return;	//waiting to read more samples, wait for next packet
				} else {
					// Round down to 4 byte samples
					int paddingBytes = (int)bytesBeforePacket / 4 * 4;
					fillBufferIndex += paddingBytes;

					mPlayingState = PlayingFlags.Playing;
				}
			}

			// Copy in any 
			while (fillBufferIndex < fillBuffer.Length)
			{
				if (mPacketList.Count == 0) {
					NoteEmptyBuffer ();
					return;		// Wait for more packet and try again
				}

				Packet packet = mPacketList.Values[0];

				mPacketList.RemoveAt (0);

				// An overflow throws out to FillBufferCB, which swallows it, so that callback
				// copies nothing into the device buffer.
				if ((packet.Data.Length + mSampleBufferCount) > mSampleBuffer.Length)
					throw new ApplicationException ("Sample buffer has run out of room");
				
				Array.Copy (packet.Data, 0, mSampleBuffer, mSampleBufferCount, packet.Data.Length);
				mSampleBufferCount += packet.Data.Length;

				// Whatever does not fit stays in mSampleBuffer for the next callback.
				FillFromSampleBuffer(fillBuffer, ref fillBufferIndex); 

				// Later packets at or before this time are dropped as late.
				mLastPlayedTime = packet.Time;
			}
		}
		#endregion

		int mBytesPerSec = 0;
	}
}
