/*
 * Runs the main speaker window. When the window loads, it starts the audio server controller on
 * this window's handle, makes sure the zero-configuration discovery service is running, and builds
 * the remote-source controller that fills the source list. Events from both controllers arrive
 * away from the UI thread and go through Dispatcher.Invoke. There they switch between the source
 * list and the now-playing panel, update track text and artwork, and start or stop the level
 * meters. _currentSource ties the active server connection to a remote source that can take
 * transport commands. A tray icon keeps the app reachable while it is minimized.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Resources;
using SymeZa.AirTunes.Server;
using SymeZa.Neurotransmitter;
using SymeZa.SlipstreamRemote;
using SymeZa.Meter;
using SymeZa.Epidermis;
using System.Windows.Interop;
using System.Timers;

using Hardcodet.Wpf.TaskbarNotification;

using System.Windows.Media.Imaging;
using System.IO;

namespace SymeZa.AirfoilSpeakers
{
	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
	public partial class MainWindow : Window
	{
		/// <summary>
		/// Created in Window_Loaded, so handlers that can fire earlier, such as the volume slider,
		/// check it for null first.
		/// </summary>
		private AFSServerController _serverController;
		private SSRSourceController _ssrController;
		/// <summary>
		/// The remote source paired with the active connection. ActivateSSRSource sets it, and
		/// disconnect, failed connect and connection end clear it to null. While it is null, Stop
		/// falls back to the server connection and the transport buttons do nothing.
		/// </summary>
		private SSRSource _currentSource;
		private TaskbarIcon _notifyIcon;
		/// <summary>
		/// Makes the minimize balloon appear only once after the window loads; Window_Loaded resets
		/// it to false.
		/// </summary>
		private bool _hasShownMinimizeBubble;
		
		/// <summary>
		/// Both timers are one-shot, with a period of Timeout.Infinite, and their callbacks run on
		/// a thread-pool thread, so each callback marshals its UI work through a dispatcher.
		/// Holding them in fields keeps them reachable until they fire.
		/// </summary>
		private System.Threading.Timer _bubbleTimer;
		private System.Threading.Timer _licenseTimer;

		/// <summary>
		/// These static commands are assigned in the constructor before InitializeComponent, so
		/// markup and the tray menu that bind to them find them already set.
		/// </summary>
		public static DelegateCommand ShowMainWindowCmd;
		public static DelegateCommand QuitApplicationCmd;
		public static DelegateCommand ShowHelpCmd;
		public static DelegateCommand ShowLicenseCmd;
		public static DelegateCommand ShowStatisticsCmd;
		public static DelegateCommand ShowPreferencesCmd;
		public static DelegateCommand ContactSupportCmd;
		public static DelegateCommand CopyStatisticsCmd;
		
		private Settings _appSettings;
		
		/// <summary>
		/// Any exception from command setup or markup loading is logged and swallowed, so
		/// construction still completes even if some named elements were never connected.
		/// </summary>
		public MainWindow()
		{
			try {
				ShowLicenseCmd = new DelegateCommand(ShowLicenseCmdExecuted);
				ShowStatisticsCmd = new DelegateCommand(ShowStatisticsCmdExecuted);
                ShowPreferencesCmd = new DelegateCommand(ShowPreferencesCmdExecuted);
				ShowMainWindowCmd = new DelegateCommand(ShowMainWindowCmdExecuted);
                QuitApplicationCmd = new DelegateCommand(QuitApplicationCmdExecuted);
				ShowHelpCmd = new DelegateCommand(ShowHelpCmdExecuted);
                ContactSupportCmd = new DelegateCommand(ContactSupportCmdExecuted);
				CopyStatisticsCmd = new DelegateCommand(CopyStatisticsCmdExecuted);
				InitializeComponent();
			} catch (Exception e) {
				Logger.SharedLogger.Write("Exception on startup: {0}",e);
			}
		}
		
		/// <summary>
		/// Call this before the window loads, because Window_Loaded hands _appSettings to both
		/// controllers and reads the meter colour from it. The subscription makes the always-on-top
		/// preference take effect as soon as it changes.
		/// </summary>
		internal void Initialize(Settings appSettings)
		{
			_appSettings = appSettings;
			_appSettings.PropertyChanged += Default_PropertyChanged;
			this.Topmost = appSettings.AlwaysOnTop;
		}
		
		/// <summary>
		/// Only the AlwaysOnTop property is acted on; changes to any other setting pass through
		/// unhandled.
		/// </summary>
		void Default_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			if (e.PropertyName.Equals("AlwaysOnTop")) {
				this.Topmost = _appSettings.AlwaysOnTop;
			}
		}
		
		private void ContactSupportCmdExecuted(object state)
        {
			SupportSystem.ContactSupport("com.symeza.AirfoilWindows");
        }

        private void ShowPreferencesCmdExecuted(object state)
        {
			// Returns without opening anything while SingletonWindow reports a window already
			// open, so the preferences and license windows don't stack.
			if (SingletonWindow.IsOpen) return;
			Preferences pChanged = new Preferences(_appSettings);
			pChanged.Owner = this;
			pChanged.Show();
        }

        private void ShowStatisticsCmdExecuted(object state)
        {
			
        }

        /// <summary>
        /// Opens a non-modal license window prefilled with the stored name and key. The license
        /// text comes from an embedded resource; if reading it fails, the error is logged and the
        /// window opens without that message.
        /// </summary>
        private void ShowLicenseCmdExecuted(object state)
        {
			if (SingletonWindow.IsOpen) return;
			LicenseWindow licenseWindow = new LicenseWindow();
            licenseWindow.Initialize(_appSettings.Obscure_Code_In_License_Window);
            licenseWindow.LicenseName = _appSettings.Registration_Name;
			licenseWindow.LicenseCode = _appSettings.Registration_Key;
			try {
				using (Stream licenseStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("SymeZa.AirfoilSpeakers.license.txt")) {
					using (StreamReader sr = new StreamReader(licenseStream)) {
						string licenseMessage = sr.ReadToEnd();
						licenseWindow.LicenseMessage = licenseMessage;
					}
				}	
			} catch (Exception licenseException) {
				Logger.SharedLogger.Write("Couldn't load license text: {0}",licenseException);
			}
			
			licenseWindow.Owner = this;
			// Saving inside the handler stores a changed registration at once, instead of waiting
			// for Window_Closing to save the settings.
			licenseWindow.LicenseChanged += delegate (object source, string newName, string newCode) {
				_appSettings.Registration_Name = newName;
				_appSettings.Registration_Key = newCode;
				_appSettings.Save();
			};
			licenseWindow.Show();
        }
		
		/// <summary>
		/// Runs both as a timer callback on a pool thread and as a direct call from
		/// SSRSourceDefaultsChanged, so it always invokes onto trialInfo's dispatcher. The trial
		/// banner is shown whenever the check does not return WellformednessValidated.
		/// </summary>
		private void CheckLicense(object state)
		{
			trialInfo.Dispatcher.Invoke(new Action(delegate() {
				if (DefaultsManager.SharedManager.SignalWellFormedness() != SignalWellformedness.WellformednessValidated) {
					trialInfo.Visibility = Visibility.Visible;
				} else {
					trialInfo.Visibility = Visibility.Collapsed;
				}
			}));
		}

        private void QuitApplicationCmdExecuted(object state)
        {
			// Closing goes through Window_Closing, which stops the controllers and saves the
			// window position.
			this.Close();
        }

        private void ShowHelpCmdExecuted(object state)
        {
         	try {
					// A failure to open the help file is only logged; the user sees no error.
					System.Windows.Forms.Help.ShowHelp(null, "AirfoilSpeakers.chm");
				} catch (Exception k) {
					Logger.SharedLogger.Write("Exception while opening manual: {0}",k);
				}
        }
		
		private void ShowMainWindowCmdExecuted(object state)
		{
			// Restoring to Normal raises Window_StateChanged, which puts the taskbar button back.
			this.WindowState = WindowState.Normal;
			this.Activate();
		}
		
		void Window_Loaded(object sender, RoutedEventArgs e)
		{
			// The native handle is read here, after load, rather than in the constructor; the
			// server controller is bound to it.
			WindowInteropHelper helper = new WindowInteropHelper(this);			
			_serverController = new AFSServerController(helper.Handle, 256, _appSettings);
			_serverController.CurrentConnectionDidChange += serverController_CurrentConnectionDidChange;
			_serverController.AudioFixerSignaled += serverController_AudioFixerSignaled;
			_serverController.ServerConnectionEnded += serverController_ServerConnectionEnded;
			_serverController.ServerConnectionMade += serverController_ServerConnectionMade;
			_serverController.ServerMetadataChanged += serverController_ServerMetadataChanged;
			_serverController.ServerMetadataImageChanged += serverController_ServerMetadataImageChanged;
			_serverController.ServerResolvedClient += serverController_ServerResolvedClient;
			_serverController.ServerVolumeLevelChanged += serverController_ServerVolumeLevelChanged;
			// Run starts only after every handler is attached, so the window receives every event
			// the controller raises once it is running.
			_serverController.Run();

			try {
				BonjourService _bonjour = new BonjourService();
				// If the discovery service is not running, the user can let the app start it;
				// choosing Cancel shuts the application down and skips the rest of loading.
				if (_bonjour.IsServiceStarted() == false) {
					if (SymeZa.Epidermis.AlertBox.ShowDialog("Zeroconf Could Not Be Found",   
					"Airfoil Speakers requires the Zeroconf (Bonjour) service to find and connect to audio sources," +
					"which does not appear to be running properly." + "\r\n" + "\r\n" +
					"Click Ok to have Airfoil Speakers automatically re-activate Zeroconf so it can find remote outputs.", 
					SymeZa.Epidermis.AlertBoxType.Warning, SymeZa.Epidermis.AlertBoxButtons.CancelOk) == SymeZa.Epidermis.AlertBoxResult.Ok) {
						IntPtr hWnd = new WindowInteropHelper(this).Handle;
						_bonjour.StartBonjour(hWnd);
					} else {
						System.Windows.Application.Current.Shutdown();
						return;
					}
				}
				// The source controller fills audioSourceList and is given the server's interface
				// address. Only SSRProtocolException is caught here: the user is warned and the
				// application shuts down.
				_ssrController = new SSRSourceController(audioSourceList, _serverController.InterfaceAddress,
								_appSettings);
			} catch (SSRProtocolException sProtocolError) {
				Logger.SharedLogger.Write("Bonjour error while starting speakers {0}",sProtocolError);
				
				SymeZa.Epidermis.AlertBox.ShowDialog("Unable to start Zeroconf", 
					"Airfoil was unable to start the Zeroconf (Bonjour) service.\r\n" +
					"Please start this service manually and then retry Airfoil, or contact support for more information.", 
				SymeZa.Epidermis.AlertBoxType.Warning, SymeZa.Epidermis.AlertBoxButtons.Ok);
				System.Windows.Application.Current.Shutdown();
				return;
			}
			
			_ssrController.SSRWillConnect += SSRWillConnect;
			_ssrController.SSRDisconnected += SSRDisconnected;
			_ssrController.SSRConnectFailed += SSRConnectFailed;
			
			audioMeterDisplay.MeterColor = _appSettings.SpecMeterColor;
			
			// The tray icon is set up last, so either early return above leaves no tray icon
			// created.
			_hasShownMinimizeBubble = false;
			SetNotifyIcon();
		}
		
		/// <summary>
		/// Builds the tray icon only on the first call; later calls just make it visible again. Its
		/// menu is the notifyMenu window resource, and a single or double click restores the
		/// window. TrayRightMouseDown refreshes the statistics items. Any failure is logged and
		/// leaves _notifyIcon null, which the balloon code checks for.
		/// </summary>
		private void SetNotifyIcon()
        {
        	try {
					if (_notifyIcon == null) {
						BitmapImage iconSource = new BitmapImage();
						iconSource.BeginInit();
						iconSource.UriSource = new Uri(@"pack://application:,,,/AirfoilSpeakers;component/AFSWIcon.ico");
						iconSource.EndInit();
						_notifyIcon = new TaskbarIcon();
						_notifyIcon.IconSource = iconSource;
						_notifyIcon.ToolTipText = "Airfoil Speakers for Windows";
						_notifyIcon.ContextMenu = (ContextMenu)this.Resources["notifyMenu"];
						_notifyIcon.DoubleClickCommand = ShowMainWindowCmd;
						_notifyIcon.LeftClickCommand = ShowMainWindowCmd;
						_notifyIcon.MenuActivation = PopupActivationMode.DoubleClick;
						_notifyIcon.TrayRightMouseDown += notifyIcon_ContextMenuOpening;
					}
					_notifyIcon.Visibility = Visibility.Visible;
				} catch (Exception e) {
					Logger.SharedLogger.Write("Unable to initialize context menu: {0}",e);
					_notifyIcon = null;
				}
        }
		
		/// <summary>
		/// Searches only the menu's top-level items, comparing each Name exactly; nested items are
		/// not searched. Returns null when nothing matches, and the cast throws for an item that is
		/// not a FrameworkElement.
		/// </summary>
		private FrameworkElement GetMenuItemByName(ContextMenu menu, string name)
		{
			for (int i=0; i < menu.Items.Count; i++)
			{
				FrameworkElement m = (FrameworkElement)menu.Items[i];
				if (m != null && m.Name.Equals(name))
				{
					return m;
				}
			}
			return null;
		}
		
		/// <summary>
		/// With either Shift key held, the statistics items are shown; otherwise all five are
		/// collapsed. With no connection, only the header and a notice appear. For example, 990
		/// packets received and 10 lost give a total of 1000 and a ratio of 0.01, which the P1
		/// format shows as 1.0%.
		/// </summary>
		private void notifyIcon_ContextMenuOpening(object sender, RoutedEventArgs e)
		{
			Separator statsSeparator = (Separator)GetMenuItemByName(_notifyIcon.ContextMenu, "statsSeparator");
			MenuItem statsMenuHeader = (MenuItem)GetMenuItemByName(_notifyIcon.ContextMenu, "statsMenuHeader");
			MenuItem recentStatsMenuHolder = (MenuItem)GetMenuItemByName(_notifyIcon.ContextMenu, "recentStatsMenuHolder");
			MenuItem statsMenuHolder = (MenuItem)GetMenuItemByName(_notifyIcon.ContextMenu, "statsMenuHolder");
			MenuItem copyStatsMenuItem = (MenuItem)GetMenuItemByName(_notifyIcon.ContextMenu, "copyStatsMenuItem");
			
			if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift)) {
				statsSeparator.Visibility = Visibility.Visible;
				statsMenuHeader.Visibility = Visibility.Visible;
				recentStatsMenuHolder.Visibility = Visibility.Visible;
				statsMenuHolder.Visibility = Visibility.Visible;
				copyStatsMenuItem.Visibility = Visibility.Visible;
				if (_serverController.CurrentConnection == null) {
					statsMenuHolder.Header = "     No connection present";
					recentStatsMenuHolder.Visibility = Visibility.Collapsed;
					copyStatsMenuItem.Visibility = Visibility.Collapsed;
				} else {
					// The total is lost plus received, so the loss rate is measured against every
					// packet expected, not only those that arrived.
					int totalPackets = _serverController.CurrentConnection.AudioPacketsLost + _serverController.CurrentConnection.AudioPacketsReceived;
					int lostPackets = _serverController.CurrentConnection.AudioPacketsLost;
					double lostPercent = 0.0;
					// Guards the 0/0 case, which would otherwise give NaN; a fresh connection
					// shows a loss rate of 0.0%.
					if (totalPackets > 0) {
						lostPercent = (double)lostPackets/(double)totalPackets;
					}
					int recentLostPackets = _serverController.CurrentConnection.RecentPacketsLost;
					// Recent counters come from the connection itself; the header labels them as
					// the last five minutes.
					int recentTotalPackets = recentLostPackets + _serverController.CurrentConnection.RecentPacketsReceived;
					double recentLostPercent = 0.0;
					if (recentTotalPackets > 0) {
						recentLostPercent = (double)recentLostPackets/(double)recentTotalPackets;
					}
					statsMenuHolder.Header = string.Format("     Connection Lifetime: {0} total audio packets, {1} lost, loss rate {2:P1}",
						totalPackets,lostPackets,lostPercent);
					recentStatsMenuHolder.Header = string.Format("     Last Five Minutes: {0} total audio packets, {1} lost, loss rate {2:P1}",
						recentTotalPackets,recentLostPackets,recentLostPercent);
				}
			} else {
				statsSeparator.Visibility = Visibility.Collapsed;
				statsMenuHeader.Visibility = Visibility.Collapsed;
				recentStatsMenuHolder.Visibility = Visibility.Collapsed;
				statsMenuHolder.Visibility = Visibility.Collapsed;
				copyStatsMenuItem.Visibility = Visibility.Collapsed;
			}
		}
		
		/// <summary>
		/// Copies the text last written into the two statistics headers, so it reflects when the
		/// menu was opened, not live counts. Trim drops the leading indentation, and the two lines
		/// are joined with CRLF.
		/// </summary>
		private void CopyStatisticsCmdExecuted(object state)
		{
			MenuItem recentStatsMenuHolder = (MenuItem)GetMenuItemByName(_notifyIcon.ContextMenu, "recentStatsMenuHolder");
			MenuItem statsMenuHolder = (MenuItem)GetMenuItemByName(_notifyIcon.ContextMenu, "statsMenuHolder");
			string lifetimeStats = (string)statsMenuHolder.Header;
			string recentStats = (string)recentStatsMenuHolder.Header;
			
			Clipboard.SetText(string.Format("{0}\r\n{1}",lifetimeStats.Trim(),recentStats.Trim()));
		}
		
		/// <summary>
		/// Runs on the timer's pool thread, so the hide call is marshalled to the icon's
		/// dispatcher.
		/// </summary>
		private void CloseBalloonTip(object state)
		{
			if (_notifyIcon != null) {
				_notifyIcon.Dispatcher.Invoke(new Action(delegate() {
					_notifyIcon.HideBalloonTip();
				}));
			}
		}

		/// <summary>
		/// Minimizing removes the taskbar button, leaving the tray icon as the way back. The first
		/// minimize also shows a balloon, which the one-shot timer hides after 10000 ms.
		/// </summary>
		void Window_StateChanged(object sender, EventArgs e)
		{
			if (this.WindowState == System.Windows.WindowState.Minimized) {
				this.ShowInTaskbar = false;
				if (_hasShownMinimizeBubble == false && _notifyIcon != null) {
					_notifyIcon.ShowBalloonTip("Airfoil Speakers is still running.","Double-click this icon to show Airfoil Speakers.",BalloonIcon.Info);
					_bubbleTimer = new System.Threading.Timer(CloseBalloonTip,null,10000,System.Threading.Timeout.Infinite);
					_hasShownMinimizeBubble = true;
				}
			} else {
				this.ShowInTaskbar = true;
			}
		}

		/// <summary>
		/// A failed connect reuses the connection-ended handler to return the UI to the source
		/// list.
		/// </summary>
		private void SSRConnectFailed(SSRSource sender, SSREventArgs e)
		{
			_currentSource = null;
			serverController_ServerConnectionEnded(sender, EventArgs.Empty);
		}
		
		/// <summary>
		/// A disconnect resets the UI the same way as a failed connect.
		/// </summary>
		private void SSRDisconnected(SSRSource sender, SSREventArgs e)
		{
			_currentSource = null;
			serverController_ServerConnectionEnded(sender, EventArgs.Empty);
		}
		
		/// <summary>
		/// Passing null only clears the pairing. For a real source, this marks it connected and
		/// subscribes to its metadata, defaults and capability events. It synchronizes defaults
		/// when the check is not validated, then requests metadata, which comes back through
		/// SSRMetadataChanged.
		/// </summary>
		private void ActivateSSRSource(SSRSource theSource)
		{	
			_currentSource = theSource;
			if (_currentSource != null) {
				_currentSource.IsConnected = true;
				_currentSource.SSRMetadataChanged += SSRMetadataChanged;
				_currentSource.SSRSourceDefaultsChanged += SSRSourceDefaultsChanged;
				_currentSource.SSRCapabilitiesChanged += SSRCapabilitiesChanged;
				if (DefaultsManager.SharedManager.SignalWellFormedness() != SignalWellformedness.WellformednessValidated) {
					_currentSource.SynchronizeSourceDefaults();
				}
				_currentSource.GetSourceMetadata();
			}
		}
		
		/// <summary>
		/// Remote controls stay visible only while there is a current source that supports remote
		/// control.
		/// </summary>
		private void SSRCapabilitiesChanged(SSRSource sender, SSREventArgs e)
		{
			remoteControls.Dispatcher.Invoke(new Action(delegate() {
				if (_currentSource != null && _currentSource.SupportsRemoteControl) {
					remoteControls.Visibility = Visibility.Visible;
				} else {
					remoteControls.Visibility = Visibility.Collapsed;
				}
			}));
		}
		
		/// <summary>
		/// Re-runs the trial banner check whenever the source's defaults change.
		/// </summary>
		private void SSRSourceDefaultsChanged(SSRSource sender, SSREventArgs e)
		{
			CheckLicense(null);
		}
		
		/// <summary>
		/// The source reports it is about to connect, so it becomes the current source before the
		/// connection completes.
		/// </summary>
		private void SSRWillConnect(SSRSource sender, SSREventArgs e)
		{
			ActivateSSRSource(sender);
		}
		
		private void serverController_ServerVolumeLevelChanged(object sender, EventArgs e)
		{
			
		}
		
		private void serverController_ServerResolvedClient(object sender, EventArgs e)
		{
			// Any exception while reading the peer name is logged, and the label keeps its
			// previous text.
			this.Dispatcher.Invoke(new Action(delegate() {
				try {
					lblSender.Content = _serverController.CurrentConnection.HumanReadablePeerName;
				} catch (Exception k) {
					Logger.SharedLogger.Write("Exception while accessing peer name: {0}",k);
				}
			}));
		}
		
		private void serverController_ServerMetadataImageChanged(object sender, EventArgs e)
		{
			this.Dispatcher.Invoke(new Action(delegate() {
				try {
					// A null image falls back to the bundled no-artwork picture, so the artwork
					// area is never left blank.
					if (_serverController.MetaDataImage == null) {
						BitmapImage defaultImage = new BitmapImage();
						defaultImage.BeginInit();
						defaultImage.UriSource = new Uri(@"pack://application:,,,/AirfoilSpeakers;component/Resources/Images/NoArtwork.png");
						defaultImage.EndInit();
						imgAlbumArt.Source = defaultImage;
					} else {
						imgAlbumArt.Source = ImageConverter.ImageFromBitmap((System.Drawing.Bitmap)_serverController.MetaDataImage);
					}
				} catch (Exception k) {
					Logger.SharedLogger.Write("Exception while setting metadata image: {0}",k);
				}
			}));
		}
		
		/// <summary>
		/// Null metadata clears the track, source label and icon. Otherwise the track reads "title
		/// - artist", or just the title when the artist is missing or empty, and stays empty
		/// without a title key.
		/// </summary>
		private void serverController_ServerMetadataChanged(object sender, EventArgs e)
		{
			this.Dispatcher.Invoke(new Action(delegate() {
				try {
					lblSender.Content = _serverController.CurrentConnection.HumanReadablePeerName;
					System.Collections.Generic.Dictionary<String, String> metadata = _serverController.MetaData;
					
					if (metadata == null) {
						lblTrackInfo.Content = "";
						lblSource.Content = "";
						imgSource.Source = null;
					} else {
						BitmapImage iconImage = new BitmapImage();
						iconImage.BeginInit();
						iconImage.UriSource = new Uri(@"pack://application:,,,/AirfoilSpeakers;component/Resources/Images/iTunes.png");
						iconImage.EndInit();
						imgSource.Source = iconImage;
						lblSource.Content = "AirPlay Sender";
						if (metadata.ContainsKey("title")) {
							if ((metadata.ContainsKey("artist")) && (metadata["artist"].Length > 0)) {
								lblTrackInfo.Content = metadata["title"] + " - " + metadata["artist"];
							} else {
								lblTrackInfo.Content = metadata["title"];
							}
						} else {
							lblTrackInfo.Content = "";
						}
					}
				} catch (Exception k) {
					Logger.SharedLogger.Write("Exception while setting metadata: {0}",k);
				}
			}));
		}
		
		/// <summary>
		/// Subscribes to client-ID changes, then switches the UI to the metadata panel, starts the
		/// meters and schedules a license check 3000 ms later. It then calls both metadata handlers
		/// directly so the panel shows current values without waiting for a change event. Finally
		/// it looks up the remote source for this connection, copies its DACPID and activates it.
		/// </summary>
		private void serverController_ServerConnectionMade(object sender, EventArgs e)
		{
			Logger.SharedLogger.Write("Handling Connection");
			
			_serverController.CurrentConnection.ClientIDChanged += CurrentConnection_ClientIDChanged;
			
			audioSourceList.Dispatcher.Invoke(new Action(delegate() {
				
				Logger.SharedLogger.Write("Modifying UI");
				
				btnStop.IsEnabled = true;
				audioSourceList.Visibility = Visibility.Collapsed;
				audioSourceMetadata.Visibility = Visibility.Visible;
				
				_licenseTimer = new System.Threading.Timer(this.CheckLicense, null, 3000, System.Threading.Timeout.Infinite);
				
				audioMeterDisplay.ActivateMeters(_serverController.Meter);
			}));
			
			serverController_ServerMetadataChanged(sender, e);
			serverController_ServerMetadataImageChanged(sender, e);
			
			SSRSource newSource = _ssrController.SourceForSSRClientID(_serverController.CurrentConnection.SSRClientID);
			if (newSource != null && _serverController.CurrentConnection != null) {
				Logger.SharedLogger.Write("Setting DACP");
				newSource.DACPID = _serverController.CurrentConnection.DACPID;
				Logger.SharedLogger.Write("Activating SSRSource");
				ActivateSSRSource(newSource);
			}
			
		}

		/// <summary>
		/// Unlike the connection-made path, this calls ActivateSSRSource even when the lookup
		/// returns null, which clears the current source.
		/// </summary>
		void CurrentConnection_ClientIDChanged(object sender, ConnectionEventArgs e)
		{
			SSRSource newSource = _ssrController.SourceForSSRClientID(_serverController.CurrentConnection.SSRClientID);
			if (newSource != null && _serverController.CurrentConnection != null) {
				newSource.DACPID = _serverController.CurrentConnection.DACPID;
			}
			ActivateSSRSource(newSource);
		}
		
		/// <summary>
		/// Remote-source metadata replaces the server-supplied labels. Empty titles and artists
		/// behave as in the server metadata handler. An empty SourceName shows a placeholder label.
		/// </summary>
		private void SSRMetadataChanged(SSRSource sender, SSREventArgs e)
		{
			this.Dispatcher.Invoke(new Action(delegate() {
				lblSender.Content = sender.MachineName;
				if (sender.Title != null && sender.Title.Length > 0) {
					if (sender.Artist != null && sender.Artist.Length > 0) {
						lblTrackInfo.Content = sender.Title + " - " + sender.Artist;
					} else {
						lblTrackInfo.Content = sender.Title;
					}
				} else {
					lblTrackInfo.Content = "";
				}
				if (sender.SourceName.Length == 0) {
					imgSource.Source = null;
					lblSource.Content = "<No source application selected>";
				} else {
					imgSource.Source = ImageSourceFromData(sender.SourceIconData);
					lblSource.Content = sender.SourceName;
				}

				// The source icon is then decided by whether icon data exists, so it replaces
				// whatever the name branch set.
				if (sender.SourceIconData != null) {
					imgSource.Source = ImageSourceFromData(sender.SourceIconData);
				} else {
					imgSource.Source = null;
				}
				
				// Empty or missing album art falls back to the machine icon.
				if (sender.AlbumArtData != null && sender.AlbumArtData.Length > 0) {
					imgAlbumArt.Source = ImageSourceFromData(sender.AlbumArtData);
				} else {
					imgAlbumArt.Source = ImageSourceFromData(sender.MachineIconData);
				}
			}));
		}
		
		/// <summary>
		/// Decodes the first frame of PNG bytes. Any failure, including null or non-PNG data, is
		/// logged and returns null, which clears the target image.
		/// </summary>
		private System.Windows.Media.ImageSource ImageSourceFromData(byte[] data)
		{
			try {
				PngBitmapDecoder decoder = new PngBitmapDecoder(new MemoryStream(data),
				BitmapCreateOptions.PreservePixelFormat,BitmapCacheOption.Default);
				return (BitmapSource)decoder.Frames[0];
			} catch (Exception k) {
				Logger.SharedLogger.Write("Error converting data array to image: {0}",k);
			}
			return null;
		}
		
		/// <summary>
		/// Shared by the server's end event and the remote source's failure and disconnect
		/// handlers. It puts the window back in its source-list state, hides the remote controls
		/// and trial banner, and stops the meters.
		/// </summary>
		private void serverController_ServerConnectionEnded(object sender, EventArgs e)
		{
			_currentSource = null;
			audioSourceList.Dispatcher.Invoke(new Action(delegate() {
				audioSourceMetadata.Visibility = Visibility.Collapsed;
				audioSourceList.Visibility = Visibility.Visible;
				remoteControls.Visibility = Visibility.Collapsed;
				trialInfo.Visibility = Visibility.Collapsed;

				audioMeterDisplay.DeactivateMeters();
			}));
		}
		
		private void serverController_AudioFixerSignaled(object sender, EventArgs e)
		{
			// Runs off the UI thread, so the text change goes through the label's dispatcher.
			lblNoiseWarning.Dispatcher.Invoke(new Action(delegate() {
				lblNoiseWarning.Content = "Enter a license key to unlock and remove noise.";
			}));
			
		}
		
		private void serverController_CurrentConnectionDidChange(object sender, ConnectionEventArgs e)
		{
		}
		
		/// <summary>
		/// Pressing the left button on the window body drags the borderless window.
		/// </summary>
		private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			this.DragMove();
		}
		
		/// <summary>
		/// Forwards the slider value as a float to the current connection. It does nothing before
		/// load or with no connection, which also covers the min and max buttons, since they set
		/// 0.0 and 1.0 and so raise this handler.
		/// </summary>
		private void volumeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			if (_serverController != null) {
				if (_serverController.CurrentConnection != null) {
					_serverController.CurrentConnection.SetPlaybackVolume((float)volumeSlider.Value, false);
				}
			}
		}
		
		private void btnMinVolume_Click(object sender, RoutedEventArgs e)
		{
			volumeSlider.Value = 0.0;
		}
		
		private void btnMaxVolume_Click(object sender, RoutedEventArgs e)
		{
			volumeSlider.Value = 1.0;
		}
		
		/// <summary>
		/// The close button only minimizes; quitting goes through QuitApplicationCmd.
		/// </summary>
		private void btnClose_Click(object sender, RoutedEventArgs e)
		{
			this.WindowState = WindowState.Minimized;
		}
		
		/// <summary>
		/// The close button can take focus only while the window is active.
		/// </summary>
		private void Window_Activated(object sender, EventArgs e)
		{
			btnClose.Focusable = true;
		}

		private void Window_Deactivated(object sender, EventArgs e)
		{
			btnClose.Focusable = false;
		}
		
		/// <summary>
		/// Stopping the server and disposing the source controller share one try; a failure there
		/// is logged, and the position is still saved. Log shutdown comes last so the steps before
		/// it can still write.
		/// </summary>
		private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			try {
				_serverController.Stop();
				_ssrController.Dispose();
			} catch (Exception k) {
				Logger.SharedLogger.Write("Exception while shutting down {0}",k);
			}
			_appSettings.Main_Position_Left = this.Left;
			_appSettings.Main_Position_Top = this.Top;
			_appSettings.Save();
			LogSettings.SharedLogSettings.Quit();
		}
		
		/// <summary>
		/// Prefers disconnecting through the remote source and otherwise stops the server
		/// connection directly. The button stays disabled until the next connection enables it
		/// again.
		/// </summary>
		private void btnStop_Click(object sender, RoutedEventArgs e)
		{
			btnStop.IsEnabled = false;
			if (_currentSource != null) {
				_currentSource.DisconnectSpeaker();
			} else {
				_serverController.CurrentConnection.Stop();
			}
		}
		
		private void btnPreviousTrack_Click(object sender, RoutedEventArgs e)
		{
			// Sends the command only when the source supports remote control, and the spinner
			// gives visual feedback.
			if (_currentSource != null && _currentSource.SupportsRemoteControl) {
				_currentSource.SendRemoteCommand(SSRRemoteCommand.RemoteCommandPreviousTrack);
				prevSpinner.StartAnimation();
			}
		}
		
		private void btnPlayPause_Click(object sender, RoutedEventArgs e)
		{
			if (_currentSource != null && _currentSource.SupportsRemoteControl) {
				_currentSource.SendRemoteCommand(SSRRemoteCommand.RemoteCommandPlay);
				playSpinner.StartAnimation();
			}
		}
		
		private void btnNextTrack_Click(object sender, RoutedEventArgs e)
		{
			if (_currentSource != null && _currentSource.SupportsRemoteControl) {
				_currentSource.SendRemoteCommand(SSRRemoteCommand.RemoteCommandNextTrack);
				nextSpinner.StartAnimation();
			}
		}

		/// <summary>
		/// Each click moves to the next meter colour and saves it, so Window_Loaded restores it
		/// next time.
		/// </summary>
		private void audioMeterDisplay_MouseDown(object sender, MouseButtonEventArgs e)
		{
			this._appSettings.SpecMeterColor = this.audioMeterDisplay.IncrementMeterColor();
			this._appSettings.Save();
		}
	}
}
