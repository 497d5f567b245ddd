using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using AirfoilServer;
using AirfoilServer.Glue;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests {
	/// <summary>
	/// The program's own context with a real AFSServerController on a UI thread of its own, joined
	/// as Program.Main joins them, with the settings back at their defaults. The console is
	/// recorded, and the sound device's capture goes to one file for the whole test run.
	/// </summary>
	class Speaker : IDisposable {
		public static readonly string CapturePath = Path.Combine(Path.GetTempPath(), "speaker-tests-" + Guid.NewGuid().ToString("N") + ".wav");
		static readonly ConsoleLog sLog = new ConsoleLog();

		public AFSServerController Controller;
		public AFSApplicationContext_GUI Context;
		public int Port;

		static Speaker() {
			Environment.SetEnvironmentVariable("DSOUND_CAPTURE", CapturePath);
			// Mono's X11 input method is not safe with windows on several UI threads, one for each
			// speaker here: with it, the process crashes at times in XFilterEvent.
			Environment.SetEnvironmentVariable("MONO_WINFORMS_XIM_STYLE", "disabled");
			Console.SetOut(sLog);
			// Mono's synchronization contexts for Windows Forms all post through a control of the
			// process's first UI thread, whose loop the first speaker's Exit ends; without them, a
			// web request completes on the thread pool, as the update check expects.
			WindowsFormsSynchronizationContext.AutoInstall = false;
		}

		public Speaker() : this(null) {
		}

		/// <summary>
		/// setup runs on the UI thread after the settings are reset (unless reset is false), before
		/// the context is made. The last update check is set to now, so that no test asks the
		/// update URL unless its setup says so.
		/// </summary>
		public Speaker(Action setup, bool reset = true) {
			int logStart = sLog.Lines.Count;
			ManualResetEvent ready = new ManualResetEvent(false);
			Thread thread = new Thread(delegate() {
				if (reset) {
					ResetSettings();
				}
				if (setup != null) {
					setup();
				}
				Controller = new AFSServerController();
				foreach (string name in new string[] { "CurrentConnectionDidChange", "CurrentConnectionTimeDidChange", "CurrentStatusTextDidChange" }) {
					MethodInfo handler = typeof(Program).GetMethod("serverController_" + name, BindingFlags.NonPublic | BindingFlags.Static);
					typeof(AFSServerController).GetEvent(name).AddEventHandler(Controller, Delegate.CreateDelegate(typeof(EventHandler), handler));
				}
				Context = new AFSApplicationContext_GUI(Controller);
				Program.Ctx = Context;
				Program.ServerController = Controller;
				Context.Run();
				ready.Set();
				Application.Run(Context);
			});
			thread.IsBackground = true;
			thread.SetApartmentState(ApartmentState.STA);
			thread.Start();
			ready.WaitOne();
			Port = int.Parse(WaitForLine(@"^NetService: published .* port (\d+)", logStart).Groups[1].Value);
		}

		/// <summary>
		/// Every setting back at its default, saved. (Mono's Reset reloads what was saved.) The last
		/// update check is now, so that no test asks the update URL unless its setup says so.
		/// </summary>
		public static void ResetSettings() {
			AirfoilServer.Properties.Settings settings = AirfoilServer.Properties.Settings.Default;
			foreach (System.Configuration.SettingsProperty property in settings.Properties) {
				settings[property.Name] = System.ComponentModel.TypeDescriptor.GetConverter(property.PropertyType).ConvertFromInvariantString((string)property.DefaultValue);
			}
			settings.LastUpdateCheck = DateTime.Now;
			settings.Save();
		}

		public static List<string> Log {
			get { return sLog.Lines; }
		}

		/// <summary>
		/// The first console line from index start on that matches pattern, waiting up to 10 s.
		/// </summary>
		public static Match WaitForLine(string pattern, int start) {
			Match match = null;
			Assert.True(Wait(delegate() {
				lock (sLog.Lines) {
					for (int i = start; i < sLog.Lines.Count; i++) {
						match = Regex.Match(sLog.Lines[i], pattern);
						if (match.Success) {
							return true;
						}
					}
				}
				return false;
			}, 10000), "no console line matching " + pattern);
			return match;
		}

		public static bool Wait(Func<bool> condition, int milliseconds) {
			DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
			while (!condition()) {
				if (DateTime.Now > end) {
					return false;
				}
				Thread.Sleep(20);
			}
			return true;
		}

		public T Invoke<T>(Func<T> function) {
			return (T)Context.AFSMainForm.Invoke(function);
		}

		public void Invoke(Action action) {
			Context.AFSMainForm.Invoke(action);
		}

		/// <summary>
		/// A private field of the main window, such as one of its controls.
		/// </summary>
		public T Field<T>(string name) {
			return Get<T>(Context.AFSMainForm, name);
		}

		/// <summary>
		/// A private field of any object.
		/// </summary>
		public static T Get<T>(object target, string name) {
			return (T)target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
		}

		/// <summary>
		/// The tray menu's Exit, which closes the window and stops the controller. (Under Mono only
		/// the process's first message loop ends on it; the thread is left to the end of the run.)
		/// </summary>
		public void Dispose() {
			if (!Context.AFSMainForm.IsDisposed) {
				Invoke(delegate() {
					Field<ToolStripMenuItem>("exitToolStripMenuItem").PerformClick();
				});
			}
		}

		/// <summary>
		/// The sound device's capture from byte offset on (after the WAV header).
		/// </summary>
		public static byte[] Captured(long offset) {
			using (FileStream file = new FileStream(CapturePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
				byte[] data = new byte[Math.Max(0, file.Length - 44 - offset)];
				file.Seek(44 + offset, SeekOrigin.Begin);
				file.Read(data, 0, data.Length);
				return data;
			}
		}

		public static long CaptureLength {
			get { return File.Exists(CapturePath) ? new FileInfo(CapturePath).Length - 44 : 0; }
		}

		class ConsoleLog : TextWriter {
			public List<string> Lines = new List<string>();
			TextWriter mOut = Console.Out;

			public override Encoding Encoding {
				get { return Encoding.UTF8; }
			}

			public override void WriteLine(string value) {
				lock (Lines) {
					Lines.Add(value);
				}
				mOut.WriteLine(value);
			}
		}
	}
}
