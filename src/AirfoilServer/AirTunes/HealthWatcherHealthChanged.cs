/*
 * Callback signature for reporting a health watcher whose health changed.
 */
namespace AirfoilServer.AirTunes {
	internal delegate void HealthWatcherHealthChanged(AFSConnectionHealthWatcher connectionHealth);
}
