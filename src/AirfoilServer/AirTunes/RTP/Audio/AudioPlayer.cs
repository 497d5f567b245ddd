using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.DirectX.DirectSound;
using System.Threading;
using AirfoilServer.IPNetworking;
using AirfoilServer.SpecMeter;
using AirfoilServer.Glue;

namespace AirfoilServer.AirTunes.RTP.Audio {
	// a queue of audio packets which it gives to DirectSound in timely order
	class AudioPlayer {
		// time window around which we accept packets
		// make this smaller to drop packets which arrive too late
		const double kTimeSyncRadius = 0.05; // seconds

		// enqueue packets when we are less than this many seconds from running out
		const double kFillBufferTime = 0.2; // 200 ms

		// minimum distance ahead of the write pointer
		const double kMinSpaceFromWritePtr = 0.2; // seconds
		
		// perhaps this should be activated by the connection layer
		Device dsoundDevice;

		// internal queue of packets
		SortedList<double, Packet> mPacketList = new SortedList<double, Packet>();
		// Queue to put packets into from other threads (as we don't store the packets inside a lock)
		Queue<Packet> mPacketQueue = new Queue<Packet>();

		/// <summary>
		/// Ring buffer of mBufferBytes bytes (2 seconds) that plays looping, so every write
		/// position below wraps modulo mBufferBytes.
		/// </summary>
		SecondaryBuffer dsoundBuffer;
		int mBufferBytes;
		double mBytesPerSec;

		double mLastPlayedTime;
		bool mPlaying;

		enum PlayingFlags {
			WaitingToStart,
			Playing,
			PlayingEmptyBuffer,
			Padding,
		}
		PlayingFlags mPlayingState;

		enum PacketFlags {
			None = 0,
			Flush = 1,
		}

		/// <summary>
		/// Holds decoded bytes that did not fit into the last fill buffer; a packet larger than the
		/// free room here throws in DoFillBuffer.
		/// </summary>
		byte[] mSampleBuffer = new byte[44100 * 4 * 2]; // 2 seconds
		int mSampleBufferCount = 0;

		double mTimeAdjustment = 0;
		AFSSyncCloseSignaler mCloseSignaler;
		EventWaitHandle mStopEvent = new EventWaitHandle(false, EventResetMode.ManualReset);

		/// <summary>
		/// Negative until the first fill, which then places it kMinSpaceFromWritePtr seconds ahead
		/// of the DirectSound write cursor.
		/// </summary>
		int mNextWrite = -1;

		SpecMeter.Meters mMeter;

		public AudioPlayer(SpecMeter.Meters meter, AFSSyncCloseSignaler closeSignaler) {
			mMeter = meter;
			mCloseSignaler = closeSignaler;
			dsoundDevice = GetDSoundDevice();
			// SetCooperativeLevel needs the main form's window, so the call is run on the UI
			// thread through the form's invoker.
			Program.Ctx.Invokable.Invoke((MethodInvoker)delegate() {
				dsoundDevice.SetCooperativeLevel((Program.Ctx as AFSApplicationContext_GUI).AFSMainForm, CooperativeLevel.Priority);
			}, null);
			WaveFormat waveFmt = new WaveFormat();
			waveFmt.FormatTag = WaveFormatTag.Pcm;
			waveFmt.Channels = 2;
			waveFmt.SamplesPerSecond = 44100;
			waveFmt.BlockAlign = 4;
			// 44100 frames of 2 channels by 16 bits is 4 bytes per frame, so 176400 bytes per
			// second.
			waveFmt.AverageBytesPerSecond = waveFmt.SamplesPerSecond * waveFmt.BlockAlign;
			waveFmt.BitsPerSample = 16;
			mBytesPerSec = waveFmt.AverageBytesPerSecond;

			BufferDescription bufferDescriptor = new BufferDescription(waveFmt);
			bufferDescriptor.ControlVolume = true;
			bufferDescriptor.GlobalFocus = true;
			bufferDescriptor.ControlPositionNotify = true;
			bufferDescriptor.LocateInSoftware = true;
			mBufferBytes = bufferDescriptor.BufferBytes = waveFmt.AverageBytesPerSecond * 2; // 2 seconds

			dsoundBuffer = new SecondaryBuffer(bufferDescriptor, dsoundDevice);
			// Start with silence so the looping buffer plays zeros until real audio is written.
			dsoundBuffer.Write(0, new byte[mBufferBytes], LockFlag.None);
		}
		
