/*
 * Parses an RTSP request from its text lines. The first line gives the method and URI, and later
 * lines of the form "Name: value" become headers.
 */
using System;
using System.Collections.Generic;

namespace AirfoilServer.AirTunes.RTSP {
	class AFSRTSPRequest {
		string mMethod;
		string mURI;
		IDictionary<string, string> mHeaders;
		string mBody;

		public AFSRTSPRequest(IList<string> lines) {
			if (lines == null || lines.Count < 1) {
				throw new ApplicationException("Not enough lines for RTSP request");
			}
			string firstline = lines[0];
			string[] parts = firstline.Split(new char[] { ' ' });
			if (parts.Length < 2) {
				throw new ApplicationException("invalid RTSP request");
			}
			Dictionary<string, string> hdrs = new Dictionary<string, string>();
			// Lines without ": " are skipped. A repeated header name makes Dictionary.Add throw,
			// and lookups are case-sensitive.
			for (int i = 1; i < lines.Count; i++) {
				string line = lines[i];

				int pos = line.IndexOf(": ");
				if (pos >= 0) {
					string hdr = line.Substring(0, pos);
					string val = line.Substring(pos + 2);
					hdrs.Add(hdr, val);
				}
			}

			this.mMethod = parts[0];
			this.mURI = parts[1];
			this.mHeaders = hdrs;
		}

		/// <summary>
		/// Keeps the given dictionary itself, so later changes to it show through.
		/// </summary>
		public AFSRTSPRequest(string method, string URI, IDictionary<string, string> headers) {
			this.mMethod = method;
			this.mURI = URI;
			this.mHeaders = headers;
		}

		public string Method {
			get {
				return mMethod;
			}
		}

		public string URI {
			get {
				return mURI;
			}
		}

		/// <summary>
		/// Returns null rather than throwing when the header is absent.
		/// </summary>
		public string GetHeaderValue(string key) {
			try {
				return mHeaders[key];
			} catch (KeyNotFoundException) {
				return null;
			}
		}

		/// <summary>
		/// Not filled by the line parser; callers set it separately.
		/// </summary>
		public string Body {
			get {
				return mBody;
			}
			set {
				mBody = value;
			}
		}
	}
}
