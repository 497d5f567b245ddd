/*
 * Draws a full-screen curses status view: a titled frame holding either a centered waiting message
 * or the peer, source and track labels plus a dash-and-X volume bar. Every output call stores its
 * data in fields and then rebuilds the whole frame through DrawUI, which clears the frame's
 * children and re-adds fresh labels, so only the fields persist between draws. CursesLoop runs on
 * each curses loop iteration, polls the terminal size and rebuilds on a change, otherwise only
 * repainting.
 */
using System;
using System.Collections.Generic;
using Mono.Terminal;

namespace SymeZa.AirfoilSpeakers {
	
	internal class AFSNCursesConsoleOutput : IAFSConsoleOutput {
		
		private Frame _mainFrame;
		private int _lines;
		private int _cols;
		private int _colorFrame;
		private int _colorTrack;
		private int _colorInfo;
		private int _colorVolume;
		private int _colorSource;
		private Dictionary <string,string> _currentMetaData;
		private float _currentVolume;
		private string _peerName = null;		// Will be null when no connection
		
		internal AFSNCursesConsoleOutput ()
		{
			Unix.Terminal.Curses.timeout (125);
			Application.Init (false);
			_colorFrame = Application.MakeColor ((short)7,(short)0);
			_colorTrack = Application.MakeColor ((short)4,(short)0);
			_colorInfo = Application.MakeColor ((short)2,(short)0);
			_colorVolume = Application.MakeColor ((short)6,(short)0);
			_colorSource = Application.MakeColor ((short)7,(short)0);
			
			// The size is cached so CursesLoop can detect a resize by comparing the current size
			// against these values.
			_lines = Unix.Terminal.Curses.Lines;
			_cols = Unix.Terminal.Curses.Cols;
			
			DrawUI ();
			// The iteration handler is attached before Run so resize polling is in place from the
			// first loop pass.
			Application.Iteration += CursesLoop;
			Application.Run (_mainFrame);
		}
		
		#region "Private Methods (Drawing)"
		
		private void DrawUI() {
			DrawMainFrame ();
			if (_peerName != null) {
				DrawTrackInfo ();
				DrawConnectionInfo ();
				DrawVolumeInfo ();
			} else {
				DrawConnectMessage();
			}
			_mainFrame.PositionCursor ();
			_mainFrame.Redraw ();
		}
		
		private void DrawConnectMessage() {
			string message = "Send audio to Airfoil Speakers with Airfoil, iTunes, or iOS devices.";
			// Centers the text: on an 80x24 terminal a 60-character message lands at column
			// (80-60-3)/2 = 8, row (24-4)/2 = 10.
			Label _trackInfo = new Label ((_cols - message.Length - 3) / 2, (_lines - 4) / 2, message);
			_trackInfo.Color = _colorInfo | (int)Unix.Terminal.Curses.Attribute.Bold;
			_mainFrame.Add (_trackInfo);
		}
		
		private void DrawTrackInfo() {
			string trackInfo = "";
			string sourceInfo = "";
			
			// Get this into a string
			if (_currentMetaData != null) {
				if (_currentMetaData.ContainsKey ("title")) {
					trackInfo = _currentMetaData ["title"];
				}
				if (_currentMetaData.ContainsKey ("artist")) {
					// Appends the artist after the title; with no title the result starts with the
					// separator, e.g. " - Artist".
					trackInfo = String.Format ("{0} - {1}", trackInfo, _currentMetaData ["artist"]);
				}
				if (_currentMetaData.ContainsKey ("source")) {
					sourceInfo= _currentMetaData ["source"];
				}
			}
			Label _sourceInfo = new Label (4, 2, sourceInfo);
			Label _trackInfo = new Label (4, 3, trackInfo);
			_sourceInfo.Color = _colorSource | (int)Unix.Terminal.Curses.Attribute.Bold;
			_trackInfo.Color = _colorTrack | (int)Unix.Terminal.Curses.Attribute.Bold;
			_mainFrame.Add (_sourceInfo);
			_mainFrame.Add (_trackInfo);
		}
		
		private void DrawVolumeInfo () {
			// Maps a volume from 0 to 1 onto ten steps using Math.Round's round-half-to-even: 0.37
			// gives 4 and 0.25 gives 2. The dash counts vol and 10-vol are both non-negative only
			// for volumes in that range.
			int vol = (int)System.Math.Round((double)(_currentVolume * 10), 0);
			string theVol = string.Format ("Volume: [{0}X{1}]", new string ('-',vol), new string ('-', 10-vol));
			Label _volumeLevel = new Label (3, 6, theVol);
			_volumeLevel.Color = _colorVolume | (int)Unix.Terminal.Curses.Attribute.Bold;
			_mainFrame.Add (_volumeLevel);
		}
		
		private void DrawConnectionInfo () {
			string theInfo = String.Format ("Connected to: {0}", _peerName);
			Label _connectionInfo = new Label (3, 1, theInfo);
			_connectionInfo.Color = _colorInfo | (int)Unix.Terminal.Curses.Attribute.Bold;
			_mainFrame.Add (_connectionInfo);
		}
		
		private void DrawMainFrame() {
			// The first call creates the frame at full terminal size and sets the default color;
			// later calls resize it and drop all earlier labels so redraws do not stack.
			if (_mainFrame == null) {
				Application.ColorNormal = _colorFrame;
				_mainFrame = new Frame (0, 0, _cols, _lines, "Airfoil Speakers");
			} else {
				_mainFrame.h = _lines;
				_mainFrame.w = _cols;
				_mainFrame.RemoveAll ();
				_mainFrame.Redraw ();
			}
		}
		#endregion
		
		private void CursesLoop(object sender, EventArgs e) {
			int currLines = Unix.Terminal.Curses.Lines;
			int currCols = Unix.Terminal.Curses.Cols;
			
			if (_lines != currLines || _cols != currCols) {
				_lines = currLines;
				_cols = currCols;
				DrawUI ();
			} else {
				_mainFrame.Redraw ();
			}
		}
		
		#region IAFSConsoleOutput implementation

		/// <summary>
		/// The message text is not shown; the call only redraws.
		/// </summary>
		public void OutputStatusMessage (string msg) {
			DrawUI ();
		}

		public void OutputVolumeMessage (float volume) {
			_currentVolume = volume;
			DrawUI ();
		}
		
		public void OutputMetadataMessage (Dictionary<string,string> metadata, string peerName) {
			_currentMetaData = metadata;
			_peerName = peerName;
			DrawUI ();
		}
		
		public void ClearMemory () {
			_peerName = null;		// Will draw the 'connect' message 
			_currentMetaData = null;
			_currentVolume = 0.0f;
			DrawUI ();
		}
		#endregion
	}
}