		struct Packet {
			public PacketFlags Flags;

			public byte[] Data;
			public double Time;

			public Packet(byte[] _data, double _time) {
				Flags = PacketFlags.None;
				Data = _data;
				Time = _time;
			}

			public Packet(PacketFlags _flags, byte[] _data, double _time) {
				Flags = _flags;
				Data = _data;
				Time = _time;
			}
		}

		public void Run() {
			Thread thread = new Thread(AudioRunThread);
			thread.Start();
		}

		public void StartPlay() {
			mPlaying = true;
			mPlayingState = PlayingFlags.PlayingEmptyBuffer;
		}

		public void StopPlay() {
			mPlaying = false;
			mPlayingState = PlayingFlags.WaitingToStart;
		}

		public void Stop() {
			// Blocks until the audio thread has stopped the buffer and set the event, so it
			// returns only after a close has been signalled.
			mStopEvent.WaitOne();
		}

		/// <summary>
		/// Only queues under a lock; the audio thread moves queued packets into the sorted list, so
		/// no lock is held while filling.
		/// </summary>
		public void Play(byte[] data, double time) {
			Packet packet = new Packet(data, time);
			lock (mPacketQueue) {
				mPacketQueue.Enqueue(packet);
			}
		}

		public double TimeAdjustment {
			set { mTimeAdjustment = value; }
		}

		public float PlaybackVolume {
			get {
				int volumeDB = dsoundBuffer.Volume;
				// Inverse of the setter: -2000 (hundredths of a dB) gives 10^-1 = 0.1, and the
				// floor -10000, where the setter puts 0, gives 0.
				double ret = volumeDB / 2000.0;
				ret = Math.Pow(10, ret);
				if (volumeDB <= -10000) {
					ret = 0;
				}
				return (float)ret;
			}
			set {
				// DirectSound volume is given in hundredths of a decibel,
				// that is 2000 * log10(amplitude), clamped to [-10000, 0].
				// the small offset keeps a volume of zero away from -infinity.
				
				const double volumeScaleBy = 1.0E-10;
				const double volumeScaleMul = 1.0 - volumeScaleBy;

				float f = value;
				// Example: 0.5 gives log10(0.5) * 2000 = -602.
				int avalue = (int)(Math.Log10(volumeScaleMul * f + volumeScaleBy)*200  * 10);
				avalue = Math.Max(-10000, avalue);
				avalue = Math.Min(0, avalue);

				AFSLogging.Write("Setting volume to {0} = {1}", value, avalue);
				dsoundBuffer.Volume = avalue;
			}
		}

		public void Flush() {
			lock (mPacketQueue) {
				mPacketQueue.Enqueue(new Packet(PacketFlags.Flush, null, 0));
			}
		}
		// note: requires disposal!
		private Device GetDSoundDevice() {
			// Opens each device only to log its capabilities, then releases it; the default device
			// is what gets returned.
			DevicesCollection devices = new DevicesCollection();
			Device dev = null;
			foreach (DeviceInformation info in devices) {
				AFSLogging.Write("DirectSound Device: {0}, {1}", info.Description, info.DriverGuid);
				try {
					dev = new Device(info.DriverGuid);
					AFSLogging.Write("Device caps: {0}", dev.Caps);
					AFSLogging.Write("Device speaker config: {0}", dev.SpeakerConfig);
				} finally {
					if (dev != null) {
						dev.Dispose();
						dev = null;
					}
				}
			}
			dev = new Device();
			AFSLogging.Write("Returning device with caps {0}", dev.Caps);
			return dev;
		}

