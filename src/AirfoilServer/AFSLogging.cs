using System;

namespace AirfoilServer {
	/// <summary>
	/// Writes a line to the console when its level is at or below the enabled level; Write without
	/// a level is level 1, so with the enabled level 0 only level 0 lines are written.
	/// </summary>
	static class AFSLogging {
		static int mLevel = 0;

		public static void Enable(int level) {
			mLevel = level;
		}

		public static void Write(string format, params object[] args) {
			Write(1, format, args);
		}

		public static void Write(int level, string format, params object[] args) {
			if (level > mLevel) {
				return;
			}
			Console.WriteLine(format, args);
		}
	}
}
