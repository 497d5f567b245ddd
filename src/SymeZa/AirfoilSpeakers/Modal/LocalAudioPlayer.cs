using System;
using System.Collections.Generic;
using System.Threading;
using System.ComponentModel;
using System.Windows.Forms;

using Microsoft.DirectX.DirectSound;

using SymeZa;
using SymeZa.AirTunes;
using SymeZa.AirTunes.Server;
using SymeZa.AirTunes.Server.Rtp;

namespace SymeZa.AirfoilSpeakers.Modal
{
    /// <summary>
    /// Plays timestamped 16-bit stereo 44.1 kHz PCM into a looping DirectSound buffer that holds
    /// two seconds. A worker thread refills 0.2 s ahead, drops late packets and pads with silence
    /// when packets are early.
    /// </summary>
    class LocalAudioPlayer : ISyncedAudioPlayer
    {
        public ICloseSignaler CloseSignaler { get { return mCloseSignaler; } }
        public void Reset() { mShouldReset = true; }

        enum PacketFlags
        {
            None = 0,
            Flush = 1
        }

        enum PlayingFlags
        {
            WaitingToStart,
            Playing,
            PlayingEmptyBuffer,
            Padding
        }

        struct Packet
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

        /// <summary>
        /// Packets are kept sorted by their playback time in seconds. Time is the key, so duplicate
        /// times are kept only once.
        /// </summary>
        SortedList<double, Packet> mPacketList = new SortedList<double, Packet>();
        /// <summary>
        /// Producers enqueue here under the lock. Only the audio thread moves items into
        /// mPacketList.
        /// </summary>
        Queue<Packet> mPacketQueue = new Queue<Packet>();
        double mLastPlayedTime = 0;
        PlayingFlags mPlayingState;
        /// <summary>
        /// This holds two seconds of audio (44100 × 4 × 2 = 352800 bytes). A packet that would
        /// overflow it throws.
        /// </summary>
        byte[] mSampleBuffer = new byte[352800];
        int mSampleBufferCount;
        double mTimeAdjustment;
        double mPacketTimeDelta;

        /// <summary>
        /// This is the allowed drift between a packet's time and the playback time before packets
        /// are dropped or silence is added.
        /// </summary>
        const double kTimeSyncRadius = 0.05; // in seconds
        const double kFillBufferTime = 0.2; // seconds 

        // so the circular buffer doesn't wrap
        const double kMinSpaceFromWritePtr = kFillBufferTime;

        ManualResetEvent mStopEvent = new ManualResetEvent(false);
        /// <summary>
        /// A value of -1 means the write cursor has not been placed yet. FillBuffer sets it on the
        /// first fill.
        /// </summary>
        int mNextWrite = -1;

        bool mShouldReset;

        const int kRate = 44100;

        public LocalAudioPlayer(SymeZa.AirfoilSpeakers.SpecMeter.Meters meter, ICloseSignaler closeSignaler)
        {
            mMeter = meter;
            mCloseSignaler = closeSignaler;

            dsoundDevice = GetDSoundDevice();
            ISynchronizeInvoke p = Program.Ctx.Invokable;
            p.Invoke(new MethodInvoker(delegate { dsoundDevice.SetCooperativeLevel(((Glue.AFSApplicationContext_GUI)Program.Ctx).AFSMainForm, CooperativeLevel.Normal); }), null);

            WaveFormat w = new WaveFormat();
            w.FormatTag = WaveFormatTag.Pcm;
            w.Channels = 2;
            w.SamplesPerSecond = kRate;
            w.BlockAlign = 4;
            // 44100 × 4 = 176400 bytes per second.
            w.AverageBytesPerSecond = w.SamplesPerSecond * w.BlockAlign;
            w.BitsPerSample = 16;

            mBytesPerSec = w.AverageBytesPerSecond;

            BufferDescription desc = new BufferDescription(w);
            desc.ControlVolume = true;
            desc.GlobalFocus = true;
            desc.ControlPositionNotify = true;
            desc.LocateInSoftware = true;
            // Two seconds gives 352800 bytes, which is also the ring size used for all the wrap
            // arithmetic below.
            mBufferBytes = desc.BufferBytes = 2 * w.AverageBytesPerSecond; // double buffered

            dsoundBuffer = new SecondaryBuffer(desc, dsoundDevice);

            // This zero-fills the whole ring so the looping playback starts out silent.
            byte[] temporal = new byte[mBufferBytes];
            dsoundBuffer.Write(0, temporal, LockFlag.None); // kind of a fluke that this works because writing from the beginning
                                                            // I could also get the buffer lock here, but there are no notifications set
                                                            // if I set it to DMA instead of software, then this fill needs to happen a little later
        }

