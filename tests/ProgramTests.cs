/*
 * Drives the program through Speaker, which runs its context on a UI thread of its own and records
 * the console, to check start-up, publishing, port choice and exit, the debug-level setting, the
 * logging filter and the report of an exception raised on the UI thread. Controls are read on that
 * thread through Invoke, and each test reads log lines only from where it began.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using AirfoilServer;
using AirfoilServer.GUI;
using Xunit;

namespace Tests {
	public class ProgramTests {
		[Fact]
		public void StartsWaitingAndPublishesTheSpeakerUntilExit() {
			int logStart = Speaker.Log.Count;
			using (Speaker speaker = new Speaker()) {
				// Groups: 1 is the name before the @, 2 the machine name, 3 the port and 4 the TXT
				// strings, which the NetService stub prints each after one space.
				Match published = Speaker.WaitForLine(@"^NetService: published ""(\w+)@(.+)"" type _airfoilspeaker._tcp. port (\d+) TXT (.*)$", logStart);
				Assert.Equal(Environment.MachineName, published.Groups[2].Value);
				Assert.Contains("pw=false", published.Groups[4].Value.Split(' '));

				Assert.Equal("Waiting...", speaker.Invoke(() => speaker.Field<Label>("serverLabel").Text));
				Assert.Equal("Waiting for connection...", speaker.Invoke(() => speaker.Field<Label>("statusLabel").Text));
				Assert.Equal(12, speaker.Invoke(() => speaker.Field<ContextMenuStrip>("notifyContextMenu").Items.Count));
				Assert.True(speaker.Invoke(() => speaker.Context.AFSMainForm.Visible));
				using (Sender sender = new Sender(int.Parse(published.Groups[3].Value))) {
					Assert.Equal(200, sender.Request("OPTIONS").Status);
				}

				// Exit is clicked here so the stop can be checked inside the block; the using's
				// own Dispose clicks Exit only while the window is not disposed.
				speaker.Dispose();
				Speaker.WaitForLine(@"^NetService: stopped ""\w+@", logStart);
				Assert.False(speaker.Context.AFSMainForm.Visible);
			}
		}

		[Fact]
		public void PublishesAnotherPortWhen5000IsTaken() {
			// Holding 5000 makes the speaker pick another port; if something else already holds
			// it, the speaker faces the same case and nothing is released.
			TcpListener taken = new TcpListener(IPAddress.Any, 5000);
			try {
				taken.Start();
			} catch (SocketException) {
				taken = null;
			}
			using (Speaker speaker = new Speaker()) {
				Assert.NotEqual(5000, speaker.Port);
				using (Sender sender = new Sender(speaker.Port)) {
					Assert.Equal(200, sender.Request("OPTIONS").Status);
				}
			}
			if (taken != null) {
				taken.Stop();
			}
		}
	
		[Fact]
		public void DebugOptionsStartAtTheSavedLevelAndLoggingFollowsTheEnabledLevel() {
			// Speaker's settings for Mono's Windows Forms come before its first window.
			int start = Speaker.Log.Count;
			AirfoilServer.Properties.Settings.Default.DebugLevel = 2;
			using (AFSDebugOptions options = new AFSDebugOptions()) {
				Assert.Equal(2, options.DebugLevel);
				options.Controls.OfType<ComboBox>().Single().SelectedIndex = 3;
				Assert.Equal(3, options.DebugLevel);
			}
			// Reload goes back to the saved values, dropping the unsaved level set above.
			AirfoilServer.Properties.Settings.Default.Reload();

			AFSLogging.Enable(1);
			AFSLogging.Write(2, "verbose {0}", 2);
			AFSLogging.Write("normal {0}", 1);
			AFSLogging.Write(0, "always {0}", 0);
			AFSLogging.Enable(0);
			AFSLogging.Write("normal {0}", 1);
			List<string> written = Speaker.Log.GetRange(start, Speaker.Log.Count - start);
			// The prefixes filter out the speaker's other lines; at level 1 the level-2 line is
			// dropped, and at level 0 the line written without a level is dropped too.
			Assert.Equal(new[] { "normal 1", "always 0" }, written.Where(line => line.StartsWith("normal") || line.StartsWith("always") || line.StartsWith("verbose")));
		}

		[Fact]
		public void AnExceptionOnTheUIThreadIsLoggedAndShown() {
			using (Speaker speaker = new Speaker(UnhandledExceptionHandler.Install)) {
				int start = Speaker.Log.Count;
				// Window messages are where the UI thread's exceptions arise; a BeginInvoke keeps its own.
				speaker.Invoke(delegate() {
					Label label = speaker.Field<Label>("serverLabel");
					PaintEventHandler fail = null;
					fail = delegate(object sender, PaintEventArgs e) {
						// The handler removes itself first, so only the first repaint throws.
						label.Paint -= fail;
						throw new InvalidOperationException("test failure");
					};
					label.Paint += fail;
					// Invalidate only queues a repaint, so the throw happens later in the message
					// loop and not inside this Invoke.
					label.Invalidate();
				});
				Form box = null;
				// Polls the open forms on the UI thread for up to 3 s until the message box
				// appears.
				Assert.True(Speaker.Wait(() => (box = speaker.Invoke(() => Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.GetType().Name == "MessageBoxForm"))) != null, 3000), "no message box");
				Assert.Contains("Unhandled exception: System.InvalidOperationException: test failure", Speaker.Log.GetRange(start, Speaker.Log.Count - start).FirstOrDefault(line => line.StartsWith("Unhandled")));
				speaker.Invoke(() => box.Close());
				Assert.Equal("Waiting...", speaker.Invoke(() => speaker.Field<Label>("serverLabel").Text));
			}
		}
	}
}
