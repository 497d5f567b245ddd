using System;

namespace AirfoilServer.AirTunes.RTP {
	/// <summary>
	/// An NTP time: whole seconds since 1900 and a 32-bit binary fraction of a second.
	/// </summary>
	struct RTPTimeField {
		public uint Integer;
		public uint Fraction;

		public RTPTimeField(TimeSpan time) {
			Integer = (uint)(time.Ticks / TimeSpan.TicksPerSecond);
			Fraction = (uint)((ulong)(time.Ticks % TimeSpan.TicksPerSecond << 32) / TimeSpan.TicksPerSecond);
		}

		public TimeSpan Time {
			get {
				return new TimeSpan(Integer * TimeSpan.TicksPerSecond + (long)(((ulong)Fraction * TimeSpan.TicksPerSecond) >> 32));
			}
		}
	}

	/// <summary>
	/// The local clock on the NTP scale that RTPTimeField uses.
	/// </summary>
	static class RTPTiming {
		static readonly DateTime kEpoch = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);

		public static TimeSpan Now {
			get { return DateTime.UtcNow - kEpoch; }
		}
	}
}
