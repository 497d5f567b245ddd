/*
 * Holds the four strings read from an update reply and formats them one per line, separated by
 * CRLF.
 */
namespace SymeZa.AirfoilSpeakers.ApplicationSupport
{
	using System;

	class UpdateResult
	{
		public string Version;
		public string DownloadPage;
		public string DirectDownload;
		public string UpdateMessage;

		public override string ToString()
		{
			return String.Format("{0}\r\n{1}\r\n{2}\r\n{3}", Version, DownloadPage, DirectDownload, UpdateMessage);
		}
	}
}
