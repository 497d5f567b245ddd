/*
 * AsyncInvoke is an IAsyncResult for a delegate that runs later. Run calls DynamicInvoke, stores
 * the result, marks it completed and sets the wait handle. Any later Run returns the stored value
 * without invoking again.
 */
using System;
using System.Threading;

namespace AirfoilServer.SimpleRunLoop {
	// an implementation of IAsyncResult for async invokes
	class AsyncInvoke : IAsyncResult, IDisposable {
		Delegate mMethod;
		object[] mArgs;
		object mRetVal;
		ManualResetEvent mWaitHandle = new ManualResetEvent(false);
		bool mCompletedSynchronously;
		bool mCompleted;

		Message mOwnerMessage;

		bool mDisposed;

		public AsyncInvoke(Delegate method, object[] args) {
			mMethod = method;
			mArgs = args;
		}

		/// <summary>
		/// The sync flag only sets what CompletedSynchronously reports. If the delegate throws,
		/// mCompleted stays false and the handle stays unset.
		/// </summary>
		public object Run(bool sync) {
			if (mCompleted)
				return mRetVal;
			mRetVal = mMethod.DynamicInvoke(mArgs);
			mCompletedSynchronously = sync;
			mCompleted = true;
			mWaitHandle.Set();
			return mRetVal;
		}

		public object RetVal {
			get { return mRetVal; }
		}

		public Message OwnerMessage {
			get { return mOwnerMessage; }
			set { mOwnerMessage = value; }
		}

		#region IAsyncResult Members

		public object AsyncState {
			get { return null; }
		}

		public WaitHandle AsyncWaitHandle {
			get { return mWaitHandle; }
		}

		public bool CompletedSynchronously {
			get { return mCompletedSynchronously; }
		}

		public bool IsCompleted {
			get { return mCompleted; }
		}

		#endregion

		#region IDisposable Members

		/// <summary>
		/// Closes the wait handle once, and any further call does nothing.
		/// </summary>
		public void Dispose() {
			if (!mDisposed) {
				mDisposed = true;
				mWaitHandle.Close();
			}
		}

		#endregion
	}
}