		/// <summary>
		/// Moves the leading bytes of mSampleBuffer into buffer from index, then shifts what is
		/// left down to position 0.
		/// </summary>
		private void FillFromSampleBuffer(byte[] buffer, ref int index) {
			// put up to all remaining samples samples into buffer, incrementing index right
			int fillSize = buffer.Length - index;

			// incase of a mismatched fillsize:
			if (mSampleBufferCount < fillSize)
				fillSize = mSampleBufferCount;

			if (fillSize == 0) return;
			if (fillSize < 0) throw new ApplicationException(string.Format("fillSize < 0. fillSize: {0}. buffer.Length: {1}. index: {2}. mSampleBufferCount: {3}.", fillSize, buffer.Length, index, mSampleBufferCount));

			// fill
			Array.Copy(mSampleBuffer, 0, buffer, index, fillSize);
			index += fillSize;

			// tap the spec meter
			if (mMeter != null) {
				// The meter gets its own copy because mSampleBuffer is shifted in place just
				// below.
				byte[] copybuf = new byte[fillSize];
				Array.Copy(mSampleBuffer, copybuf, fillSize);
				mMeter.ProcessAudio_16b2ch(copybuf);
			}

			// manage
			if (mSampleBufferCount > fillSize) {
				int copyBufferCount = mSampleBufferCount - fillSize;
				Array.Copy(mSampleBuffer, fillSize, mSampleBuffer, 0, copyBufferCount);
				mSampleBufferCount = copyBufferCount;
			} else {
				mSampleBufferCount = 0;
			}
		}

		private void NoteEmptyBuffer() {
			if (mPlayingState != PlayingFlags.PlayingEmptyBuffer) {
				mPlayingState = PlayingFlags.PlayingEmptyBuffer;
				AFSLogging.Write("Empty buffer");
			}
		}

		private void StealPacketsFromQueue() {
			// steal packets from queue
			bool hasPackets;
			lock (mPacketQueue) {
				// Peeks only; each packet is then dequeued under a short lock of its own.
				hasPackets = mPacketQueue.Count > 0; // don't remove, so we can lock less
			}
			bool flushed = false;

			while (hasPackets) {
				Packet packetFromQueue;

				lock (mPacketQueue) {
					packetFromQueue = mPacketQueue.Dequeue();
					hasPackets = mPacketQueue.Count > 0;
				}

				// A flush clears the sorted list of the packets before it; the packets after it are
				// kept.
				flushed = packetFromQueue.Flags == PacketFlags.Flush;
				if (flushed) {
					AFSLogging.Write("flushing buffered audio");
					mPacketList.Clear();
				}

				if (!flushed)
					if (packetFromQueue.Time <= mLastPlayedTime) {
						// reject packet
						AFSLogging.Write("Rejecting packet {0}", packetFromQueue.Time);
					} else if (!flushed && !mPacketList.ContainsKey(packetFromQueue.Time)) {
						mPacketList.Add(packetFromQueue.Time, packetFromQueue);
					}
			}
		}

		private void RemovePacketsUntilTime(double time) {
			// remove packets from the queue until the first packet is not before the
			// given time
			while (mPacketList.Count != 0) {
				Packet k = mPacketList.Values[0];
				if (k.Time <= time) {
					mPacketList.RemoveAt(0);
				} else {
					break; // next is a winner
				}
			}
		}

		// mutates packet list, possibly flags playing state as Padding or Playing
		// returns false if the state is meant to be NoteEmptyBuffer and we should return
		private bool EvaluateFirstPacket(double playbackTime) {
			// Recursion drops stale head packets one step at a time until a packet lies inside the
			// sync window, lies ahead of it, or the list is empty.
			if (mPacketList.Count == 0) {
				NoteEmptyBuffer();
				return false;
			}

			// in all cases the buffer will be entered as Playing
			mPlayingState = PlayingFlags.Playing;

			// apply time syncing logic to first packet
			Packet firstPacket = mPacketList.Values[0];
			AFSLogging.Write(3, "First packet has playback time of {0}", firstPacket.Time);
			AFSLogging.Write(3, "We have playback time of {0}", playbackTime);

			// Clamped at zero so that early playback times do not produce a negative left edge.
			double syncLeft = playbackTime < kTimeSyncRadius ? 0 : playbackTime - kTimeSyncRadius;
			double syncRight = playbackTime + kTimeSyncRadius;

			if (firstPacket.Time < syncLeft) {
				// first packet is too old, remove all before here
				RemovePacketsUntilTime(playbackTime);
				return EvaluateFirstPacket(playbackTime);
			} else if (firstPacket.Time <= mLastPlayedTime) {
				// first packet is already played (time has been adjusted in source lib)
				mPacketList.RemoveAt(0);
				return EvaluateFirstPacket(playbackTime);
			} else if (firstPacket.Time > syncRight) {
				// first packet is too far in the future, enter padding state
				mPlayingState = PlayingFlags.Padding;
				AFSLogging.Write("Entering padding state ({0}) > ({1})", firstPacket.Time, syncRight);
				return true;
			} else {
				// we're good, let's move on!
				AFSLogging.Write(3, "Returning playing state");
			}
			return true;
		}

