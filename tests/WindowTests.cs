/*
 * Drives the server's main window and tray menu from xunit tests through the Speaker harness. It
 * reaches private fields and handlers by name and by reflection, and runs UI work on the UI thread
 * through speaker.Invoke. Each test changes shared process or user state (Settings.Default, the
 * current user's Run key, WebRequest.DefaultWebProxy, the certificate callback, environment
 * variables) and puts it back in a finally block. The update test sends the program's request
 * through UpdateServer, a local CONNECT proxy that ends the TLS itself. Check then reports which
 * of asking, offering and saving happened. Clicks that open modal windows go through ClickLater,
 * and the test then polls for the window with OpenForm.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using AirfoilServer;
using AirfoilServer.ApplicationSupport;
using AirfoilServer.GUI;
using Microsoft.Win32;
using Xunit;
using Settings = AirfoilServer.Properties.Settings;

namespace Tests {
	/// <summary>
	/// The window and its tray menu: preferences, the update check at load, hiding and showing,
	/// About, Manual, Contact Support and Visit.
	/// </summary>
	public class WindowTests {
		/// <summary>
		/// Flags for the non-public instance methods OnClick and notifyIcon_MouseDoubleClick, which
		/// the close test calls by reflection.
		/// </summary>
		const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
		static readonly Settings S = Settings.Default;
		// What Application.ProductName gives the program's own code here.
		static readonly string Product = typeof(Program).Assembly.GetCustomAttribute<AssemblyProductAttribute>().Product;

		/// <summary>
		/// Single throws when no item or more than one item matches, so each pattern must pick
		/// exactly one tray item; the ^ anchors tie a pattern to the start of the text.
		/// </summary>
		static ToolStripMenuItem Item(Speaker speaker, string pattern) {
			return speaker.Field<ContextMenuStrip>("notifyContextMenu").Items.OfType<ToolStripMenuItem>().Single(item => Regex.IsMatch(item.Text, pattern));
		}

		/// <summary>
		/// Clicks the tray menu item later on the UI thread, so that a modal window it opens
		/// leaves the test thread free.
		/// </summary>
		static void ClickLater(Speaker speaker, string pattern) {
			// BeginInvoke queues the click and returns at once. A click through Invoke would block
			// until the modal About box or message box closed, which the test could then never
			// close.
			speaker.Context.AFSMainForm.BeginInvoke((Action)(() => Item(speaker, pattern).PerformClick()));
		}

		/// <summary>
		/// The first open window that match accepts, waiting up to milliseconds; null if none.
		/// </summary>
		static Form OpenForm(Speaker speaker, Func<Form, bool> match, int milliseconds) {
			Form found = null;
			// The assignment inside the lambda keeps the form last found so it can be returned.
			// The lookup runs through Invoke because OpenForms is read on the UI thread.
			Speaker.Wait(() => (found = speaker.Invoke(() => Application.OpenForms.Cast<Form>().FirstOrDefault(match))) != null, milliseconds);
			return found;
		}

		static bool IsMessageBox(Form form) {
			// The message box form is matched by its type name, since its type is not referenced
			// here.
			return form.GetType().Name == "MessageBoxForm";
		}

		static void Script(string path, string body) {
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			// Writes the script with LF line ends after a shell line. chmod makes it executable,
			// and WaitForExit ensures the mode is set before anything runs it.
			File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
			Process.Start(new ProcessStartInfo("/bin/chmod", "+x \"" + path + "\"") { UseShellExecute = false }).WaitForExit();
		}

		static AFSConfigWindow OpenPreferences(Speaker speaker, out object[] shown) {
			// The click and the read of Program.ConfigWindow happen in one UI call, so the window
			// returned is the one this click opened.
			AFSConfigWindow window = speaker.Invoke(delegate() {
				Item(speaker, "^Preferences").PerformClick();
				return Program.ConfigWindow;
			});
			// shown holds, in order: Visible, the name, the password, then the requirePassword,
			// startAtLogin, stayOntop and autoUpdate check states. The tests compare it with
			// seven-element arrays in this order.
			shown = speaker.Invoke(() => new object[] { window.Visible, Speaker.Get<TextBox>(window, "nameTextBox").Text, Speaker.Get<TextBox>(window, "passwordTextBox").Text }
				.Concat(new string[] { "requirePassword", "startAtLogin", "stayOntop", "autoUpdate" }.Select(box => (object)Speaker.Get<CheckBox>(window, box + "CheckBox").Checked)).ToArray());
			return window;
		}

		[Fact]
		public void PreferencesShowTheSettingsAndSaveAndApplyThemOnClose() {
			// CreateSubKey opens the key writable, creating it if needed. The old value is kept in
			// before and then removed, so start-at-login begins unchecked, as the false at index 4
			// expects.
			RegistryKey run = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
			object before = run.GetValue(Product);
			run.DeleteValue(Product, false);
			// Marks where this test's log lines begin, so WaitForLine skips lines published by
			// earlier speakers.
			int logStart = Speaker.Log.Count;
			object[] shown;
			try {
				using (Speaker speaker = new Speaker(delegate() {
					S.HostName = "Kitchen";
					S.Password = "old";
					S.PasswordEnabled = S.AlwaysOnTop = S.AutoUpdateCheck = false;
				})) {
					AFSConfigWindow window = OpenPreferences(speaker, out shown);
					Assert.Equal(new object[] { true, "Kitchen", "old", false, false, false, false }, shown);
					Assert.False(speaker.Invoke(() => speaker.Context.AFSMainForm.TopMost));
					speaker.Invoke(delegate() {
						Speaker.Get<TextBox>(window, "nameTextBox").Text = "Porch";
						Speaker.Get<TextBox>(window, "passwordTextBox").Text = "new";
						foreach (string box in new string[] { "startAtLogin", "stayOntop", "autoUpdate" }) {
							Speaker.Get<CheckBox>(window, box + "CheckBox").Checked = true;
						}
					});
					// Ticking stayOntop sets TopMost at once, before the window closes.
					Assert.True(speaker.Invoke(() => speaker.Context.AFSMainForm.TopMost));
					speaker.Invoke(window.Close);
					// Closing saves and applies the settings. The service is published again under
					// Porch with pw=false, because requirePassword stays unchecked although a
					// password is set.
					Speaker.WaitForLine(@"^NetService: published ""\w+@Porch"" .* pw=false( |$)", logStart);
					Assert.Equal(new object[] { "Porch", "new", true, true }, speaker.Invoke(delegate() {
						S.Reload();
						return new object[] { S.HostName, S.Password, S.AlwaysOnTop, S.AutoUpdateCheck };
					}));
					// Start-at-login stores the quoted executable path under the product name.
					Assert.Equal("\"" + Application.ExecutablePath + "\"", run.GetValue(Product));
				}
				using (Speaker speaker = new Speaker(null, false)) {
					logStart = Speaker.Log.Count;
					// The second speaker starts from what the first one saved: TopMost is on from
					// the start, and the window shows Porch and new with every box checked except
					// requirePassword.
					Assert.True(speaker.Invoke(() => speaker.Context.AFSMainForm.TopMost));
					AFSConfigWindow window = OpenPreferences(speaker, out shown);
					Assert.Equal(new object[] { true, "Porch", "new", false, true, true, true }, shown);
					speaker.Invoke(delegate() {
						Speaker.Get<CheckBox>(window, "requirePasswordCheckBox").Checked = true;
						Speaker.Get<CheckBox>(window, "startAtLoginCheckBox").Checked = false;
						window.Close();
					});
					// Ticking requirePassword publishes again with pw=true, and unticking
					// start-at-login removes the Run value.
					Speaker.WaitForLine(@"^NetService: published ""\w+@Porch"" .* pw=true( |$)", logStart);
					Assert.Null(run.GetValue(Product));
				}
			} finally {
				// Runs even when an assert fails: the settings are reset, and the Run value is
				// restored, or deleted when there was none before.
				Speaker.ResetSettings();
				if (before != null) {
					run.SetValue(Product, before);
				} else {
					run.DeleteValue(Product, false);
				}
				run.Close();
			}
		}

		/// <summary>
		/// A proxy on 127.0.0.1 that opens each CONNECT tunnel to itself, as a TLS server with the
		/// certificate of Fixtures/update.pfx, records the request line sent through the tunnel and
		/// answers with Response, the asked bundle id in place of {0}.
		/// </summary>
		class UpdateServer : IDisposable {
			/// <summary>
			/// Request lines in arrival order, one per served tunnel. Each is added after its reply
			/// is written, so a larger count means the reply has already gone out.
			/// </summary>
			public readonly List<string> Requests = new List<string>();
			/// <summary>
			/// Set by the test thread and read by the listener thread. It is a format string whose
			/// {0} receives the bundle id.
			/// </summary>
			public volatile string Response;
			/// <summary>
			/// Port 0 lets the system choose a free port, which Check reads back from
			/// LocalEndpoint.
			/// </summary>
			public readonly TcpListener Listener = new TcpListener(IPAddress.Loopback, 0);
			public static readonly X509Certificate2 Certificate = new X509Certificate2(Fixtures.PathOf("update.pfx"), "");

			public UpdateServer() {
				Listener.Start();
				new Thread(delegate() {
					try {
						// Serves one connection at a time. Any of the caught exceptions ends the
						// thread, including the one from AcceptTcpClient after Listener.Stop.
						while (true) {
							using (TcpClient client = Listener.AcceptTcpClient()) {
								StreamReader reader = new StreamReader(client.GetStream(), Encoding.ASCII);
								// Reads and drops the CONNECT line and its headers, up to the
								// blank line.
								while (!string.IsNullOrEmpty(reader.ReadLine())) {
								}
								// After this reply, the client starts the TLS handshake on the
								// same socket.
								byte[] connected = Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n");
								client.GetStream().Write(connected, 0, connected.Length);
								SslStream tunnel = new SslStream(client.GetStream());
								tunnel.AuthenticateAsServer(Certificate);
								reader = new StreamReader(tunnel, Encoding.ASCII);
								// Keeps only the first line inside the tunnel, such as the GET
								// line with its query, and then skips the headers.
								string request = reader.ReadLine();
								while (!string.IsNullOrEmpty(reader.ReadLine())) {
								}
								// The bundle id runs up to the next space or ampersand. When the
								// request has none, the group is empty and {0} becomes an empty
								// string.
								byte[] data = Encoding.UTF8.GetBytes(string.Format(Response, Regex.Match(request, @"bundleid=([^ &]+)").Groups[1].Value));
								tunnel.Write(data, 0, data.Length);
								lock (Requests) {
									Requests.Add(request);
								}
							}
						}
					} catch (SocketException) {
					} catch (ObjectDisposedException) {
					} catch (IOException) {
					} catch (AuthenticationException) {
					}
				}) { IsBackground = true }.Start();
			}

			public void Dispose() {
				// Closes the listening socket so the accept loop throws and ends. The thread is a
				// background thread, so it does not hold the process open.
				Listener.Stop();
			}
		}

		static string Ok(string body) {
			// Content-Length counts the UTF-8 bytes of the body, not its characters.
			return "HTTP/1.0 200 OK\r\nContent-Type: text/xml\r\nContent-Length: " + Encoding.UTF8.GetByteCount(body) + "\r\n\r\n" + body;
		}

		/// <summary>
		/// One update entry under the bundle-id key, with displayVersion set to version and the
		/// message "Plays louder", which Check looks for in the update window.
		/// </summary>
		static string Plist(string version) {
			return Ok("<plist version=\"1.0\"><dict><key>{0}</key><array><dict><key>displayVersion</key><string>" + version
				+ "</string><key>downloadPage</key><string>http://example.com/</string><key>directDownload</key><string>http://example.com/a.exe</string>"
				+ "<key>updateMessage</key><string>Plays louder</string></dict></array></dict></plist>");
		}

		/// <summary>
		/// Starts a speaker whose last update check is 16 days old (and saved so) and says what
		/// happened: "asked" the update URL, "offered" 99.0 in an update window (then closed), and
		/// "saved" the check as done now.
		/// </summary>
		static string Check(UpdateServer server, string response, bool autoCheck = true) {
			server.Response = response;
			// Requests already served are skipped, so this speaker's request is the one at index
			// count.
			int count = server.Requests.Count;
			List<string> happened = new List<string>();
			using (Speaker speaker = new Speaker(delegate() {
				S.AutoUpdateCheck = autoCheck;
				// A check dated 16 days back, saved before the speaker starts, is what the
				// start-up check sees and acts on.
				S.LastUpdateCheck = DateTime.Now.AddDays(-16);
				S.Save();
				// Sends the program's HTTPS request as a CONNECT to the UpdateServer's port.
				WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + ((IPEndPoint)server.Listener.LocalEndpoint).Port + "/");
			})) {
				// With the automatic check off, no request is expected, so the wait is short.
				if (Speaker.Wait(() => server.Requests.Count > count, autoCheck ? 5000 : 300)) {
					// The request line must GET the path and query of the checker's private
					// mUpdateURL over HTTP/1.0 or HTTP/1.1.
					Assert.Matches("^GET " + Regex.Escape(new Uri(Speaker.Get<string>(speaker.Field<object>("mUpdateChecker"), "mUpdateURL")).PathAndQuery) + @" HTTP/1\.[01]$", server.Requests[count]);
					happened.Add("asked");
					// If no update window appears within 300 ms, the update counts as not offered.
					Form window = OpenForm(speaker, form => form is UpdateWindow, 300);
					if (window != null) {
						// (?s) lets .* cross the line breaks between the version text and the
						// message.
						Assert.Matches(@"(?s) is 99\.0\..*Plays louder", speaker.Invoke(() => Speaker.Get<Label>(window, "infoLabel").Text));
						// Later, inside its panel where it can be clicked, closes it.
						Assert.True(speaker.Invoke(delegate() {
							Button later = Speaker.Get<Button>(window, "laterButton");
							// Bounds are in the parent's client coordinates, so this checks that
							// the button lies wholly inside its panel.
							bool shown = later.Parent.ClientRectangle.Contains(later.Bounds);
							later.PerformClick();
							return shown;
						}));
						Assert.True(Speaker.Wait(() => speaker.Invoke(() => window.IsDisposed), 2000));
						happened.Add("offered");
					}
				}
				// Counts as saved only if the stored LastUpdateCheck, reloaded from disk, is less
				// than a minute old; the 16-day-old value fails this test.
				if (speaker.Invoke(delegate() {
					S.Reload();
					return S.LastUpdateCheck > DateTime.Now.AddMinutes(-1);
				})) {
					happened.Add("saved");
				}
			}
			return string.Join(" ", happened);
		}

		[Fact]
		public void AnOverdueUpdateCheckAsksTheUpdateUrlAndOffersOnlyANewerVersion() {
			IWebProxy proxy = WebRequest.DefaultWebProxy;
			// The update server's certificate is trusted, as a CA's would be; the check asks it only over TLS.
			ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => certificate.GetCertHashString() == UpdateServer.Certificate.GetCertHashString();
			try {
				using (UpdateServer server = new UpdateServer()) {
					// 99.0 is newer, so it is asked, offered and saved. 0.1 and the program's own
					// version are saved but not offered. A 500 reply and a cut-off plist are asked
					// but not saved. With the automatic check off, nothing happens.
					Assert.Equal("asked offered saved", Check(server, Plist("99.0")));
					Assert.Equal("asked saved", Check(server, Plist("0.1")));
					Assert.Equal("asked saved", Check(server, Plist(typeof(Program).Assembly.GetName().Version.ToString())));
					Assert.Equal("asked", Check(server, "HTTP/1.0 500 Internal Server Error\r\nContent-Length: 0\r\n\r\n"));
					Assert.Equal("asked", Check(server, Ok("<plist version=\"1.0\"><dict><key>{0}</key><array>")));
					Assert.Equal("", Check(server, Plist("99.0"), false));
				}
			} finally {
				Speaker.ResetSettings();
				WebRequest.DefaultWebProxy = proxy;
				ServicePointManager.ServerCertificateValidationCallback = null;
			}
		}

		[Fact]
		public void CloseHidesTheWindowTheTrayShowsItAgainAndTheNextStartIsHiddenAsLeft() {
			try {
				using (Speaker speaker = new Speaker()) {
					AFSServerWindow form = speaker.Context.AFSMainForm;
					Action close = delegate() {
						// Calls the protected Control.OnClick, as a real click would. Closing only
						// hides the window.
						speaker.Invoke(() => typeof(Control).GetMethod("OnClick", Private).Invoke(speaker.Field<PictureButton>("closeButton"), new object[] { EventArgs.Empty }));
						Assert.False(speaker.Invoke(() => form.Visible));
					};
					close();
					// Calls the private double-click handler directly, with a two-click
					// left-button event from the tray icon.
					speaker.Invoke(() => typeof(AFSServerWindow).GetMethod("notifyIcon_MouseDoubleClick", Private).Invoke(form,
						new object[] { speaker.Field<NotifyIcon>("notifyIcon"), new MouseEventArgs(MouseButtons.Left, 2, 0, 0, 0) }));
					Assert.True(speaker.Invoke(() => form.Visible));
					close();
					speaker.Invoke(() => Item(speaker, "^Show").PerformClick());
					Assert.True(speaker.Invoke(() => form.Visible));
					close();
					// Disposing the speaker while the window is hidden disposes the form and
					// stores StartMinimized as true, as the reload below shows.
					speaker.Dispose();
					Assert.True(form.IsDisposed);
				}
				S.Reload();
				Assert.True(S.StartMinimized);

				// The next start is hidden. Showing the window and then ending with it shown
				// stores StartMinimized as false.
				using (Speaker speaker = new Speaker(null, false)) {
					Assert.False(speaker.Invoke(() => speaker.Context.AFSMainForm.Visible));
					speaker.Invoke(() => Item(speaker, "^Show").PerformClick());
					Assert.True(speaker.Invoke(() => speaker.Context.AFSMainForm.Visible));
				}
				S.Reload();
				Assert.False(S.StartMinimized);
			} finally {
				Speaker.ResetSettings();
			}
		}

		[Fact]
		public void AboutManualSupportAndVisitOpenTheirWindowOrShowTheAddress() {
			// A unique folder per run holds the scripts and their output, and is deleted in
			// finally.
			string folder = Path.Combine(Path.GetTempPath(), "window-tests-" + Guid.NewGuid().ToString("N"));
			string viewer = Environment.GetEnvironmentVariable("MONO_HELP_VIEWER");
			string path = Environment.GetEnvironmentVariable("PATH");
			try {
				using (Speaker speaker = new Speaker()) {
					ClickLater(speaker, "^About");
					AboutBox about = (AboutBox)OpenForm(speaker, form => form is AboutBox, 5000);
					Assert.NotNull(about);
					Assert.True(speaker.Invoke(() => about.Modal));
					Assert.Equal(AirfoilServer.Properties.Resources.AboutBox.Size, speaker.Invoke(() => about.BackgroundImage.Size));
					Control scroller = speaker.Invoke(() => about.Controls[0]);
					// Lines is a public property of the scroller. Its first two entries are the
					// bold product name and the version.
					Assert.Equal(new string[] { "<b>" + Product, "Version 1.0.0" }, ((string[])scroller.GetType().GetProperty("Lines").GetValue(scroller)).Take(2));
					speaker.Invoke(about.Close);
					Assert.True(Speaker.Wait(() => about.IsDisposed, 2000), "About box not closed");

					// Mono's help call runs MONO_HELP_VIEWER with the file's name, which the viewer
					// finds in the folder the program starts in, the one that holds the program.
					Script(Path.Combine(folder, "viewer"), "printf '%s\\n' \"$(pwd)\" \"$@\" > " + folder + "/help");
					Environment.SetEnvironmentVariable("MONO_HELP_VIEWER", Path.Combine(folder, "viewer"));
					ClickLater(speaker, "Manual");
					Assert.True(Speaker.Wait(() => File.Exists(Path.Combine(folder, "help")), 5000), "no help viewer");
					string[] help = File.ReadAllLines(Path.Combine(folder, "help"));
					// CodeBase is a file URI, and LocalPath turns it into a path, so the viewer
					// must have started in the program's folder.
					Assert.Equal(Path.GetDirectoryName(new Uri(typeof(Program).Assembly.CodeBase).LocalPath), help[0]);
					Assert.Matches(@"^\w+Speakers\.chm$", help[1]);
					// Path.Combine(help) joins the folder line and the file-name line into the
					// manual's full path. The file must begin with the ASCII bytes ITSF.
					Assert.Equal("ITSF", Encoding.ASCII.GetString(File.ReadAllBytes(Path.Combine(help)), 0, 4));

					// Mono 6.8 starts no browser for an address (it finds xdg-open but does not run
					// it), so the address is shown.
					Environment.SetEnvironmentVariable("PATH", Path.Combine(folder, "none"));
					// Each pair holds a tray menu pattern and the address that the message text
					// must end with.
					foreach (string[] link in new string[][] { new string[] { "^Contact Support", "http://www.vendor.example/support/supportRequest.php" }, new string[] { "^Visit", "http://www.vendor.example/" } }) {
						ClickLater(speaker, link[0]);
						Form message = OpenForm(speaker, IsMessageBox, 5000);
						Assert.NotNull(message);
						Assert.EndsWith(" " + link[1], speaker.Invoke(() => Speaker.Get<string>(message, "msgbox_text")));
						speaker.Invoke(message.Close);
						// Waits until no message box is open, so the next click's box is not
						// mistaken for this one.
						Assert.True(Speaker.Wait(() => OpenForm(speaker, IsMessageBox, 0) == null, 2000), "message box not closed");
					}
				}
			} finally {
				// Setting a variable back to null removes it when it was unset before.
				Environment.SetEnvironmentVariable("MONO_HELP_VIEWER", viewer);
				Environment.SetEnvironmentVariable("PATH", path);
				if (Directory.Exists(folder)) {
					Directory.Delete(folder, true);
				}
			}
		}
	}
}
