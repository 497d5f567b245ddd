/*
 * What the host application provides: an invoke target, a timer factory and a created flag.
 */
using AirfoilServer.ApplicationSupport;

namespace AirfoilServer {
	interface IAFSApplicationContext {
		System.ComponentModel.ISynchronizeInvoke Invokable { get; }
		ITimer CreateTimer();
		bool Created { get; }
	}
}