        public void Run()
        {
            mShouldReset = false;
            ThreadStart threadFunc = AudioRunThread;
            Thread thread = new Thread(threadFunc);
            thread.Start();
        }

        public void StartPlay()
        {
            mPlaying = true;
            mPlayingState = PlayingFlags.PlayingEmptyBuffer;
        }

        public void StopPlay()
        {
            mPlaying = false;
            mPlayingState = PlayingFlags.WaitingToStart;
        }

        public void Stop()
        {
            mStopEvent.WaitOne();
        }

        public void Play(byte[] data, double time)
        {
            Packet p = new Packet(data, time);
            lock (mPacketQueue)
            {
                mPacketQueue.Enqueue(p);
            }
        }

        public double TimeAdjustment
        {
            set
            {
                mTimeAdjustment = value;
            }
        }

        public float PlaybackVolume
        {
            get
            {
                int v = dsoundBuffer.Volume;
                //Using the formula that the latency code uses
                //(x / 200 / 10)^10 == y
                //Solving for y, we get:
                //y = 10^(x / 200 / 10)
                //Where y is in the range [0..1] and x is the integer we have from the buffer
                //This is given by:
                //    y = 10^(x / 2000)

                double ret = (double)v / 2000;
                ret = Math.Pow(10, ret);
                //When getting the "Zero" value, we actually get a little bit
                //off, which ends up causing "0% volume" to be a noticeable
                //humming in the speakers.  So, the
                //below hack fixes this.
                if (ret < 0.000001) ret = 0;

                return (float)ret;
            }
            set
            {
                //Using the formula that the latency code uses
                //(x / 200 / 10)^10 == y
                //Solving for x, we get:
                //x = (log10(y) * 10) * 200 * 10)
                //Where y is the double in the range [0..1] that we get
                //And X is the value we have to provide MS

                //value is [0..1].  

                //This makes 0 = -inf, so, we need to make it a little bit proportioned
                //1-10^(-10)
                double threshold = 0.0000000001;
                double rangediff = 1 - threshold;
                float oval = value;
                // The input is mapped to millibels with 2000 × log10(v). For example, 0.5 gives
                // about -602, and 0 gives 2000 × log10(1e-10) = -20000, which is then clamped to
                // -10000.
                int v = (int)(((Math.Log10((rangediff * oval) + threshold)) * 200) * 10);

                //We need to clamp it tho
                v = Math.Max(-10000, v);
                v = Math.Min(0, v);

                AFSLogging.Write("Setting volume to {0} = {1}", value, v);
                dsoundBuffer.Volume = v;
            }
        }

        public void Flush()
        {
            lock (mPacketQueue)
            {
                // This is a marker packet. When the audio thread reaches it, every buffered packet
                // is discarded.
                mPacketQueue.Enqueue(new Packet(PacketFlags.Flush, null, 0));
            }
        }

