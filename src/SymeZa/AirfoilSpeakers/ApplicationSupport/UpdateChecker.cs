/*
 * Checks a remote service for a newer release and offers it in an update window. The query URL is
 * built once from the bundle id and a packed version number. AutoCheckForLatest starts a request
 * only when automatic checks are enabled in settings and the check interval has passed.
 * CheckForLatest sends the request asynchronously. Its callback parses the plist reply into an
 * UpdateResult and saves the check time only when parsing succeeds. When the reply's version is
 * higher than the running assembly's, the callback shows the update window through
 * Program.Ctx.Invokable.
 */
namespace SymeZa.AirfoilSpeakers.ApplicationSupport
{
	using System;
	using System.Linq;
	using System.Net;
	using System.IO;
	using System.Reflection;
	using System.Windows.Forms;
	using System.Threading;

	using SymeZa.AirfoilSpeakers.ApplicationSupport.PList;
	using SymeZa.AirfoilSpeakers.Properties;

	/// <summary>
	/// Class to check for updates to the app.
	/// </summary>
	class UpdateChecker
	{
		private const string				updateURLFormat = "https://www.vendor.example/ping/versionCheck.cgi?format=isis&bundleid={0}&version={1:X}";
		private string						mUpdateURL;
		private string						mBundleId;

		public UpdateChecker(string bundleId, bool doCheck)
		{
			mBundleId = bundleId;
			// The {1:X} format writes the packed uint as uppercase hexadecimal, so 0x02348000
			// appears as "2348000".
			mUpdateURL = String.Format(updateURLFormat, bundleId, GetStupidVersionRepresentation());
			
			if (doCheck)
			{
				AutoCheckForLatest();
			}
		}

		public void AutoCheckForLatest()
		{
			DateTime	lastCheck = Settings.Default.LastUpdateCheck;

			int							interval = 14;
			// Any "b" anywhere in the product version shortens the interval from 14 days to 1.
			if (Application.ProductVersion.Contains("b")) {
				interval = 1;
			}

			DateTime					nextCheck = lastCheck + TimeSpan.FromDays(interval);
			bool						autoCheck = Settings.Default.AutoUpdateCheck;
			if (autoCheck && nextCheck <= DateTime.Now)
				CheckForLatest();
		}

		public void CheckForLatest()
		{
			AFSLogging.Write("Checking for latest version");
			Uri							url = new Uri(mUpdateURL);
			WebRequest					webReq = WebRequest.Create(url);
			if (webReq is HttpWebRequest)
			{
				(webReq as HttpWebRequest).UserAgent = String.Format("{0} {1} Version Checker", mBundleId, Application.ProductVersion);
			}
			// Returns at once; webReqGot runs later on another thread and receives the request
			// object as its async state.
			webReq.BeginGetResponse(webReqGot, webReq);
		}

		private void webReqGot(IAsyncResult ar)
		{
			WebRequest	webReq = (WebRequest)ar.AsyncState;
			WebResponse	webResp;
			try
			{
				webResp = webReq.EndGetResponse(ar);
			} catch (WebException e)
			{
				AFSLogging.Write("Checking for latest version failed - {0}", e);
				// The check time is not saved on failure, so the next automatic check tries again.
				return;
			}

			UpdateResult ur = UpdateResultFromWebResponse(webResp);
			// The time is saved whenever a reply parses, whether or not it offers a newer version.
			if (ur != null) {
				Settings.Default.LastUpdateCheck = DateTime.Now;
				Settings.Default.Save();
			}

			if ((ur != null) && IsVersionNewer(ur))
			{
				try 
				{
					// Waits once for five seconds if the context is not yet created and does not
					// check again.
					if (Program.Ctx.Created == false) {
						Thread.Sleep(5000);
					}

					Program.Ctx.Invokable.Invoke(new MethodInvoker(delegate 
					{
						UpdateWindow updater = new UpdateWindow(ur);
						updater.ShowDialog();
						updater.Dispose();
					}), null);
				} catch (Exception) {}
			}

			webResp.Close();
		}

		/// <summary>
		/// Any failure while reading, parsing or extracting fields yields null instead of an
		/// exception.
		/// </summary>
		private UpdateResult UpdateResultFromWebResponse(WebResponse wr)
		{
			Stream s = wr.GetResponseStream();
			StreamReader sr = null;
			try
			{
				sr = new StreamReader(s);
				PLReader r = new PLReader();
				PLElement root = r.Read(sr);
				PLDictionary bundle = GetBundleElement(root);
				UpdateResult ur = UpdateResultFromBundleDict(bundle);
				return ur;
			} catch (Exception)
			{
				return null;
			} finally
			{
				if (sr != null)
					sr.Close();
				s.Close();
			}
		}

		private PLDictionary GetBundleElement(PLElement root)
		{
			PLDictionary dict = null;
			try
			{
				// Expects a root dictionary keyed by the bundle id that holds an array whose first
				// item is a dictionary. A non-dictionary root, a missing key or a wrong type
				// throws here and returns null.
				PLArray array = (PLArray)(root as PLDictionary)[mBundleId];
				dict = (PLDictionary)array[0];
			} catch (Exception)
			{
				return null;
			}
			return dict;
		}

		/// <summary>
		/// A null dict, or a value that is not a PLString, throws here, and
		/// UpdateResultFromWebResponse turns that into null.
		/// </summary>
		private UpdateResult UpdateResultFromBundleDict(PLDictionary dict)
		{
			UpdateResult ur = new UpdateResult();

			ur.Version = (dict["displayVersion"] as PLString).String;
			ur.DownloadPage = (dict["downloadPage"] as PLString).String;
			ur.DirectDownload = (dict["directDownload"] as PLString).String;
			ur.UpdateMessage = (dict["updateMessage"] as PLString).String;

			return ur;
		}

		/// <summary>
		/// Compares against the assembly version rather than ProductVersion. An unparseable version
		/// string counts as not newer, and an equal version does not trigger an update.
		/// </summary>
		private bool IsVersionNewer(UpdateResult ur)
		{
			Version currVersion = Assembly.GetExecutingAssembly().GetName().Version;
			Version urVersion;
			try
			{
				urVersion = new Version(ur.Version);
			} catch (Exception) { return false; }

			return urVersion > currVersion;
		}

		/// <summary>
		/// Packs four 4-bit fields into the top 16 bits. For version 23.4.5, major = 2 and minor =
		/// 3, which gives 0x23458000 once alpha &lt;&lt; 8 is added.
		/// </summary>
		private uint GetStupidVersionRepresentation()
		{
			Version v = Assembly.GetExecutingAssembly().GetName().Version;

			uint	major = (uint)v.Major / 10;
			uint	minor = (uint)v.Major - (major * 10);
			uint	dot = (uint)v.Minor;
			uint	revision = (uint)v.Build;
			uint	alpha = 128;
			uint	beta = 0;

			major &= 0xF;
			minor &= 0xF;
			dot &= 0xF;
			revision &= 0xF;
			
			uint	version = (uint)(major << 28);
			version += (uint)(minor << 24);
			version += (uint)(dot << 20);
			version += (uint)(revision << 16);
			version += (uint)(alpha << 8);
			version += (uint)(beta);

			return version;
		}
	}
}