		private void DoFillBuffer(double playbackTime, byte[] fillBuffer, ref int fillBufferIndex) {
			// assumes fillBuffer.Length != fillBufferIndex
			bool begin = EvaluateFirstPacket(playbackTime);
			if (!begin) return;

			if (mPlayingState == PlayingFlags.Padding) {
				// now we are not playing the first packet
				// rather, we are playing silence, which can be thought of as "long"
				Packet firstPacket = mPacketList.Values[0];
				double difference = firstPacket.Time - playbackTime;
				// Example: 0.1 s ahead at 176400 bytes/s is 17640 bytes of silence; the fill
				// buffer already holds zeros, so skipping the index is enough to pad.
				long differenceInBytes = (int)(difference * mBytesPerSec);
				
				// then find out how many bytes we have to pad this fill with
				int bytesLeft = fillBuffer.Length - fillBufferIndex;
				AFSLogging.Write("Bytes difference {0}. Bytes left {1}. Time diff {2}", differenceInBytes, bytesLeft, difference);
				if (differenceInBytes >= bytesLeft) {
					// then fill buffer is all padding
					fillBufferIndex = fillBufferIndex + bytesLeft;
					return;
				}
				else {
					// some amount of padding
					// then set the fillindex and move on
					// round to the nearest sample
					int increase = ((int)differenceInBytes / 4) * 4; // 4 bytes per sample
					fillBufferIndex = fillBufferIndex + increase;
					AFSLogging.Write("padding increased fill buffer index by {0}", increase);
					mPlayingState = PlayingFlags.Playing;
				}
			}

			// now begin "normal" fillbuffer mode
			AFSLogging.Write(3, "Beggining fill");
			while (true) {
				if (fillBufferIndex >= fillBuffer.Length) break;
				if (mPacketList.Count == 0) {
					// we ran out of packets before the buffer was full!
					AFSLogging.Write("Empty buffer on DoFillBuffer");
					NoteEmptyBuffer();
					return;
				}

				Packet packet = mPacketList.Values[0];
				mPacketList.RemoveAt(0);

				// The whole packet is appended before draining, so any bytes past the end of
				// fillBuffer stay here for the next fill.
				if (packet.Data.Length + mSampleBufferCount > mSampleBuffer.Length) {
					throw new ApplicationException("Sample buffer has run out of room");
				}
				Array.Copy(packet.Data, 0, mSampleBuffer, mSampleBufferCount, packet.Data.Length);
				mSampleBufferCount += packet.Data.Length;
				FillFromSampleBuffer(fillBuffer, ref fillBufferIndex);
				// packets seem to align the fill buffer, so this is safe
				mLastPlayedTime = packet.Time;
			}
		}

