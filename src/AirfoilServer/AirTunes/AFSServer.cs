/*
 * Accepts incoming TCP connections and advertises the listening port over Bonjour with a TXT
 * record. Run subscribes to settings changes, opens the listener (preferring port 5000) and
 * schedules publication. Each accepted client becomes an AFSConnection that is kept in
 * mConnections, and its stop, status-text and health events are re-raised as server events with
 * the connection as argument. Publication is redone whenever the host name or password setting
 * changes, one second after the reload, using a string built from the chosen MAC address and the
 * host name. Stop undoes all of this and stops every live connection.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net.Sockets;
using System.Net;
using System.Threading;
using ZeroconfService;
using System.Collections;
using AirfoilServer.ApplicationSupport;
using System.Management;
using System.ComponentModel;

namespace AirfoilServer.AirTunes
{
    /// <summary>
    /// Server for new connections.
    /// </summary>
    class AFSServer
    {
        /// <summary>
        /// Preferred port to listen on; any free port is used if it is not available.
        /// </summary>
        private const int kPreferredRTSPPort = 5000;

        /// <summary>
        /// String to pass to Bonjour in RegisterService.
        /// </summary>
        private const string kRaopServiceString = "_airfoilspeaker._tcp.";



        /// <summary>
        /// The RTSP server socket.
        /// </summary>
        TcpListener mRTSPListenSocket;

        /// <summary>
        /// Raop Connection list.
        /// </summary>
        List<AFSConnection> mConnections;

        /// <summary>
        /// Set only while Stop walks mConnections, so that connection_DidStop does not remove
        /// entries from the list during enumeration; Stop clears the list afterwards instead.
        /// </summary>
        bool mConnectionListLock;


        /// <summary>
        /// Raised before a client is wrapped; a handler that sets Cancel makes the server close
        /// that client instead of keeping it.
        /// </summary>
        public event CancelEventHandler AcceptingConnection;
        /// <summary>
        /// The forwarding events below each pass the affected AFSConnection as the event argument
        /// rather than as the sender.
        /// </summary>
        public event ConnectionEventHandler AcceptedConnection;
        public event ConnectionEventHandler ConnectionDidStop;

        public event ConnectionEventHandler ConnectionStatusTextChanged;
        public event ConnectionEventHandler ConnectionHealthChanged;

        /// <summary>
        /// Null whenever nothing is published, including during the one-second delay after a
        /// reload; the timer tick refuses to run while it is set.
        /// </summary>
        NetService mPublishService;

        // Publishing of the service is delayed by one second after each reload.
        ITimer mPublishTimer;

        /// <summary>
        /// Runs the AFSServer
        /// </summary>
        public void Run()
        {
            // Subscribed first so that host-name or password changes made after Run re-publish the
            // service.
            Properties.Settings.Default.PropertyChanged += new PropertyChangedEventHandler(Default_PropertyChanged);

            // The listener must exist before the publish timer fires, because the tick reads the
            // port from its local endpoint.
            CreateListenSocket();

            ReloadService();
        }


        public void Stop()
        {
            Properties.Settings.Default.PropertyChanged -= new PropertyChangedEventHandler(Default_PropertyChanged);

            // The timer is stopped and disposed before anything else so that a pending publish
            // cannot fire during or after shutdown.
            if (mPublishTimer != null)
            {
                mPublishTimer.Stop();
                mPublishTimer.Dispose();
                mPublishTimer = null;
            }
            // Stopping the listener makes the pending accept callback throw
            // ObjectDisposedException, which ends the accept loop.
            mRTSPListenSocket.Stop();
            mConnectionListLock = true;
            foreach (AFSConnection connection in mConnections)
            {
                connection.Stop();
            }
            mConnectionListLock = false;
            mConnections.Clear();


            if (mPublishService != null)
            {
                mPublishService.Stop();
                mPublishService = null;
            }
        }

        /// <summary>
        /// Returns the live list itself, so callers see additions and removals as they happen.
        /// </summary>
        public IList<AFSConnection> Connections
        {
            get
            {
                return mConnections;
            }
        }




        /// <summary>
        /// Creates a new AFSServer
        /// </summary>
        public AFSServer()
        {
            mConnections = new List<AFSConnection>();
        }

        /// <summary>
        /// Binds to all interfaces on port 5000 and falls back to a system-chosen port only when
        /// 5000 is already in use. It then starts the first asynchronous accept.
        /// </summary>
        private void CreateListenSocket()
        {
            try
            {
                IPEndPoint listenPoint = new IPEndPoint(IPAddress.Any, kPreferredRTSPPort);
                mRTSPListenSocket = new TcpListener(listenPoint);
                mRTSPListenSocket.Start();
            }
            catch (SocketException ex)
            {
                if (ex.SocketErrorCode == SocketError.AddressAlreadyInUse)
                {
                    // Port 0 makes the system assign a free port; the published service always
                    // reads the real port back from LocalEndpoint.
                    IPEndPoint listenPoint = new IPEndPoint(IPAddress.Any, 0);
                    mRTSPListenSocket = new TcpListener(listenPoint);
                    mRTSPListenSocket.Start();
                }

            }

            mRTSPListenSocket.BeginAcceptTcpClient(DoAcceptTcpClientCallback, null);
        }

        /// <summary>
        /// Completes one accept and lets AcceptingConnection veto it. It wraps and starts the
        /// client, then re-arms the accept, so one accept stays pending until the listener is
        /// stopped.
        /// </summary>
        private void DoAcceptTcpClientCallback(IAsyncResult ar)
        {
            TcpClient client;
            try
            {
                client = mRTSPListenSocket.EndAcceptTcpClient(ar);
            }
            catch (ObjectDisposedException)
            {
                // Stop has closed the listener.
                return;
            }
            CancelEventArgs e = new CancelEventArgs();
            OnAcceptingConnection(e);
            if (!e.Cancel)
            {
                AFSConnection conn = new AFSConnection(client);
                conn.DidStop += new EventHandler(connection_DidStop);
                conn.StatusTextChanged += new EventHandler(connection_StatusTextChanged);
                conn.HealthChanged += new EventHandler(connection_HealthChanged);

                // Added before Run, so a DidStop raised once the connection runs finds it in the
                // list and removes it.
                mConnections.Add(conn);

                conn.Run();

                OnAcceptedConnection(conn);
            } else {
                client.Close();
            }
            // Re-armed after both the accepted and the cancelled case; without this call no
            // further clients would be accepted.
            mRTSPListenSocket.BeginAcceptTcpClient(DoAcceptTcpClientCallback, null);
        }

        void connection_HealthChanged(object sender, EventArgs e)
        {
            AFSConnection conn = sender as AFSConnection;
            if (conn == null)
                return;

            OnConnectionHealthChanged(conn);
        }

        void connection_StatusTextChanged(object sender, EventArgs e)
        {
            AFSConnection conn = sender as AFSConnection;
            if (conn == null)
                return;

            OnConnectionStatusTextChanged(conn);
        }

        /// <summary>
        /// Drops a finished connection from the list, except during Stop, and re-raises the stop as
        /// ConnectionDidStop in either case.
        /// </summary>
        void connection_DidStop(object sender, EventArgs e)
        {
            AFSConnection conn = sender as AFSConnection;
            if (conn == null)
                return;

            if (!mConnectionListLock) {
                mConnections.Remove(conn);
            }
            OnConnectionDidStop(conn);
        }

        private string MachineString
        {
            get
            {
                // Platform enum name and major version joined by a dot, for example "Win32NT.6".
                return string.Format("{0}.{1}", Environment.OSVersion.Platform, Environment.OSVersion.Version.Major);
            }
        }

        /// <summary>
        /// Every value is stored as UTF-8 bytes; only "pw", taken from hasPassword, and "ramach",
        /// taken from MachineString, vary between calls.
        /// </summary>
        private IDictionary GetTXTRecordDict(bool hasPassword)
        {
            string pwString = hasPassword ? "true" : "false";
            IDictionary ret = new Hashtable()
            {
                { "txtvers", System.Text.Encoding.UTF8.GetBytes("1") },
                { "pw", System.Text.Encoding.UTF8.GetBytes(pwString) },
                { "sr", System.Text.Encoding.UTF8.GetBytes("44100") },
                { "ss", System.Text.Encoding.UTF8.GetBytes("16") },
                { "ch", System.Text.Encoding.UTF8.GetBytes("2") },
                { "tp", System.Text.Encoding.UTF8.GetBytes("UDP") },
                // Airfoil Speakers info:
                { "rast", System.Text.Encoding.UTF8.GetBytes("afs") },
                { "ramach", System.Text.Encoding.UTF8.GetBytes(MachineString) },
                
            };

            return ret;
        }


        /// <summary>
        /// Queries WMI network adapter configurations and scores each adapter that has a MAC
        /// address. IPEnabled being true, an IPAddress value and a DNSHostName value each add one
        /// point. For example, adapters scoring 1 and 3 yield the second one's address. Only a
        /// strictly higher score replaces the choice, so ties keep the earliest adapter. If no
        /// adapter qualifies or the query throws, the placeholder string is returned.
        /// </summary>
        private string PrimaryMacAddress
        {
            get {
                string retval = "MACADDRESS";
                // Starts below zero so that even an adapter scoring 0 is taken over the
                // placeholder.
                int maxItems = -1;
                try
                {
                    ManagementClass mc = new ManagementClass("Win32_NetworkAdapterConfiguration");
                    ManagementObjectCollection moc = mc.GetInstances();

                    foreach (ManagementObject mo in moc)
                    {
                        if (mo["MacAddress"] != null) {
                            int ourItems = 0;

                            if (mo["IPEnabled"] != null && (bool)mo["IPEnabled"])
                                ourItems++;

                            if (mo["IPAddress"] != null)
                                ourItems++;

                            if (mo["DNSHostName"] != null)
                                ourItems++;

                            if (ourItems > maxItems) {
                                retval = mo["MacAddress"].ToString();
                                maxItems = ourItems;
                            }
                            // Each adapter's full WMI text is logged at level 2.
                            AFSLogging.Write(2, mo.GetText(TextFormat.Mof));
                        }
                    }

                }
                catch (Exception ex)
                {
                }
                // Colons are stripped, so "AA:BB:CC:DD:EE:FF" becomes "AABBCCDDEEFF".
                retval = retval.Replace(":", "");
                AFSLogging.Write("Using {0} as mac address ({1})", retval, maxItems);
                return retval;
            }
        }

        /// <summary>
        /// Packs the key/value dictionary into the binary TXT record form that NetService expects.
        /// </summary>
        private byte[] GetTXTRecordData(bool hasPassword)
        {
            IDictionary dict = GetTXTRecordDict(hasPassword);
            return NetService.DataFromTXTRecordDictionary(dict);
        }

        


        /// <summary>
        /// Publish the Bonjour serivce name necessary for the application to pick us up.
        /// </summary>
        private void ReloadService()
        {
            // Withdraws any current publication and (re)starts a one-second timer; the tick
            // performs the actual publish. The timer is created once and reused by later reloads.
            if (mPublishTimer != null)
            {
                mPublishTimer.Stop();
            }
            if (mPublishService != null)
            {
                mPublishService.Stop();
                mPublishService = null;
            }

            if (mPublishTimer == null)
            {
                mPublishTimer = Program.Ctx.CreateTimer();
                mPublishTimer.Interval = 1000;
                mPublishTimer.Tick += (object sender, EventArgs e) =>
                {
                    // Stopped at the start of the tick so each reload publishes exactly once.
                    mPublishTimer.Stop();
                    string domain = string.Format("{0}@{1}", PrimaryMacAddress, Properties.Settings.Default.HostName);
                    // Read from the listener rather than the preferred constant, because the
                    // fallback may have bound a different port.
                    int RTSPPort = ((IPEndPoint)mRTSPListenSocket.LocalEndpoint).Port;

                    if (mPublishService != null)
                    {
                        throw new ApplicationException("Trying to re-create publish service - but it already exists.");
                    }

                    mPublishService = new NetService("", kRaopServiceString, domain, RTSPPort);

                    // The password flag is read at tick time, so the setting current one second
                    // after the reload is what gets advertised.
                    mPublishService.TXTRecordData = GetTXTRecordData(Properties.Settings.Default.PasswordEnabled);

                    mPublishService.Publish();

                };
            }

            mPublishTimer.Start();
        }

        void Default_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only these two settings feed the published string or TXT record, so other setting
            // changes leave the service alone.
            if (e.PropertyName == "HostName" || e.PropertyName == "PasswordEnabled")
            {
                ReloadService();
            }
        }
         


        /// <summary>
        /// Each On method raises its event only when at least one handler is attached.
        /// </summary>
        protected virtual void OnAcceptingConnection(CancelEventArgs e)
        {
            if (AcceptingConnection != null)
            {
                AcceptingConnection(this, e);
            }
        }

        protected virtual void OnAcceptedConnection(AFSConnection connection)
        {
            if (AcceptedConnection != null)
            {
                AcceptedConnection(this, connection);
            }
        }

        protected virtual void OnConnectionDidStop(AFSConnection connection)
        {
            if (ConnectionDidStop != null)
            {
                ConnectionDidStop(this, connection);
            }
        }

        protected virtual void OnConnectionStatusTextChanged(AFSConnection connection)
        {
            if (ConnectionStatusTextChanged != null)
            {
                ConnectionStatusTextChanged(this, connection);
            }
        }

        protected virtual void OnConnectionHealthChanged(AFSConnection connection)
        {
            if (ConnectionHealthChanged != null)
            {
                ConnectionHealthChanged(this, connection);
            }
        }

    }
}
