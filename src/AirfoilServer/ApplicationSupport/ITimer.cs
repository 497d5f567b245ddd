/*
 * Timer abstraction with a tick event, start and stop, interval and enabled state, disposable.
 */
using System;
using System.Timers;

namespace AirfoilServer.ApplicationSupport {
	public interface ITimer : IDisposable {
		event EventHandler Tick;
		void Start();
		void Stop();
		int Interval { get; set; }
		bool Enabled { get; set; }
	}
}