        private Device GetDSoundDevice()
        {
            Device chosenDevice = null;

            // First, try to grab an application set device.
            try
            {
                Guid defaultGuid = SymeZa.AirfoilSpeakers.Properties.Settings.Default.OutputDevice;
                AFSLogging.Write("Trying to use default device with Guid: {0}", defaultGuid);
                chosenDevice = new Device(defaultGuid);
            }
            catch
            {
                // We failed; this is likely to were the output device is different than the last launch of the program
                AFSLogging.Write("Default device failed to initialize.");

                // Enumerate some shit, test devices and find one to use
                DevicesCollection devices = new DevicesCollection();
                Device d = null;

                AFSLogging.Write("Preparing to enumerate DirectSound Devices of count: {0}", devices.Count);
                foreach (DeviceInformation di in devices)
                {
                    AFSLogging.Write("DirectSound Device: {0}, {1}", di.Description, di.DriverGuid);
                    try
                    {
                        d = new Device(di.DriverGuid);
                        // Cool, this could work. Might be awesome.
                        if (chosenDevice == null)
                        {
                            chosenDevice = d;
                        }
                        AFSLogging.Write("Device caps: {0}", d.Caps);
                        AFSLogging.Write("Device speaker config: {0}", d.SpeakerConfig);
                    }
                    catch (Exception e)
                    {
                        AFSLogging.Write("Device {0} failed with crash: {1}", di.DriverGuid, e);
                    }
                    finally
                    {
                        // Only the first device that opens is kept. Every later probed device is
                        // disposed once its caps have been logged.
                        if ((d != null) && (d != chosenDevice))
                        {
                            d.Dispose();
                            d = null;
                        }
                    }
                }
            }

            // For some reason, the above stuff still isn't working, so we'll init one manually
            if (chosenDevice == null)
            {
                // The parameterless Device is tried as a last resort.
                chosenDevice = new Device();
            }

            AFSLogging.Write("Returning device with caps {0}", chosenDevice.Caps);
            return chosenDevice;
        }

        void FillFromSampleBuffer(byte[] buffer, ref int index)
        {
            // Copies as much pending sample data as fits into buffer and advances index. The
            // leftover bytes are shifted to the front for the next fill.
            int fillSize = buffer.Length - index;
            if (mSampleBufferCount < fillSize)
                fillSize = mSampleBufferCount;

            if (fillSize == 0) return;

            if (fillSize < 0)
                throw new ApplicationException(String.Format("fillSize < 0. fillSize: {0}. buffer.Length: {1}. index: {2}. mSampleBufferCount: {3}.",
                    fillSize, buffer.Length, index, mSampleBufferCount));

            Array.Copy(mSampleBuffer, 0, buffer, index, fillSize);
            index += fillSize;

            if (mMeter != null) {
                byte[] data = new byte[fillSize];
                Array.Copy(mSampleBuffer, data, fillSize);
                mMeter.ProcessAudio_16b2ch(data);
            }

            if (mSampleBufferCount > fillSize)
            {
                int newCount = mSampleBufferCount - fillSize;
                Array.Copy(mSampleBuffer, fillSize, mSampleBuffer, 0, newCount);
                mSampleBufferCount = newCount;
            }
            else
            { // no remainder
                mSampleBufferCount = 0;
            }
        }

        void NoteEmptyBuffer()
        {
            if (mPlayingState != PlayingFlags.PlayingEmptyBuffer)
            {
                mPlayingState = PlayingFlags.PlayingEmptyBuffer;
                AFSLogging.Write("Empty buffer");
            }
        }

        void StealPacketsFromQueue()
        {
            bool s;
            lock (mPacketQueue)
            {
                s = mPacketQueue.Count != 0;
            }

            bool gotFlush = false;
            while (s)
            {
                Packet p;
                lock (mPacketQueue)
                {
                    p = mPacketQueue.Dequeue();
                    s = mPacketQueue.Count != 0;
                }

                // A flush drops the packets before it; the packets after it are kept.
                gotFlush = (p.Flags & PacketFlags.Flush) != 0;
                if (gotFlush) // flush our extra, too
                {
                    AFSLogging.Write("flushing buffered audio");
                    mPacketList.Clear();
                }

                // throw away this packet if we've already played it
                if ((!gotFlush) && (p.Time <= mLastPlayedTime))
                {
                    AFSLogging.Write("Rejecting packet {0}", p.Time);
                } // or if we already have it in our list
                else if ((!gotFlush) && (!mPacketList.ContainsKey(p.Time)))  // just in case someting funny is going on. Shouldn't happen.
                {
                    mPacketList.Add(p.Time, p);
                }
            }
        }

