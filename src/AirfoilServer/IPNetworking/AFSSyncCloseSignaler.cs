/*
 * Lets blocking waits be cut short by a close signal. SignalClose sets a manual-reset event that
 * stays set, so that wait and every later wait throw AFSSyncClosedException. WaitOnAsyncResult
 * returns once an async operation completes, and WaitForTimeout returns after the timeout unless
 * close comes first.
 */
using System;
using System.Threading;

namespace AirfoilServer.IPNetworking
{
	class AFSSyncClosedException : System.ApplicationException
	{
		public AFSSyncClosedException()
		{
		}
	}

	class AFSSyncCloseSignaler
	{
		private EventWaitHandle mStoppingEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
		
		public AFSSyncCloseSignaler()
		{
		}
		
		public void WaitOnAsyncResult(IAsyncResult ar)
		{
			WaitHandle[] events = { this.mStoppingEvent, ar.AsyncWaitHandle };
			int result = WaitHandle.WaitAny(events);
			// The stopping event is index 0, and WaitAny reports the lowest signaled index, so
			// close wins when both handles are set.
			if (result == 0)
			{
				throw new AFSSyncClosedException();
			}
		}
		
		public void WaitForTimeout(int milliseconds)
		{
			EventWaitHandle[] events = new EventWaitHandle[] { this.mStoppingEvent };
			// On timeout WaitAny returns WaitHandle.WaitTimeout rather than 0, so the method
			// returns normally.
			int result = WaitHandle.WaitAny(events, milliseconds, true);
			if (result == 0)
			{
				throw new AFSSyncClosedException();
			}
		}
		
		public void SignalClose()
		{
			this.mStoppingEvent.Set();
		}
		
		/// <summary>
		/// Empty callback for BeginRead; callers wait on the AsyncWaitHandle instead.
		/// </summary>
		public static void NothingAsyncCb(IAsyncResult ar)
		{
		}
	}
}
