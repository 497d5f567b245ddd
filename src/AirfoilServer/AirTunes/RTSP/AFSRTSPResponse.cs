/*
 * Formats an RTSP response as UTF-8 bytes: the status line, each header in the dictionary's
 * enumeration order, a Content-Length header only when the body is non-empty, a blank line and
 * then the body. Headers may be null, in which case only the status line and any Content-Length
 * are written.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace AirfoilServer.AirTunes.RTSP
{
	class AFSRTSPResponse
	{
		private int mStatusCode;
		private string mReasonPhrase;
		private IDictionary<string, string> mHeaders;
		private string mBody;

		public AFSRTSPResponse(int statusCode, string reasonPhrase, IDictionary<string, string> headers, string body)
		{
			mStatusCode = statusCode;
			mReasonPhrase = reasonPhrase;
			mHeaders = headers;
			mBody = body;
		}
		
		public byte[] Data
		{
			get
			{
				string str = String.Format("RTSP/1.0 {0} {1}\r\n", mStatusCode, mReasonPhrase);
                if (mHeaders != null)
                {
                    foreach (KeyValuePair<string, string> header in mHeaders)
                    {
                        str += String.Format("{0}: {1}\r\n", header.Key, header.Value);
                    }
                }
                
				if (mBody != null && mBody.Length > 0)
				{
					str += String.Format("Content-Length: {0}\r\n", mBody.Length);
				}
				// An empty line ends the headers, with or without a body.
                str += "\r\n";
				// A null body concatenates as an empty string, so the response ends at the blank
				// line.
				str += mBody;
				return Encoding.UTF8.GetBytes(str);
			}
		}
		
		public string ReasonPhrase
		{
			get
			{
				return this.mReasonPhrase;
			}
		}
	}
}