        void RemovePacketsUntilTime(double time)
        {
            while (mPacketList.Count != 0)
            {
                if (mPacketList.Values[0].Time <= time)
                {
                    mPacketList.RemoveAt(0);
                }
                else
                {
                    break;
                }
            }
        }

        bool EvaluateFirstPacket(double playbackTime, int frames)
        {
            if (mPacketList.Count == 0)
            {
                NoteEmptyBuffer();
                return false;
            }
            else
            {
                mPlayingState = PlayingFlags.Playing;
            }

            Packet p = mPacketList.Values[0];
            AFSLogging.Write(3, "First packet has playback time of {0}", p.Time);
            AFSLogging.Write(3, "We have playback time of {0}", playbackTime);

            // Packets that are already played or stale are skipped one by one until a newer one
            // turns up.
            if (p.Time <= mLastPlayedTime)
            {
                mPacketList.RemoveAt(0);
                return EvaluateFirstPacket(playbackTime, frames);
            }
            else
            {
                double timeDelta = p.Time - playbackTime;
                // This is a smoothing weight with a half-life of 88200 frames (two seconds). A 0.2
                // s fill of 8820 frames keeps about 93% of the old delta.
                double pct = Math.Pow(0.5, frames / 88200.0);
                mPacketTimeDelta = (pct * mPacketTimeDelta) + ((1.0 - pct) * timeDelta);

                // When packets are more than 50 ms late on average, everything up to the current
                // playback time is dropped and the average restarts.
                if (mPacketTimeDelta < (-1.0 * kTimeSyncRadius))
                {
                    RemovePacketsUntilTime(playbackTime);
                    mPacketTimeDelta = 0;
                    return EvaluateFirstPacket(playbackTime, frames);
                }
                else
                {
                    // When packets are more than 50 ms early, the next fill pads with silence
                    // instead of playing.
                    if (mPacketTimeDelta > kTimeSyncRadius)
                    { // too much. we want to pad the buffer. but not this time
                        AFSLogging.Write("Entering padding state ({0}) > ({1}) (oldest {2}, playing {3})", mPacketTimeDelta, kTimeSyncRadius, p.Time, playbackTime);
                        mPlayingState = PlayingFlags.Padding;
                        mPacketTimeDelta = 0;
                        return true;
                    }
                    else
                    {
                        AFSLogging.Write(3, "Returning playing state");
                        // it's cool, play this buffer.
                        return true;
                    }
                }
            }
        }

        void DoFillBuffer(double playbackTime, byte[] fillBuffer, ref int fillBufferIndex)
        {
            bool b = EvaluateFirstPacket(playbackTime, fillBuffer.Length / 4);
            if (!b) return;

            if (mPlayingState == PlayingFlags.Padding)
            {
                Packet p = mPacketList.Values[0];

                double timeDiff = p.Time - playbackTime;
                // This converts the lead time into bytes. For example, 0.1 s × 176400 = 17640
                // bytes of silence.
                long byteDiff = (int)(timeDiff * mBytesPerSec);

                int bytesInFillBufferLeft = fillBuffer.Length - fillBufferIndex;

                AFSLogging.Write("Bytes difference {0}. Bytes left {1}. Time diff {2}", byteDiff, bytesInFillBufferLeft, timeDiff);

                // If the packet isn't due within this fill, the whole remaining buffer stays
                // zeroed (silent).
                if (byteDiff >= bytesInFillBufferLeft)
                {
                    fillBufferIndex += bytesInFillBufferLeft;
                    return;
                }
                else
                {
                    // The silence length is rounded down to a 4-byte frame so the stereo samples
                    // stay aligned.
                    int rounded = (int)byteDiff / 4 * 4;
                    fillBufferIndex += rounded;
                    AFSLogging.Write("padding increased fill buffer index by {0}", rounded);
                    mPlayingState = PlayingFlags.Playing;
                }
            }
            AFSLogging.Write(3, "Beggining fill");
            while (fillBufferIndex < fillBuffer.Length)
            {
                if (mPacketList.Count == 0)
                {
                    AFSLogging.Write("Empty buffer on DoFillBuffer");
                    NoteEmptyBuffer();
                    return;
                }

                Packet p = mPacketList.Values[0];
                mPacketList.RemoveAt(0);

                if (p.Data.Length + mSampleBufferCount > mSampleBuffer.Length)
                {
                    throw new ApplicationException("Sample buffer has run out of room");
                }

                Array.Copy(p.Data, 0, mSampleBuffer, mSampleBufferCount, p.Data.Length);
                mSampleBufferCount += p.Data.Length;

                FillFromSampleBuffer(fillBuffer, ref fillBufferIndex); // put the data from the sample buffer into the caller array. move the pointers

                // Late or duplicate packets are compared against this time.
                mLastPlayedTime = p.Time;
            }
        }

