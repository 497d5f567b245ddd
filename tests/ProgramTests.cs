using System;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

namespace Tests {
	public class ProgramTests {
		[Fact]
		public void StartsWaitingAndPublishesTheSpeakerUntilExit() {
			int logStart = Speaker.Log.Count;
			using (Speaker speaker = new Speaker()) {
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

				speaker.Dispose();
				Speaker.WaitForLine(@"^NetService: stopped ""\w+@", logStart);
				Assert.False(speaker.Context.AFSMainForm.Visible);
			}
		}

		[Fact]
		public void PublishesAnotherPortWhen5000IsTaken() {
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
	}
}
