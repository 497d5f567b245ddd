/*
 * Asks a remote version-check service about one bundle id and shows an UpdateWindow when the reply
 * names a higher version than the running assembly. An automatic check runs only when it is
 * enabled in settings and fifteen days have passed since the last successful lookup. The request
 * is asynchronous. Its callback parses the plist reply into an UpdateResult, saves the check time,
 * compares versions and runs the dialog through Program.Ctx.
 */
using System;
using System.Net;
using AirfoilServer.ApplicationSupport.PList;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Threading;
using AirfoilServer.Properties;

namespace AirfoilServer.ApplicationSupport
{
    /// <summary>
    /// Holds the four strings read from the reply's bundle dictionary; ToString puts each one on
    /// its own CRLF-separated line.
    /// </summary>
    class UpdateResult
    {
        public string Version;
        public string DownloadPage;
        public string DirectDownload;
        public string UpdateMessage;

        public override string ToString()
        {
            return string.Format("{0}\r\n{1}\r\n{2}\r\n{3}", Version, DownloadPage, DirectDownload, UpdateMessage);
        }
    }

    class UpdateChecker
    {
        private const string updateURLFormat = "https://www.symeza.net/ping/versionCheck.cgi?format=isis&bundleid={0}";
        private string mUpdateURL;
        private string mBundleId;

        public UpdateChecker(string bundleId, bool doCheck)
        {
            mBundleId = bundleId;
            mUpdateURL = string.Format(updateURLFormat, bundleId);

            if (doCheck)
            {
                AutoCheckForLatest();
            }
        }

        public void AutoCheckForLatest()
        {
            DateTime lastCheck = AirfoilServer.Properties.Settings.Default.LastUpdateCheck;
            // Example: a last success at noon on day 1 makes the next check due at noon on day 16.
            DateTime nextCheck = lastCheck + TimeSpan.FromDays(15);
            bool autoCheck = AirfoilServer.Properties.Settings.Default.AutoUpdateCheck;
            if (autoCheck && nextCheck <= DateTime.Now)
            {
                CheckForLatest();
            }
        }

        public void CheckForLatest()
        {
            AFSLogging.Write("Checking for latest version");

            Uri u = new Uri(mUpdateURL);
            WebRequest req = HttpWebRequest.Create(u);
            // This returns immediately, and webReqGot runs later on a thread-pool thread with the
            // request passed back as AsyncState.
            req.BeginGetResponse(webReqGot, req);
        }

        private void webReqGot(IAsyncResult ar)
        {
            WebRequest req = (WebRequest)ar.AsyncState;
            WebResponse rsp;
            try
            {
                rsp = req.EndGetResponse(ar);
            }
            catch (WebException e)
            {
                AFSLogging.Write("Checking for latest version failed - {0}", e);
                return;
            }
            UpdateResult ur = UpdateResultFromWebResponse(rsp);

            // save current time only if the lookup succeeded
            if (ur != null)
            {
                // Because the time is skipped on failure, an unreachable server or a malformed
                // reply is retried at the next automatic check instead of waiting fifteen days.
                Settings.Default.LastUpdateCheck = DateTime.Now;
                Settings.Default.Save();
            }

            if (ur != null && IsVersionNewer(ur))
            {
                try
                {
                    if (!Program.Ctx.Created)
                    {
                        Thread.Sleep(5000);  // sleep 5s
                    }
                    // The dialog is created, shown modally and disposed inside the delegate given
                    // to Program.Ctx.Invokable; any exception here is swallowed, so the response
                    // is still closed.
                    Program.Ctx.Invokable.Invoke((MethodInvoker)delegate
                    {
                        UpdateWindow window = new UpdateWindow(ur);
                        window.ShowDialog();
                        window.Dispose();
                    }, null);
                }
                catch (Exception)
                {
                    // ignore
                }
            }
            rsp.Close();
        }

        /// <summary>
        /// Returns null for any read, parse or lookup failure, including a null bundle from
        /// GetBundleElement, which makes UpdateResultFromBundleDict throw inside this try.
        /// </summary>
        private UpdateResult UpdateResultFromWebResponse(WebResponse wr)
        {
            Stream r = wr.GetResponseStream();
            StreamReader sr = null;
            try
            {
                sr = new StreamReader(r);
                PLReader reader = new PLReader();
                PLElement root = reader.Read(sr);
                PLDictionary bundle = GetBundleElement(root);
                return UpdateResultFromBundleDict(bundle);
            }
            catch (Exception)
            {
                return null;
            }
            finally
            {
                if (sr != null)
                {
                    sr.Close();
                }
                r.Close();
            }
        }

        /// <summary>
        /// Expects the root to be a dictionary whose entry under the bundle id is an array, and
        /// takes its first element; any cast or lookup failure yields null.
        /// </summary>
        private PLDictionary GetBundleElement(PLElement root)
        {
            try
            {
                PLDictionary unwrapped = (PLDictionary)root;
                PLArray arr = (PLArray)unwrapped[mBundleId];
                return (PLDictionary)arr[0];
            }
            catch (Exception)
            {
                return null;
            }
        }

        private UpdateResult UpdateResultFromBundleDict(PLDictionary dict)
        {
            UpdateResult ret = new UpdateResult();
            // A missing or non-string entry throws here, and the caller turns that into a null
            // result.
            ret.Version = ((PLString)dict["displayVersion"]).String;
            ret.DownloadPage = ((PLString)dict["downloadPage"]).String;
            ret.DirectDownload = ((PLString)dict["directDownload"]).String;
            ret.UpdateMessage = ((PLString)dict["updateMessage"]).String;
            return ret;
        }

        private bool IsVersionNewer(UpdateResult ur)
        {
            Version ourVersion = Assembly.GetExecutingAssembly().GetName().Version;
            Version theirVersion;
            try
            {
                theirVersion = new Version(ur.Version);
            }
            catch (Exception)
            {
                return false;
            }
            return theirVersion > ourVersion;
        }
    }
}