        void FillBuffer()
        {
            try
            {
                StealPacketsFromQueue();

                // Find where the playback head is and have a frame to start filling from it
                int playbackPosition, writePosition;
                dsoundBuffer.GetCurrentPosition(out playbackPosition, out writePosition);
                if (mNextWrite < 0)
                { // initialize
                    // The first write is placed 0.2 s (35280 bytes) past the write cursor,
                    // wrapping around the ring.
                    mNextWrite = writePosition + (int)(kFillBufferTime * mBytesPerSec); // buffer X seconds for speed updating
                    while (mNextWrite >= mBufferBytes)
                        mNextWrite -= mBufferBytes;
                }

                TimeSpan playPosTime = RtpTiming.Now;

                int diff = mNextWrite - playbackPosition;
                if (diff < 0)
                    diff = diff + mBufferBytes;

                // This is the wall-clock time at which the byte at mNextWrite will be heard: now
                // plus the bytes still queued ahead of it divided by the byte rate.
                TimeSpan offset = playPosTime + TimeSpan.FromSeconds((double)diff / mBytesPerSec);
                double playbackTime = offset.TotalSeconds + mTimeAdjustment;
                AFSLogging.Write(3, "playbackTime: {0} from {1} + {2}", playbackTime, offset.TotalSeconds, mTimeAdjustment);
                if (playbackTime < 0)
                {
                    AFSLogging.Write(3, "Playback time problem. More info: playPos {0}, writePos {1}.", playbackPosition, writePosition);
                    AFSLogging.Write(3, "playPosTime {0}, diff {1}", playPosTime, diff);
                }


                // 0.2 × 176400 + 1 = 35281 bytes, which the later rounding brings down to a
                // multiple of 4.
                int fillBufferSize = (int)(kFillBufferTime * mBytesPerSec) + 1;

                // add extra if it's too close to the write position ( because it will wrap the write pointer and be bad)
                int fromWritePtr = mNextWrite - writePosition;
                if (fromWritePtr < 0)
                    fromWritePtr += mBufferBytes;

                // When the write point is less than 0.2 s ahead of the hardware write cursor, the
                // fill is enlarged by the shortfall.
                if (fromWritePtr >= 0 && fromWritePtr < (int)(kMinSpaceFromWritePtr * mBytesPerSec))
                {
                    fillBufferSize += (int)(kMinSpaceFromWritePtr * mBytesPerSec) - fromWritePtr;
                }

                // some functions will round the amount up to 4 bytes (4 bytes per sample)
                fillBufferSize = fillBufferSize / 4 * 4;

                byte[] fillBuffer = new byte[fillBufferSize];
                int fillBufferIndex = 0;
                FillFromSampleBuffer(fillBuffer, ref fillBufferIndex); // from last time, or nothing if not playing, fills and updates indexes and what not
                DoFillBuffer(playbackTime, fillBuffer, ref fillBufferIndex); // from this or existing packets, fills, updates indexes and what not

                AFSLogging.Write(3, "FillBuffer is {0} and index is {1}", fillBuffer.Length, fillBufferIndex);

                char[] chars = new char[129];//We're visualizing the buffer ( a streaming Poop Tubes :) )
                for (int i = 0; i < chars.Length; i++)
                    chars[i] = '-';

                int buckets = mBufferBytes / (chars.Length - 1);
                // An index of 128 or more wraps back to the start of the 128-cell strip.
                for (int i = mNextWrite / buckets; i < (mNextWrite + fillBuffer.Length) / buckets; i++)
                {
                    if (i >= 128)
                        chars[i - 128] = '+';
                    else
                        chars[i] = '+';
                }
                chars[playbackPosition / buckets] = 'P';
                chars[writePosition / buckets] = 'W';
                chars[mNextWrite / buckets] = 'X';
                int playbackPositionCheck, writePositionCheck;
                dsoundBuffer.GetCurrentPosition(out playbackPositionCheck, out writePositionCheck);
                chars[playbackPositionCheck / buckets] = 'p';
                chars[writePositionCheck / buckets] = 'w';
                AFSLogging.Write(2, "{0}", new String(chars));

                dsoundBuffer.Write(mNextWrite, fillBuffer, LockFlag.None); // writing unlocked because audio will already be allocated
                // The cursor advances by exactly the amount written, so consecutive fills stay
                // contiguous in the ring.
                mNextWrite += fillBuffer.Length;

                while (mNextWrite >= mBufferBytes)
                    mNextWrite -= mBufferBytes;

                if(_mSamplesWritten == 0 && !_mStartedDebug){
                    _mStartTime = DateTime.Now;
                    _mStartedDebug = true;
                }
                TimeSpan dur = DateTime.Now - _mStartTime;
                if(_mStartedDebug && dur.TotalSeconds > 5){
                    _mSamplesWritten += fillBuffer.Length / 4;
                    AFSLogging.Write( 2, "{0} samples written in {1} seconds: {2} rate", _mSamplesWritten, dur.TotalSeconds - 5, _mSamplesWritten / (dur.TotalSeconds - 5));
                }
            }
            catch (NoDriverException dre)
            {
                AFSLogging.Write(2, "Driver problem while filling buffer {0}", dre);
                // Playback stops; the loop goes on until a reset or close ends it (Stop, which
                // waits for that, is not called on this thread).
                StopPlay();
            }
            catch (Exception e)
            {
                AFSLogging.Write(2, "Exception while filling buffer {0}", e);
                StopPlay();
            }
        }

