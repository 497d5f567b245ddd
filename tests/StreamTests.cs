/*
 * Runs whole AirTunes sessions between the test Sender and a Speaker and checks what the
 * controller, the main window and the sound device's capture show: encrypted audio, timing and
 * sync, resends, volume, flush, digest passwords, health, bad input and the meters. Played audio
 * is found by searching the capture for a stretch of the expected PCM, and private state is read
 * by reflection, with UI objects read on the speaker's thread.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using AirfoilServer.AirTunes;
using AirfoilServer.GUI;
using AirfoilServer.SpecMeter;
using Xunit;

namespace Tests {
	/// <summary>
	/// A sender's session with the speaker from OPTIONS to TEARDOWN, through the program's own
	/// context; what plays is read from the sound device's capture.
	/// </summary>
	public class StreamTests {
		/// <summary>
		/// One 2048-bit key for every test: the sender encrypts its AES key with it, and
		/// KeyedSpeaker stores its private parts as the speaker's key.
		/// </summary>
		static readonly RSACryptoServiceProvider sKey = new RSACryptoServiceProvider(2048);
		static readonly List<byte[]> sTone = Fixtures.ReadFrames("tone.frames");

		/// <summary>
		/// A speaker whose RSA key setting is the tests' key.
		/// </summary>
		static Speaker KeyedSpeaker(Action setup = null) {
			// The setup runs on the UI thread after the reset and before the context is made;
			// modulus, exponent and private exponent are stored as Base64.
			return new Speaker(delegate() {
				RSAParameters key = sKey.ExportParameters(true);
				AirfoilServer.Properties.Settings.Default.AirTunesKeyN = Convert.ToBase64String(key.Modulus);
				AirfoilServer.Properties.Settings.Default.AirTunesKeyE = Convert.ToBase64String(key.Exponent);
				AirfoilServer.Properties.Settings.Default.AirTunesKeyD = Convert.ToBase64String(key.D);
				if (setup != null) {
					setup();
				}
			});
		}

		/// <summary>
		/// Tries only offsets that are multiples of 4, one 16-bit stereo sample frame, so a match
		/// starts on a frame boundary; -1 when part is absent.
		/// </summary>
		static int Find(byte[] data, byte[] part) {
			for (int i = 0; i + part.Length <= data.Length; i += 4) {
				int j = 0;
				while (j < part.Length && data[i + j] == part[j]) {
					j++;
				}
				if (j == part.Length) {
					return i;
				}
			}
			return -1;
		}

		/// <summary>
		/// What the capture holds from where pcm begins in it (found by pcm's second to 353rd
		/// frames), once all of pcm's length has played; null when that does not happen in 5 s.
		/// </summary>
		static byte[] CapturedSignal(long start, byte[] pcm) {
			// Bytes 4 to 1411: 352 frames of 4 bytes, after the first frame.
			byte[] head = pcm.Skip(4).Take(1408).ToArray();
			byte[] signal = null;
			Speaker.Wait(delegate() {
				byte[] captured = Speaker.Captured(start);
				// The match lies one frame into pcm, so 4 bytes back is where pcm begins; no match
				// gives -5 and fails the next check.
				int onset = Find(captured, head) - 4;
				if (onset >= 0 && captured.Length >= onset + pcm.Length) {
					signal = captured.Skip(onset).Take(pcm.Length).ToArray();
				}
				return signal != null;
			}, 5000);
			return signal;
		}

		/// <summary>
		/// The sequence number of the last new audio packet that the speaker has taken in.
		/// </summary>
		static ushort LastSequenceNumber(Speaker speaker) {
			// CurrentConnection is read on the UI thread; the fields below it are then read by
			// reflection from the test thread.
			object player = Speaker.Get<object>(Speaker.Get<object>(speaker.Invoke(() => speaker.Controller.CurrentConnection), "mAudioConnection"), "mPlayer");
			return Speaker.Get<ushort>(player, "mLastSeqNum");
		}

		/// <summary>
		/// The largest sample of 16-bit PCM.
		/// </summary>
		static int Peak(byte[] pcm) {
			int peak = 0;
			for (int i = 0; i + 1 < pcm.Length; i += 2) {
				// Little-endian signed samples, widened to int before Abs so -32768 gives 32768.
				peak = Math.Max(peak, Math.Abs((int)(short)(pcm[i] | pcm[i + 1] << 8)));
			}
			return peak;
		}

		[Fact]
		public void SessionIsAnsweredShownAndTornDownAndANewSenderTakesOver() {
			using (Speaker speaker = KeyedSpeaker())
			using (Sender sender = new Sender(speaker.Port)) {
				Sender.Response options = sender.Request("OPTIONS");
				Assert.Equal(200, options.Status);
				Assert.Contains("ANNOUNCE", options.Headers["Public"]);
				// The name goes out in ANNOUNCE's X-Apple-Client-Name header and comes back as the
				// remote name and label.
				Assert.Equal(200, sender.Connect(sKey, "Kitchen").Status);
				Assert.True(sender.ServerPort > 0 && sender.ServerControlPort > 0);

				Assert.True(Speaker.Wait(() => speaker.Invoke(() => speaker.Controller.RemoteComputerName) == "Kitchen", 2000));
				Assert.Equal("Connected to Kitchen", speaker.Invoke(() => speaker.Controller.FullStatusText));
				Assert.Equal("Kitchen", speaker.Invoke(() => speaker.Field<Label>("serverLabel").Text));
				Assert.True(Speaker.Wait(() => speaker.Invoke(() => speaker.Field<Label>("statusLabel").Text) == "Connected for 0:01", 3000));

				using (Sender second = new Sender(speaker.Port)) {
					// The second session ends the first: the speaker closes the first sender's
					// RTSP socket.
					Assert.Equal(200, second.Connect(sKey, "Study").Status);
					Assert.True(Speaker.Wait(() => sender.Closed, 2000));
					Assert.True(Speaker.Wait(() => speaker.Invoke(() => speaker.Controller.RemoteComputerName) == "Study", 2000));

					// After TEARDOWN there is no current connection, the socket is closed and the
					// window waits again.
					Assert.Equal(200, second.Request("TEARDOWN").Status);
					Assert.True(Speaker.Wait(() => speaker.Invoke(() => speaker.Controller.CurrentConnection) == null, 2000));
					Assert.True(second.Closed);
					Assert.Null(speaker.Invoke(() => speaker.Controller.SmallStatusText));
					Assert.Equal("Waiting...", speaker.Invoke(() => speaker.Field<Label>("serverLabel").Text));
				}
			}
		}

		[Fact]
		public void EncryptedAudioIsDecodedAndPlayedSampleForSample() {
			List<byte[]> frames = Fixtures.ReadFrames("mixed.frames");
			byte[] pcm = Fixtures.ReadWavPcm("mixed.wav");
			using (Speaker speaker = KeyedSpeaker())
			using (Sender sender = new Sender(speaker.Port)) {
				// Where this test's audio can begin in the capture file shared by the whole run.
				long start = Speaker.CaptureLength;
				Assert.Equal(200, sender.Connect(sKey).Status);
				// From sequence 100, timestamp 35200 (100 × 352), set to play 0.5 s ahead.
				sender.Stream(frames, 100, 0.5);

				// Decryption and decoding must give exactly the WAV's samples.
				Assert.Equal(pcm, CapturedSignal(start, pcm));
			}
		}

		[Fact]
		public void PlaybackWaitsForTimingAndSyncThenKeepsTheSendersTime() {
			using (Speaker speaker = KeyedSpeaker())
			using (Sender sender = new Sender(speaker.Port)) {
				// The speaker's timing requests are counted but not answered at first.
				sender.AnswersTiming = false;
				Assert.Equal(200, sender.Connect(sKey).Status);
				Assert.True(Speaker.Wait(() => sender.TimingRequests > 0, 2000), "no timing request");
				long start = Speaker.CaptureLength;
				// The sync names a time 4.5 s ahead; after 1 s with no timing answer, every
				// captured sample is still zero.
				sender.Stream(sTone, 100, 4.5);
				Thread.Sleep(1000);
				Assert.Equal(0, Peak(Speaker.Captured(start)));

				// The next request is answered; the sender's clock is ClockOffset ahead, so only
				// the measured delta puts the sound at the time the sync named.
				sender.AnswersTiming = true;
				// About 1 s has passed since the sync named now plus 4.5 s, so this is close to
				// the time it named.
				DateTime syncedTime = DateTime.Now.AddSeconds(3.5);
				int requests = sender.TimingRequests;
				// Waiting for a fresh request makes sure at least one is answered.
				Assert.True(Speaker.Wait(() => sender.TimingRequests > requests, 4000), "no second timing request");
				byte[] head = Fixtures.ReadWavPcm("tone.wav").Skip(4).Take(1408).ToArray();
				byte[] captured = null;
				Assert.True(Speaker.Wait(() => Find(captured = Speaker.Captured(start), head) >= 0, 5000), "nothing played");
				// The capture grows in real time, so its end is now.
				DateTime played = DateTime.Now.AddSeconds(-(captured.Length - Find(captured, head) + 4) / 176400.0);
				// 176400 bytes is one second of 44100 Hz 16-bit stereo, so bytes from onset to end
				// give how long ago the onset played (88200 bytes is 0.5 s); it must come a
				// quarter second after syncedTime, within 0.1 s.
				Assert.InRange((played - syncedTime).TotalSeconds, 0.25 - 0.1, 0.25 + 0.1);
			}
		}

		[Fact]
		public void AGapIsAskedForAndTheResentPacketsPlay() {
			byte[] pcm = Fixtures.ReadWavPcm("tone.wav");
			using (Speaker speaker = KeyedSpeaker())
			using (Sender sender = new Sender(speaker.Port)) {
				Assert.Equal(200, sender.Connect(sKey).Status);
				long start = Speaker.CaptureLength;
				// Indices 10 and 11, sequence numbers 110 and 111, are left out of a stream set
				// 0.8 s ahead.
				sender.Stream(sTone, 100, 0.8, 10, 11);
				Assert.True(Speaker.Wait(() => sender.ResendRequests.Count > 0, 1000), "no resend request");
				// A resend request holds the first missing sequence number and the count: 110 and
				// 2.
				Assert.Equal(new int[] { 110, 2 }, sender.ResendRequests[0]);

				sender.Audio(110, 110 * 352, sTone[10]);
				sender.Audio(111, 111 * 352, sTone[11]);
				// Each new packet that the speaker takes in may ask again; the resent ones follow the last.
				Assert.True(Speaker.Wait(() => LastSequenceNumber(speaker) == 224, 1000), "the stream was not received");
				Thread.Sleep(200);
				int asked = sender.ResendRequests.Count;
				// Sequence 225 follows the last one sent; once the gap is filled, a new packet
				// must bring no new request within 200 ms.
				sender.Audio(225, 225 * 352, sTone[0]);
				Thread.Sleep(200);
				Assert.Equal(asked, sender.ResendRequests.Count);
				// Asked again, whole or in part, until it came.
				Assert.All(sender.ResendRequests, request => Assert.True(request[0] >= 110 && request[0] + request[1] <= 112));

				// The late frames land in place, so the capture holds the whole tone without a
				// gap.
				Assert.Equal(pcm, CapturedSignal(start, pcm));
			}
		}

		[Fact]
		public void VolumeLowersThenMutesWhatPlays() {
			using (Speaker speaker = KeyedSpeaker())
			using (Sender sender = new Sender(speaker.Port)) {
				int changes = 0;
				speaker.Invoke(() => speaker.Controller.CurrentConnectionVolumeDidChange += delegate { changes++; });
				Assert.Equal(200, sender.Connect(sKey).Status);
				// Volume comes in dB in a SET_PARAMETER body; -15 dB is 10^(-15/20) ≈ 0.178 as a
				// gain.
				Assert.Equal(200, sender.Request("SET_PARAMETER", "volume: -15.000000\r\n", "text/parameters").Status);
				Assert.True(Speaker.Wait(() => speaker.Invoke(() => changes) == 1, 2000));
				Assert.Equal(0.178, speaker.Invoke(() => speaker.Controller.CurrentConnection.PlaybackVolume), 3);
				Assert.Equal(0.178, speaker.Invoke(() => speaker.Field<AirfoilServer.GUI.StyledTrackBar>("volumeSlider").Value), 3);

				long start = Speaker.CaptureLength;
				sender.Stream(sTone, 100, 0.3);
				Thread.Sleep(1800);
				// The tone's peak is 16383; -15 dB is 0.178 of it.
				Assert.InRange(Peak(Speaker.Captured(start)), 2900, 2930);

				// -144 dB makes the gain 0, so the capture stays silent below.
				Assert.Equal(200, sender.Request("SET_PARAMETER", "volume: -144.000000\r\n", "text/parameters").Status);
				Assert.True(Speaker.Wait(() => speaker.Invoke(() => changes) == 2, 2000));
				Assert.Equal(0, speaker.Invoke(() => speaker.Controller.CurrentConnection.PlaybackVolume), 3);
				start = Speaker.CaptureLength;
				sender.Stream(sTone, 300, 0.3);
				Thread.Sleep(1800);
				Assert.Equal(0, Peak(Speaker.Captured(start)));
				// It did play: the meters saw the tone.
				Assert.True(speaker.Invoke(() => speaker.Controller.CurrentConnection.Meters.GetLogSpectrum(21).Max()) > 0.5f);
			}
		}

		[Fact]
		public void FlushDropsTheBufferedAudio() {
			using (Speaker speaker = KeyedSpeaker())
			using (Sender sender = new Sender(speaker.Port)) {
				Assert.Equal(200, sender.Connect(sKey).Status);
				long start = Speaker.CaptureLength;
				sender.Stream(sTone, 100, 1.5);
				// The speaker takes a few hundred ms to decrypt and decode the packets; the flush
				// follows the last one, well before the first is due to play.
				Assert.True(Speaker.Wait(() => LastSequenceNumber(speaker) == 224, 1000), "the stream was not received");
				// Sequence 225 and timestamp 79200 (225 × 352) are just past the last packet sent.
				Assert.Equal(200, sender.Request("FLUSH", null, null, "RTP-Info: seq=225;rtptime=79200").Status);
				// Covers when the flushed frames would have played: 1.5 s ahead plus 125 × 352
				// samples, near 1 s.
				Thread.Sleep(3000);
				Assert.Equal(0, Peak(Speaker.Captured(start)));

				// A new range from 300 must play at full level after the flush.
				sender.Stream(sTone, 300, 0.3);
				Assert.True(Speaker.Wait(() => Peak(Speaker.Captured(start)) > 16000, 3000), "audio after the flush did not play");
			}
		}

		[Fact]
		public void APasswordIsAskedForWithADigestChallenge() {
			using (Speaker speaker = KeyedSpeaker(delegate() {
				AirfoilServer.Properties.Settings.Default.PasswordEnabled = true;
				AirfoilServer.Properties.Settings.Default.Password = "secret";
			}))
			using (Sender sender = new Sender(speaker.Port)) {
				Sender.Response challenge = sender.Request("OPTIONS");
				Assert.Equal(401, challenge.Status);
				// Group 1 is the realm, group 2 the nonce; Digest below is given the realm "raop"
				// itself.
				string nonce = System.Text.RegularExpressions.Regex.Match(challenge.Headers["WWW-Authenticate"], "^Digest realm=\"(.+)\", nonce=\"(.+)\"$").Groups[2].Value;
				Assert.NotEmpty(nonce);

				sender.Authorization = Digest("secret", "raop", nonce, "OPTIONS");
				Assert.Equal(200, sender.Request("OPTIONS").Status);
				sender.Authorization = Digest("wrong", "raop", nonce, "OPTIONS");
				Assert.Equal(401, sender.Request("OPTIONS").Status);
			}
		}

		/// <summary>
		/// The RFC 2617 digest without qop: MD5 of HA1, nonce and HA2 in lowercase hex, with HA1
		/// over user, realm and password and HA2 over method and URI.
		/// </summary>
		static string Digest(string password, string realm, string nonce, string method) {
			Func<string, string> md5 = text => BitConverter.ToString(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant();
			string response = md5(md5("tester:" + realm + ":" + password) + ":" + nonce + ":" + md5(method + ":rtsp://127.0.0.1/1"));
			return string.Format("Digest username=\"tester\", realm=\"{0}\", nonce=\"{1}\", uri=\"rtsp://127.0.0.1/1\", response=\"{2}\"", realm, nonce, response);
		}

		[Fact]
		public void HealthFallsWhenPacketsStopAndComesBackInTheLabelsColours() {
			using (Speaker speaker = KeyedSpeaker())
			using (Sender sender = new Sender(speaker.Port)) {
				List<AFSConnectionHealth> changes = new List<AFSConnectionHealth>();
				List<Color> colours = new List<Color>();
				List<Color> serverColours = new List<Color>();
				// Added on the UI thread; records each new health with both labels' colours at
				// that moment.
				speaker.Invoke(() => speaker.Controller.CurrentConnectionHealthDidChange += delegate {
					changes.Add(speaker.Controller.CurrentConnection.Health);
					colours.Add(speaker.Field<Label>("statusLabel").ForeColor);
					serverColours.Add(speaker.Field<Label>("serverLabel").ForeColor);
				});
				Assert.Equal(200, sender.Connect(sKey).Status);
				// Only frames 100 to 109 go out, then the packets stop.
				sender.Stream(sTone.Take(10).ToList(), 100, 0.3);
				Assert.True(Speaker.Wait(() => speaker.Invoke(() => changes.Count) == 1, 3000), "not unhappy");
				Assert.True(Speaker.Wait(() => speaker.Invoke(() => changes.Count) == 2, 4000), "not dead");
				// Sequence 110, next in line, brings the connection back to healthy.
				sender.Audio(110, 110 * 352, sTone[10]);
				Assert.True(Speaker.Wait(() => speaker.Invoke(() => changes.Count) == 3, 1000), "not healthy again");
				Assert.Equal(new[] { AFSConnectionHealth.Unhappy, AFSConnectionHealth.Dead, AFSConnectionHealth.Healthy }, speaker.Invoke(() => changes.ToArray()));
				Assert.Equal(new[] { Color.Yellow, Color.Red, Color.White }, speaker.Invoke(() => colours.ToArray()));
				Assert.Equal(new[] { Color.Yellow, Color.Red, Color.White }, speaker.Invoke(() => serverColours.ToArray()));
			}
		}

		[Fact]
		public void BadRequestsAndPacketsAreRefusedOrDroppedAndTheSpeakerGoesOn() {
			using (Speaker speaker = new Speaker())
			using (Sender sender = new Sender(speaker.Port)) {
				// A request line without URI or version gets 400, and the same connection still
				// serves OPTIONS.
				Assert.Equal(400, sender.Send("NONSENSE\r\n\r\n").Status);
				Assert.Equal(200, sender.Request("OPTIONS").Status);
				// No RSA key is set, so an encrypted stream is refused; a plain one plays.
				Assert.Equal(500, sender.Connect(sKey).Status);
				Assert.Equal(200, sender.Connect(null).Status);

				long start = Speaker.CaptureLength;
				sender.Sync(100 * 352, sender.Now + 0.3);
				// Eight bytes is less than the 12-byte RTP header that Audio builds.
				byte[] shortPacket = new byte[8];
				shortPacket[0] = 0x80;
				shortPacket[1] = 0x60;
				sender.SendAudio(shortPacket);
				// Sequence 100 goes out with payload type 0x61 instead of Audio's default 0x60.
				sender.Audio(100, 100 * 352, sTone[0], 0x61);
				for (int i = 1; i < 20; i++) {
					sender.Audio((ushort)(100 + i), (uint)(100 + i) * 352, sTone[i]);
				}
				Assert.True(Speaker.Wait(() => Peak(Speaker.Captured(start)) > 16000, 3000), "good packets did not play");
				// The speaker must not name 100 as the first sequence of a resend request.
				Assert.DoesNotContain(sender.ResendRequests, request => request[0] == 100);
			}
		}
	
		[Fact]
		public void TheSliderSetsTheVolumeAndTheMetersShowTheTone() {
			using (Speaker speaker = KeyedSpeaker()) {
				StyledTrackBar slider = speaker.Field<StyledTrackBar>("volumeSlider");
				FXSpecMetersView meters = speaker.Field<FXSpecMetersView>("fxSpecMetersView");
				Func<float[]> bars = () => speaker.Invoke(() => Speaker.Get<float[]>(meters, "mNewResults"));
				// With no connection the slider is disabled at 0; a connection enables it at 1,
				// the full gain.
				Assert.False(speaker.Invoke(() => slider.Enabled));
				Assert.Equal(0, speaker.Invoke(() => slider.Value));

				Sender sender = new Sender(speaker.Port);
				Assert.Equal(200, sender.Connect(sKey).Status);
				Assert.True(Speaker.Wait(() => speaker.Invoke(() => slider.Enabled), 2000));
				Assert.Equal(1, speaker.Invoke(() => slider.Value));
				speaker.Invoke(() => slider.Value = 0.5f);
				Assert.Equal(0.5, speaker.Invoke(() => speaker.Controller.CurrentConnection.PlaybackVolume), 3);

				// 1002 Hz is in band 10 of 21, from 40 Hz to 20 kHz on a log scale.
				sender.Stream(sTone, 100, 0.3);
				// bars reads the view's private results on the UI thread and may return null, so
				// each check tests for that.
				Assert.True(Speaker.Wait(() => bars() != null && bars()[10] > 0.8f, 2000), "the tone's band did not rise");
				// Until the meters' window is all tone (the next fill), its onset spreads over every band.
				float[] shown = null;
				// Bands 9 and 11, beside the tone's band, are left out; the wait ends once the
				// rest are below 0.1, and the next line checks that last reading.
				Speaker.Wait(() => (shown = bars()).Take(9).Concat(shown.Skip(12)).All(bar => bar < 0.1f), 1000);
				Assert.All(shown.Take(9).Concat(shown.Skip(12)), bar => Assert.True(bar < 0.1f));

				// More bars while the tone plays: the next ticks show them all. (An exception in a tick
				// ends the UI thread's loop under Mono, and the process with it.)
				speaker.Invoke(() => meters.BarSegments = 30);
				Assert.True(Speaker.Wait(() => bars() != null && bars().Length == 30, 1000), "the bars did not follow the count");
				// A view disposed while it shows a connection's meters stops polling them.
				Assert.False(speaker.Invoke(delegate() {
					FXSpecMetersView view = new FXSpecMetersView();
					view.Meters = speaker.Controller.CurrentConnection.Meters;
					view.Dispose();
					// A fresh view given the live meters and disposed at once, on the UI thread,
					// must have its timer off.
					return Speaker.Get<System.Windows.Forms.Timer>(view, "mTimer").Enabled;
				}));

				Assert.Equal(200, sender.Request("TEARDOWN").Status);
				// After TEARDOWN the meters' results return to null and the slider is disabled
				// again.
				Assert.True(Speaker.Wait(() => bars() == null, 2000), "the meters did not clear");
				Assert.False(speaker.Invoke(() => slider.Enabled));
				sender.Dispose();
			}
		}
	}
}
