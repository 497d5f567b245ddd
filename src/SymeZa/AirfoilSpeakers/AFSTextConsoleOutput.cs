/*
 * Writes connection and track changes to the console as colored plain-text lines, printing only
 * when the source or the composed track line differs from the last one written. The last values
 * live in fields that ClearMemory resets, so the next connection prints again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SymeZa.AirfoilSpeakers
{
	
	internal class AFSTextConsoleOutput : IAFSConsoleOutput
	{
		private float _lastVolume = 0.0f;
		private string _lastTrackInfo = "";
		private string _lastSource = "";
		
		internal AFSTextConsoleOutput ()
		{
		}

		public void OutputStatusMessage (string msg)
		{
			Console.ForegroundColor = ConsoleColor.Blue;
			Console.WriteLine (msg);
		}

		public void OutputVolumeMessage (float volume)
		{
			// Volume is only recorded; nothing is printed for it.
			if (_lastVolume != volume) {
				_lastVolume = volume;
			}
		}

		public void OutputMetadataMessage (Dictionary<string,string> metadata, string peerName)
		{
			if (metadata.ContainsKey ("source") && (!String.IsNullOrEmpty (metadata["source"]))) {
				if (!(metadata["source"].Equals (_lastSource))) {
					Console.ForegroundColor = ConsoleColor.Magenta;
					_lastSource = metadata["source"];
					// Resetting the track line on a new source makes the same track print again
					// under it.
					_lastTrackInfo = "";
					Console.WriteLine ("\nNow receiving {0} audio from Airfoil running on {1}.", _lastSource, peerName);
				}
			}
			
			StringBuilder sb = new StringBuilder ();
			
			if (metadata.ContainsKey ("title") && (!String.IsNullOrEmpty (metadata["title"]))) {
				sb.Append ("\nNow playing ");
				sb.Append (metadata["title"]);
			}
			
			if (metadata.ContainsKey ("artist") && (!String.IsNullOrEmpty (metadata["artist"]))) {
				sb.Append (" by ");
				sb.Append (metadata["artist"]);
			}
			
			
			if (metadata.ContainsKey ("album") && (!String.IsNullOrEmpty (metadata["album"]))) {
				sb.Append (" from ");
				sb.Append (metadata["album"]);
			}
			
			if (sb.Length > 0) {
				// With every field set this builds "\nNow playing T by A from B."; with only an
				// artist it yields " by A.".
				sb.Append (".");
			}
			
			String newTrackInfo = sb.ToString ();
			
			if (newTrackInfo.Equals (_lastTrackInfo) || String.IsNullOrEmpty (newTrackInfo)) {
				return;
			} else {
				_lastTrackInfo = newTrackInfo;
				Console.ForegroundColor = ConsoleColor.Gray;
				Console.WriteLine (newTrackInfo);
			}
		}
		
		public void ClearMemory () {
			_lastSource = "";
			_lastTrackInfo = "";
			_lastVolume = 0.0f;
		}
	}
}