        void AudioRunThread()
        {
            bool stillGoing = true;

            dsoundBuffer.Play(0, BufferPlayFlags.Looping);
            try
            {
                // A reset ends the loop without signalling mStopEvent, so any caller waiting in
                // Stop keeps waiting.
                while (stillGoing && (!mShouldReset))
                {
                    try
                    {
                        // This paces refills at 200 ms, the same as the fill length, and throws
                        // SyncClosedException on close.
                        mCloseSignaler.WaitForTimeout((int)(1000 * kFillBufferTime));

                        if (mPlaying)
                        {
                            FillBuffer();
                        }
                    }
                    catch (SyncClosedException)
                    {
                        stillGoing = false;
                    }
                }

                dsoundBuffer.Stop();

                if (!mShouldReset)
                {
                    mStopEvent.Set(); // let people calling Stop know we are shutting down
                }
            }
            catch (ThreadAbortException)
            {
            }
        }

        Device dsoundDevice;
        SecondaryBuffer dsoundBuffer;
        int mBufferBytes;
        double mBytesPerSec;
        bool mPlaying;
        ICloseSignaler mCloseSignaler;
        SymeZa.AirfoilSpeakers.SpecMeter.Meters mMeter;
        private long _mSamplesWritten;
        private bool _mStartedDebug;
        private DateTime _mStartTime = DateTime.Now;
    }
}
