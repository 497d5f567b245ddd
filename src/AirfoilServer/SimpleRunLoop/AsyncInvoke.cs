/*
 * Message types for a run loop: an abstract base, a wrapper that runs an AsyncInvoke, a message
 * carrying a Timer with a delayed-change flag, and a data-free quit message.
 */
namespace AirfoilServer.SimpleRunLoop
{
	public abstract class Message
	{
		protected Message()
		{
		}
	}
	
	internal sealed class InvokableMessage : Message
	{
		private AsyncInvoke mAsyncInvoke;

		public InvokableMessage(AsyncInvoke ai)
		{
			mAsyncInvoke = ai;
		}
		
		public void Run(bool sync)
		{
			// The sync flag is passed straight to AsyncInvoke.Run.
			mAsyncInvoke.Run(sync);
		}
	}

	internal sealed class TimerChangeMessage : Message
	{
		private Timer mTimer;
		private bool mDelayedChange;

		public TimerChangeMessage(Timer t, bool delayedChange)
		{
			mTimer = t;
			mDelayedChange = delayedChange;
		}

		public Timer Timer
		{
			get 
			{
				return mTimer;
			}
		}

		public bool DelayedChange
		{
			get 
			{
				return mDelayedChange;
			}
		}
	}
	
	internal sealed class QuitMessage : Message
	{
		public QuitMessage()
		{
		}
	}
}
