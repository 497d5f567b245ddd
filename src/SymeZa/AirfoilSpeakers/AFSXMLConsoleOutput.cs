/*
 * Turns console events into small XML elements (status, volume, audiosource, trackinfo) and
 * renders each through an XSLT stylesheet, printing the raw XML instead when no stylesheet was
 * loaded or rendering fails. The rendered text may begin with a "{{Color}}" prefix that selects
 * the console foreground color for the rest of it. It remembers the last source, track and volume
 * so only changes are written, and ClearMemory forgets them.
 */
using System;
using System.IO;
using System.Reflection;
using System.Collections.Generic;
using System.Net;
using System.Xml.Linq;
using System.Xml.XPath;
using System.Xml.Xsl;

namespace SymeZa.AirfoilSpeakers
{
	internal class AFSXMLConsoleOutput : IAFSConsoleOutput {
		
		/// <summary>
		/// Stylesheet used to turn the XML messages into console output
	    /// </summary>
		private XslCompiledTransform _xslStylesheet;
		private Dictionary<string,string> _config;

		/// <summary>
		/// Last values written out
		/// </summary>
		private float _lastVolume = 0.0f;
		private string _lastTrackInfo = "";
		private string _lastSource = "";
		
	    /// <summary>
		/// Initializes a new instance of the <see cref="SymeZa.AirfoilSpeakers.AFSXMLConsoleOutput"/> class.
		/// Loads an XSL file to use as a basis for the console output
		/// </summary>
		/// <param name='config'>
		/// Configuration.
		/// </param>
		internal AFSXMLConsoleOutput (Dictionary<string,string> config)
		{
			_config = config;
			
			try {
				// Load our style sheet
				_xslStylesheet = new XslCompiledTransform ();
				
				// assemblyDir/Outputstyles/Human.xslt
				string assemblyLocation = Assembly.GetEntryAssembly ().Location;
				// The default is OutputStyles/Human.xslt beside the entry assembly; a StyleSheet
				// config path, taken relative to that same directory, replaces it only if the file
				// exists.
				string xsltFile = System.IO.Path.Combine (System.IO.Path.GetDirectoryName (assemblyLocation), "OutputStyles","Human.xslt");
				if (_config.ContainsKey ("StyleSheet")) {
					string userSelectedStyle = System.IO.Path.Combine (System.IO.Path.GetDirectoryName (assemblyLocation), config ["StyleSheet"]);
					if (File.Exists (userSelectedStyle)) {
						xsltFile = userSelectedStyle;
					} 
				}
				_xslStylesheet.Load (xsltFile);
			} catch (Exception e) {
				// Any load failure leaves the stylesheet null, which makes OutputXML print raw
				// XML.
				Logger.Write ("Exception loading stylesheet: {0}", e);
				_xslStylesheet = null;
			}
		}
		
		#region Helpers
		#region IAFSConsoleOutput implementation

		public void OutputStatusMessage (string msg) {
			XElement output = new XElement ("status", msg);
			OutputXML (output);
		}
		
		public void OutputVolumeMessage (float volume) {
			if(_lastVolume != volume) {
				_lastVolume = volume;
				// A volume of 0.374 is written as "37". The comparison is exact and _lastVolume
				// starts at 0, so a first report of 0 prints nothing.
				string vol = System.Math.Round((double)(volume * 100), 0).ToString ();
				XElement output = new XElement ("volume", vol);
				OutputXML (output);
			}
		}
		
		public void OutputMetadataMessage (Dictionary<string,string> metadata, string peerName) {
			XElement output;
			
			if (metadata.ContainsKey ("source") && (!String.IsNullOrEmpty (metadata["source"]))) {
				if (!(metadata["source"].Equals(_lastSource))) {
					_lastSource = metadata["source"];
					// A new source clears the remembered track so the current track is written
					// again after the source element.
					_lastTrackInfo = "";
					XElement newsession = new XElement ("audiosource", peerName);
					newsession.SetAttributeValue ("app", _lastSource);
					OutputXML (newsession);
				}
			}
			
			output = new XElement ("trackinfo");
		
			
			if (metadata.ContainsKey ("title") && (!String.IsNullOrEmpty (metadata ["title"]))) {
				output.Add (new XElement ("title", metadata ["title"]));
			}
			
			if (metadata.ContainsKey ("artist") && (!String.IsNullOrEmpty (metadata ["artist"]))) {
				output.Add (new XElement ("artist", metadata ["artist"]));
			}
			
			
			if (metadata.ContainsKey ("album") && (!String.IsNullOrEmpty (metadata ["album"]))) {
				output.Add (new XElement ("album", metadata ["album"]));
			}
			
			// The comparison uses the serialized XML; an empty trackinfo element is written once
			// when no fields are present.
			if (!_lastTrackInfo.Equals (output.ToString ())) {
				_lastTrackInfo = output.ToString ();
				OutputXML (output);
			}
		}

		#endregion

		/// <summary>
		/// Outputs the XML.
		/// </summary>
		/// <param name='theXML'>
		/// The XML.
		/// </param>
		private void OutputXML (XElement theXML) {
			if (_xslStylesheet == null) {
				Console.WriteLine (theXML.ToString ());
			} else {
				MemoryStream ms = new MemoryStream ();
				_xslStylesheet.Transform (theXML.CreateNavigator (), null, ms);
				ms.Position = 0;
				StreamReader reader = new StreamReader (ms);
				string thingy = reader.ReadToEnd ();
				try {
					// For the text "{{Green}}Ready" the color is Green, and "Ready" is
					// HTML-decoded and written. Without a closing "}}", IndexOf returns -1,
					// Substring throws, and the catch prints the raw XML instead.
					if (thingy.StartsWith ("{{")) {
						int colorEnd = thingy.IndexOf ("}}");
						string colorCode = thingy.Substring (2, colorEnd - 2);
						ConsoleColor colorVal = StringToConsoleColor (colorCode);
						Console.ForegroundColor = colorVal;
						string output = thingy.Substring (colorEnd + 2);
						Console.Write(WebUtility.HtmlDecode (output));
						Console.ResetColor ();
					} else {
						Console.Write (thingy);
					}
				} catch (Exception) {
					Console.WriteLine (theXML.ToString ());
				}
			}
		}
		
		#endregion
		
		private ConsoleColor StringToConsoleColor (string theCode) {
			try {
				// Enum.Parse is case-sensitive and also accepts numeric strings; anything else
				// falls back to White.
				return (ConsoleColor)Enum.Parse (typeof (ConsoleColor), theCode);
			} catch (Exception) {
				return ConsoleColor.White;
			}
		}
		
		public void ClearMemory () {
			_lastSource = "";
			_lastTrackInfo = "";
			_lastVolume = 0.0f;
		}

	}
}
