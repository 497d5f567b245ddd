// Stand-in for Microsoft.DirectX.DirectSound (Managed DirectX): a sound device is not rebuilt here.
// There is one default device; a secondary buffer is a ring whose play cursor moves with the clock
// at the format's byte rate while it plays. What the cursor passes is what "plays": it is scaled by
// the buffer's Volume and, when the environment variable DSOUND_CAPTURE names a file, appended to
// that file as a PCM WAV whose header is kept right after every append.
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace Microsoft.DirectX.DirectSound {
	public enum CooperativeLevel { Priority = 2 }

	public enum WaveFormatTag { Pcm = 1 }

	public enum LockFlag { None = 0 }

	public enum BufferPlayFlags { Looping = 1 }

	public struct DeviceInformation {
		public string Description;
		public Guid DriverGuid;
	}

	/// <summary>
	/// The one default device.
	/// </summary>
	public class DevicesCollection : IEnumerable {
		public IEnumerator GetEnumerator() {
			DeviceInformation info = new DeviceInformation();
			info.Description = "Default sound device (stand-in)";
			yield return info;
		}
	}

	public class Device : IDisposable {
		public Device() {
		}

		public Device(Guid driverGuid) {
		}

		public string Caps {
			get { return "software buffers, 16-bit stereo PCM"; }
		}

		public string SpeakerConfig {
			get { return "Stereo"; }
		}

		public void SetCooperativeLevel(Control owner, CooperativeLevel level) {
		}

		public void Dispose() {
		}
	}

	public struct WaveFormat {
		public WaveFormatTag FormatTag;
		public short Channels;
		public int SamplesPerSecond;
		public int AverageBytesPerSecond;
		public short BlockAlign;
		public short BitsPerSample;
	}

	public class BufferDescription {
		public WaveFormat Format;
		public bool ControlVolume;
		public bool GlobalFocus;
		public bool ControlPositionNotify;
		public bool LocateInSoftware;
		public int BufferBytes;

		public BufferDescription(WaveFormat format) {
			Format = format;
		}
	}

	/// <summary>
	/// The write cursor leads the play cursor by 10 ms in whole blocks. A thread moves the play
	/// cursor every 10 ms while the buffer plays; every call moves it to the present first.
	/// </summary>
	public class SecondaryBuffer {
		object mLock = new object();
		byte[] mRing;
		WaveFormat mFormat;
		int mWriteLead;
		int mVolume = 0;
		bool mPlaying;
		int mPlayPos;
		Stopwatch mClock = new Stopwatch();
		long mBytesPassed;

		public SecondaryBuffer(BufferDescription description, Device device) {
			mRing = new byte[description.BufferBytes];
			mFormat = description.Format;
			mWriteLead = mFormat.AverageBytesPerSecond / 100 / mFormat.BlockAlign * mFormat.BlockAlign;
		}

		/// <summary>
		/// Hundredths of a decibel, -10000 to 0.
		/// </summary>
		public int Volume {
			get { return mVolume; }
			set {
				lock (mLock) {
					Advance();
					mVolume = value;
				}
			}
		}

		public void Write(int position, byte[] data, LockFlag flags) {
			lock (mLock) {
				Advance();
				int first = Math.Min(data.Length, mRing.Length - position);
				Array.Copy(data, 0, mRing, position, first);
				Array.Copy(data, first, mRing, 0, data.Length - first);
			}
		}

		public void GetCurrentPosition(out int currentPlayPosition, out int currentWritePosition) {
			lock (mLock) {
				Advance();
				currentPlayPosition = mPlayPos;
				currentWritePosition = (mPlayPos + (mPlaying ? mWriteLead : 0)) % mRing.Length;
			}
		}

		/// <summary>
		/// Plays from where the cursor stands, looping over the ring.
		/// </summary>
		public void Play(int priority, BufferPlayFlags flags) {
			lock (mLock) {
				if (mPlaying) {
					return;
				}
				Capture.Begin(mFormat);
				mPlaying = true;
				mBytesPassed = 0;
				mClock.Restart();
			}
			Thread ticker = new Thread(delegate() {
				lock (mLock) {
					while (mPlaying) {
						Advance();
						Monitor.Wait(mLock, 10);
					}
				}
			});
			ticker.IsBackground = true;
			ticker.Start();
		}

		public void Stop() {
			lock (mLock) {
				Advance();
				mPlaying = false;
			}
		}

		/// <summary>
		/// Moves the play cursor to the present and plays the bytes it passes. Holds mLock.
		/// </summary>
		void Advance() {
			if (!mPlaying) {
				return;
			}
			long due = (long)(mClock.Elapsed.TotalSeconds * mFormat.AverageBytesPerSecond) / mFormat.BlockAlign * mFormat.BlockAlign;
			byte[] played = new byte[due - mBytesPassed];
			double gain = Math.Pow(10, mVolume / 2000.0);
			for (int i = 0; i < played.Length; i += 2) {
				double sample = Math.Round((short)(mRing[mPlayPos] | (mRing[mPlayPos + 1] << 8)) * gain);
				short scaled = (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, sample));
				played[i] = (byte)scaled;
				played[i + 1] = (byte)(scaled >> 8);
				mPlayPos = (mPlayPos + 2) % mRing.Length;
			}
			mBytesPassed = due;
			Capture.Append(played);
		}
	}

	/// <summary>
	/// The WAV file that DSOUND_CAPTURE names: made anew when the first buffer of the process
	/// starts playing; every buffer appends what it plays.
	/// </summary>
	static class Capture {
		static FileStream mFile;
		static object mLock = new object();
		static bool mBegun;

		public static void Begin(WaveFormat format) {
			lock (mLock) {
				string path = Environment.GetEnvironmentVariable("DSOUND_CAPTURE");
				if (mBegun || string.IsNullOrEmpty(path)) {
					return;
				}
				mBegun = true;
				mFile = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
				BinaryWriter header = new BinaryWriter(mFile);
				header.Write(Encoding.ASCII.GetBytes("RIFF"));
				header.Write(36);
				header.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
				header.Write(16);
				header.Write((short)format.FormatTag);
				header.Write(format.Channels);
				header.Write(format.SamplesPerSecond);
				header.Write(format.AverageBytesPerSecond);
				header.Write(format.BlockAlign);
				header.Write(format.BitsPerSample);
				header.Write(Encoding.ASCII.GetBytes("data"));
				header.Write(0);
				header.Flush();
			}
		}

		/// <summary>
		/// Appends the bytes and sets the RIFF and data sizes.
		/// </summary>
		public static void Append(byte[] played) {
			lock (mLock) {
				if (mFile == null || played.Length == 0) {
					return;
				}
				mFile.Seek(0, SeekOrigin.End);
				mFile.Write(played, 0, played.Length);
				long length = mFile.Length;
				mFile.Seek(4, SeekOrigin.Begin);
				mFile.Write(BitConverter.GetBytes((int)length - 8), 0, 4);
				mFile.Seek(40, SeekOrigin.Begin);
				mFile.Write(BitConverter.GetBytes((int)length - 44), 0, 4);
				mFile.Flush();
			}
		}
	}
}