		// called on ~200ms interval
		// puts the next ~200ms worth of buffered audio into the directsound buffer
		private void FillBuffer() {
			StealPacketsFromQueue();
			
			// determine write position
			int playPos, writePos;
			dsoundBuffer.GetCurrentPosition(out playPos, out writePos);

			if (mNextWrite < 0) {
				// Example: 0.2 s is 35280 bytes ahead of writePos, wrapped into the 2-second ring.
				mNextWrite = writePos + (int)(kMinSpaceFromWritePtr * mBytesPerSec);
				while (mNextWrite >= mBufferBytes) {
					mNextWrite -= mBufferBytes;
				}
			}

			// Calculate playback time
			TimeSpan playPosTime = RTPTiming.Now;
			// Bytes still to play before mNextWrite is reached, unwrapped across the end of the
			// ring, turned into seconds to give the time at which this fill will sound.
			int diff = mNextWrite - playPos;
			if (diff < 0) diff += mBufferBytes;
			playPosTime += TimeSpan.FromSeconds(diff / mBytesPerSec);
			double playbackTime = playPosTime.TotalSeconds;
			playbackTime += mTimeAdjustment;
			AFSLogging.Write(3, "playbackTime: {0} from {1} + {2}", playbackTime, playPosTime.TotalSeconds, mTimeAdjustment);

			if (playbackTime < 0) {
				AFSLogging.Write(3, "Playback time problem. More info: playPos {0}, writePos {1}.", playPos, writePos);
				AFSLogging.Write(3, "playPosTime {0}, diff {1}", playPosTime, diff);
			}

			// allocate buffer
			int fillBufferSize = (int)(kFillBufferTime * mBytesPerSec) + 1;
			int fillBufferDiff = mNextWrite - writePos;
			if (fillBufferDiff < 0) fillBufferDiff += mBufferBytes;

			// If mNextWrite has fallen closer than 200 ms to the write cursor, the fill is
			// enlarged to make up the lost lead.
			if (fillBufferDiff >= 0 && fillBufferDiff < (int)(kMinSpaceFromWritePtr * mBytesPerSec)) {
				fillBufferSize += ((int)(kMinSpaceFromWritePtr * mBytesPerSec)) - fillBufferDiff;
			}

			// round to nearest sample
			fillBufferSize = (fillBufferSize / 4) * 4;

			byte[] fillBuffer = new byte[fillBufferSize];
			int fillBufferIndex = 0;

			// fill directly from the sample buffer
			FillFromSampleBuffer(fillBuffer, ref fillBufferIndex);

			// run the fill algorithm from the time at which the bytes left over from the last fill end
			DoFillBuffer(playbackTime + fillBufferIndex / mBytesPerSec, fillBuffer, ref fillBufferIndex);

			AFSLogging.Write(3, "FillBuffer is {0} and index is {1}", fillBuffer.Length, fillBufferIndex);
			// Builds a 128-cell log picture of the ring: + for the write span, P/W for cursors
			// before the fill, X for mNextWrite, p/w for cursors now.
			char[] bufferChararray = new char[129];
			for (int i = 0; i < bufferChararray.Length; i++) bufferChararray[i] = '-';
			int cr = mBufferBytes / (bufferChararray.Length - 1);
			for (int i = (mNextWrite / cr); i < (mNextWrite + fillBuffer.Length) / cr; i++) {
				if (i >= 128)
					bufferChararray[i - 128] = '+';
				else
					bufferChararray[i] = '+';
			}
			bufferChararray[playPos / cr] = 'P';
			bufferChararray[writePos / cr] = 'W';
			bufferChararray[mNextWrite / cr] = 'X';
			int pp, pw;
			dsoundBuffer.GetCurrentPosition(out pp, out pw);
			bufferChararray[pp / cr] = 'p';
			bufferChararray[pw / cr] = 'w';

			AFSLogging.Write(2, "{0}", new string(bufferChararray));
			// write the fill buffer
			dsoundBuffer.Write(mNextWrite, fillBuffer, LockFlag.None);
			mNextWrite += fillBuffer.Length;

			while (mNextWrite >= mBufferBytes) mNextWrite -= mBufferBytes;
		}

		// must be run in thread (use object method invoker!)
		private void AudioRunThread() {
			bool running = true;
			dsoundBuffer.Play(0, BufferPlayFlags.Looping);
			while (running) {
				try {
					// Wakes about every 200 ms; a close signal arrives as AFSSyncClosedException
					// and ends the loop.
					mCloseSignaler.WaitForTimeout((int)(kFillBufferTime*1000));
					if (mPlaying) {
						FillBuffer();
					}
				} catch (AFSSyncClosedException) {
					running = false; // should exit
				}
			}
			dsoundBuffer.Stop();
			mStopEvent.Set();
		}
	}
}
