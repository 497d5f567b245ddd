/*
 * Starts the single-instance application. Main installs the exception handler, exits if another
 * copy of the same executable is running, and picks the log level from settings or, with Shift
 * held at launch, from a debug dialog. It then builds the server controller and hooks its events.
 * The GUI context is created, stored in Ctx before it is run, and drives the message loop. The
 * controller's handlers copy its status strings to the main form when the context is the GUI one,
 * and always to the console.
 */
using System;
using System.Windows.Forms;
using System.Diagnostics;
using System.Runtime.InteropServices;
using AirfoilServer.GUI;
using AirfoilServer.Glue;


namespace AirfoilServer
{
    static class Program
    {
        /// <summary>
        /// Used to bring the window of an already running instance to the front.
        /// </summary>
        [DllImport("user32.dll")]
        static extern IntPtr SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// Shared by other code through Program.Ctx (the server creates its publish timer from it),
        /// so it is assigned before ctx.Run().
        /// </summary>
        public static IAFSApplicationContext Ctx;

        // The views
        public static AFSConfigWindow ConfigWindow;

        // The model
        public static AFSServerController ServerController;
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            UnhandledExceptionHandler.Install();

            // A second launch exits before any logging, server or window is created.
            if (AppIsAlreadyRunning())
            {
                Application.Exit();
                return;
            }


            int curDebugLevel = Properties.Settings .Default .DebugLevel;

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Holding Shift at launch opens the debug options dialog, whose level replaces the one
            // read from settings for this run's logging.
            if (Control.ModifierKeys == Keys.Shift)
            {
                AFSDebugOptions options = new AFSDebugOptions();
                options.ShowDialog();
                curDebugLevel = options.DebugLevel;
                options.Dispose();
            }
            AFSLogging.Enable(curDebugLevel);

            AFSLogging.Write("AirfoilSpeakers: {0} {1}", Application.ProductName, Application.ProductVersion);

            ServerController = new AFSServerController();
            ServerController.CurrentConnectionDidChange += new EventHandler(serverController_CurrentConnectionDidChange);
            ServerController.CurrentConnectionTimeDidChange += new EventHandler(serverController_CurrentConnectionTimeDidChange);
            ServerController.CurrentStatusTextDidChange += new EventHandler(serverController_CurrentStatusTextDidChange);

            AFSApplicationContext_GUI ctx = new AFSApplicationContext_GUI(ServerController);
            Ctx = ctx;
            ctx.Run();

            // Blocks in the message loop until the application exits.
            Application.Run(ctx);
        }

        /// <summary>
        /// Looks for another process with the same name but a different Id whose executable path
        /// matches ignoring case, so a same-named program from another folder does not count. The
        /// first match has its main window brought forward.
        /// </summary>
        private static bool AppIsAlreadyRunning()
        {
            Process current = Process.GetCurrentProcess();
            foreach (Process process in Process.GetProcessesByName(current.ProcessName))
            {
                if (process.Id != current.Id)
                {
                    if (process.MainModule.FileName.ToLower() == current.MainModule.FileName.ToLower())
                    {
                        SetForegroundWindow(process.MainWindowHandle);
                        return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// A null RemoteComputerName is treated as having no current connection, which is why the
        /// console shows the waiting message.
        /// </summary>
        static void serverController_CurrentStatusTextDidChange(object sender, EventArgs e)
        {
            AFSApplicationContext_GUI ctx = Ctx as AFSApplicationContext_GUI;
            if (ctx != null)
            {
                ctx.AFSMainForm.ComputerName = ServerController.RemoteComputerName;
                ctx.AFSMainForm.NotifyIconStatusText = ServerController.FullStatusText;
                ctx.AFSMainForm.StatusText = ServerController.SmallStatusText;
            }
            if (ServerController.RemoteComputerName != null)
            {
                Console.WriteLine("Current connection: {0}", ServerController.RemoteComputerName);
            }
            else
            {
                Console.WriteLine("Waiting for connection...");
            }
        }

        /// <summary>
        /// Only the short status text is refreshed here; the computer name and tray text are left
        /// unchanged.
        /// </summary>
        static void serverController_CurrentConnectionTimeDidChange(object sender, EventArgs e)
        {
            AFSApplicationContext_GUI ctx = Ctx as AFSApplicationContext_GUI;
            if (ctx == null)
                return;

            ctx.AFSMainForm.StatusText = ServerController.SmallStatusText;
        }

        /// <summary>
        /// Performs the same updates as the status-text handler, so a connection switch refreshes
        /// the form fields and the console line.
        /// </summary>
        static void serverController_CurrentConnectionDidChange(object sender, EventArgs e)
        {
            AFSApplicationContext_GUI ctx = Ctx as AFSApplicationContext_GUI;
            if (ctx != null)
            {
                ctx.AFSMainForm.ComputerName = ServerController.RemoteComputerName;
                ctx.AFSMainForm.NotifyIconStatusText = ServerController.FullStatusText;
                ctx.AFSMainForm.StatusText = ServerController.SmallStatusText;
            }
            if (ServerController.RemoteComputerName != null)
            {
                Console.WriteLine("Current connection: {0}", ServerController.RemoteComputerName);
            }
            else
            {
                Console.WriteLine("Waiting for connection...");
            }
        }
    }
}
