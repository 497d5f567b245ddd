/*
 * Shows the state of the current incoming audio connection in a small borderless, rounded,
 * always-on-top-capable window with a tray icon and menu. The window shows a name, a status line,
 * the track title from metadata, a volume slider and spectrum meters. The constructor subscribes
 * to the server controller's connection events before building the controls. OnLoad starts the
 * controller and OnClosed stops it. The close button only hides the window, so the tray menu's
 * exit item is the path that closes it and raises ExitRequested. Dragging anywhere on the form's
 * own surface moves it, since there is no system title bar.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Net.Sockets;
using SymeZa.AirfoilSpeakers.Utilities;

namespace SymeZa.AirfoilSpeakers.GUI
{
    class AFSServerWindow : Form
    {
        /// <summary>
        /// Created with the window; its automatic check runs once from OnLoad.
        /// </summary>
        private ApplicationSupport.UpdateChecker mUpdateChecker = new ApplicationSupport.UpdateChecker("com.symeza.AirfoilSpeakersWindows", false);

        #region Private Members

        /// <summary>
        /// Supplies the current connection, its meter and change events; set once in the
        /// constructor and used by every display refresh.
        /// </summary>
        private AFSServerController mServerController;

        /// <summary>
        /// Raised by the tray exit item only after Close has already run OnClosed, with null event
        /// args.
        /// </summary>
        public EventHandler ExitRequested;

        #endregion
        #region Public Methods

        /// <summary>
        /// The tray icon and its context menu were created with this container, so disposing it
        /// also removes the tray icon.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #endregion
        #region Windows Form Designer generated code

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Label serverLabel;
        private SymeZa.AirfoilSpeakers.SpecMeter.FXSpecMetersView fxSpecMetersView;
        private StyledTrackBar volumeSlider;
        private PictureButton closeButton;
        private System.Windows.Forms.Label statusLabel;
        private System.Windows.Forms.NotifyIcon notifyIcon;
        private System.Windows.Forms.ContextMenuStrip notifyContextMenu;
        private System.Windows.Forms.ToolStripMenuItem showAirfoilSpeakersToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem exitToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem preferencesToolStripMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator2;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItem1;
        private System.Windows.Forms.ToolStripMenuItem currentStatusToolStripMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator3;
        private System.Windows.Forms.ToolStripMenuItem airfoilSpeakersManualToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem aboutAirfoilSpeakersToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem contactSupportToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem visitSymeZacomToolStripMenuItem;
        private System.Windows.Forms.Label labelSourceStatus;
        
        /// <summary>
        /// Besides layout, this binds TopMost to the AlwaysOnTop setting with OnPropertyChanged, so
        /// changing that setting at runtime updates the window immediately.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AFSServerWindow));
            this.serverLabel = new System.Windows.Forms.Label();
            this.statusLabel = new System.Windows.Forms.Label();
            this.notifyIcon = new System.Windows.Forms.NotifyIcon(this.components);
            this.notifyContextMenu = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.showAirfoilSpeakersToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.preferencesToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
            this.toolStripMenuItem1 = new System.Windows.Forms.ToolStripMenuItem();
            this.currentStatusToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.airfoilSpeakersManualToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.aboutAirfoilSpeakersToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.contactSupportToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.visitSymeZacomToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator3 = new System.Windows.Forms.ToolStripSeparator();
            this.exitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.closeButton = new SymeZa.AirfoilSpeakers.GUI.PictureButton();
            this.fxSpecMetersView = new SymeZa.AirfoilSpeakers.SpecMeter.FXSpecMetersView();
            this.volumeSlider = new SymeZa.AirfoilSpeakers.GUI.StyledTrackBar();
            this.labelSourceStatus = new System.Windows.Forms.Label();
            this.notifyContextMenu.SuspendLayout();
            this.SuspendLayout();
            // 
            // serverLabel
            // 
            this.serverLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.serverLabel.AutoEllipsis = true;
            this.serverLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 16F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.serverLabel.ForeColor = System.Drawing.Color.White;
            this.serverLabel.Location = new System.Drawing.Point(12, 29);
            this.serverLabel.Name = "serverLabel";
            this.serverLabel.Size = new System.Drawing.Size(244, 27);
            this.serverLabel.TabIndex = 1;
            this.serverLabel.Text = "Waiting...";
            this.serverLabel.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // 
            // statusLabel
            // 
            this.statusLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.statusLabel.ForeColor = System.Drawing.Color.White;
            this.statusLabel.Location = new System.Drawing.Point(12, 59);
            this.statusLabel.Name = "statusLabel";
            this.statusLabel.Size = new System.Drawing.Size(244, 13);
            this.statusLabel.TabIndex = 10;
            this.statusLabel.Text = "Ready for connection...";
            this.statusLabel.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // 
            // notifyIcon
            // 
            this.notifyIcon.ContextMenuStrip = this.notifyContextMenu;
            this.notifyIcon.Icon = ((System.Drawing.Icon)(resources.GetObject("notifyIcon.Icon")));
            this.notifyIcon.Text = "Airfoil Speakers";
            this.notifyIcon.Visible = true;
            this.notifyIcon.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this.notifyIcon_MouseDoubleClick);
            // 
            // notifyContextMenu
            // 
            this.notifyContextMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.showAirfoilSpeakersToolStripMenuItem,
            this.preferencesToolStripMenuItem,
            this.toolStripSeparator2,
            this.toolStripMenuItem1,
            this.currentStatusToolStripMenuItem,
            this.toolStripSeparator1,
            this.airfoilSpeakersManualToolStripMenuItem,
            this.aboutAirfoilSpeakersToolStripMenuItem,
            this.contactSupportToolStripMenuItem,
            this.visitSymeZacomToolStripMenuItem,
            this.toolStripSeparator3,
            this.exitToolStripMenuItem});
            this.notifyContextMenu.Name = "notifyContextMenu";
            this.notifyContextMenu.Size = new System.Drawing.Size(213, 220);
            // 
            // showAirfoilSpeakersToolStripMenuItem
            // 
            this.showAirfoilSpeakersToolStripMenuItem.Image = ((System.Drawing.Image)(resources.GetObject("showAirfoilSpeakersToolStripMenuItem.Image")));
            this.showAirfoilSpeakersToolStripMenuItem.Name = "showAirfoilSpeakersToolStripMenuItem";
            this.showAirfoilSpeakersToolStripMenuItem.Size = new System.Drawing.Size(212, 22);
            this.showAirfoilSpeakersToolStripMenuItem.Text = "Show Airfoil Speakers";
            this.showAirfoilSpeakersToolStripMenuItem.Click += new System.EventHandler(this.showAirfoilSpeakersToolStripMenuItem_Click);
            // 
            // preferencesToolStripMenuItem
            // 
            this.preferencesToolStripMenuItem.Name = "preferencesToolStripMenuItem";
            this.preferencesToolStripMenuItem.Size = new System.Drawing.Size(212, 22);
            this.preferencesToolStripMenuItem.Text = "Preferences...";
            this.preferencesToolStripMenuItem.Click += new System.EventHandler(this.preferencesToolStripMenuItem_Click);
            // 
            // toolStripSeparator2
            // 
            this.toolStripSeparator2.Name = "toolStripSeparator2";
            this.toolStripSeparator2.Size = new System.Drawing.Size(209, 6);
            // 
            // toolStripMenuItem1
            // 
            this.toolStripMenuItem1.Enabled = false;
            this.toolStripMenuItem1.Name = "toolStripMenuItem1";
            this.toolStripMenuItem1.Size = new System.Drawing.Size(212, 22);
            this.toolStripMenuItem1.Text = "Current Status:";
            // 
            // currentStatusToolStripMenuItem
            // 
            this.currentStatusToolStripMenuItem.Enabled = false;
            this.currentStatusToolStripMenuItem.Name = "currentStatusToolStripMenuItem";
            this.currentStatusToolStripMenuItem.Size = new System.Drawing.Size(212, 22);
            this.currentStatusToolStripMenuItem.Text = "Waiting...";
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(209, 6);
            // 
            // airfoilSpeakersManualToolStripMenuItem
            // 
            this.airfoilSpeakersManualToolStripMenuItem.Name = "airfoilSpeakersManualToolStripMenuItem";
            this.airfoilSpeakersManualToolStripMenuItem.Size = new System.Drawing.Size(212, 22);
            this.airfoilSpeakersManualToolStripMenuItem.Text = "Airfoil Speakers Manual...";
            this.airfoilSpeakersManualToolStripMenuItem.Click += new System.EventHandler(this.airfoilSpeakersManualToolStripMenuItem_Click);
            // 
            // aboutAirfoilSpeakersToolStripMenuItem
            // 
            this.aboutAirfoilSpeakersToolStripMenuItem.Name = "aboutAirfoilSpeakersToolStripMenuItem";
            this.aboutAirfoilSpeakersToolStripMenuItem.Size = new System.Drawing.Size(212, 22);
            this.aboutAirfoilSpeakersToolStripMenuItem.Text = "About Airfoil Speakers...";
            this.aboutAirfoilSpeakersToolStripMenuItem.Click += new System.EventHandler(this.aboutAirfoilSpeakersToolStripMenuItem_Click);
            // 
            // contactSupportToolStripMenuItem
            // 
            this.contactSupportToolStripMenuItem.Name = "contactSupportToolStripMenuItem";
            this.contactSupportToolStripMenuItem.Size = new System.Drawing.Size(212, 22);
            this.contactSupportToolStripMenuItem.Text = "Contact Support...";
            this.contactSupportToolStripMenuItem.Click += new System.EventHandler(this.contactSupportToolStripMenuItem_Click);
            // 
            // visitSymeZacomToolStripMenuItem
            // 
            this.visitSymeZacomToolStripMenuItem.Name = "visitSymeZacomToolStripMenuItem";
            this.visitSymeZacomToolStripMenuItem.Size = new System.Drawing.Size(212, 22);
            this.visitSymeZacomToolStripMenuItem.Text = "Visit SymeZa.com...";
            this.visitSymeZacomToolStripMenuItem.Click += new System.EventHandler(this.visitSymeZacomToolStripMenuItem_Click);
            // 
            // toolStripSeparator3
            // 
            this.toolStripSeparator3.Name = "toolStripSeparator3";
            this.toolStripSeparator3.Size = new System.Drawing.Size(209, 6);
            // 
            // exitToolStripMenuItem
            // 
            this.exitToolStripMenuItem.Name = "exitToolStripMenuItem";
            this.exitToolStripMenuItem.Size = new System.Drawing.Size(212, 22);
            this.exitToolStripMenuItem.Text = "Exit Airfoil Speakers";
            this.exitToolStripMenuItem.Click += new System.EventHandler(this.exitToolStripMenuItem_Click);
            // 
            // closeButton
            // 
            this.closeButton.BackgroundImage = global::SymeZa.AirfoilSpeakers.Properties.Resources.HUDCloseButton;
            this.closeButton.DownImage = global::SymeZa.AirfoilSpeakers.Properties.Resources.HUDCloseButtonDown;
            this.closeButton.Location = new System.Drawing.Point(4, 4);
            this.closeButton.Name = "closeButton";
            this.closeButton.NormalImage = global::SymeZa.AirfoilSpeakers.Properties.Resources.HUDCloseButton;
            this.closeButton.Size = new System.Drawing.Size(13, 13);
            this.closeButton.TabIndex = 9;
            this.closeButton.Click += new System.EventHandler(this.closeButton_Click);
            // 
            // fxSpecMetersView
            // 
            this.fxSpecMetersView.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.fxSpecMetersView.Enabled = false;
            this.fxSpecMetersView.ForegroundBarImage = global::SymeZa.AirfoilSpeakers.Properties.Resources.specmeters2_fg;
            this.fxSpecMetersView.Location = new System.Drawing.Point(12, 118);
            this.fxSpecMetersView.Meters = null;
            this.fxSpecMetersView.Name = "fxSpecMetersView";
            this.fxSpecMetersView.Size = new System.Drawing.Size(244, 78);
            this.fxSpecMetersView.TabIndex = 3;
            this.fxSpecMetersView.Text = "fxSpecMetersView1";
            // 
            // volumeSlider
            // 
            this.volumeSlider.Enabled = false;
            this.volumeSlider.HighImage = global::SymeZa.AirfoilSpeakers.Properties.Resources.overlay_speaker_full;
            this.volumeSlider.Location = new System.Drawing.Point(12, 92);
            this.volumeSlider.LowImage = global::SymeZa.AirfoilSpeakers.Properties.Resources.overlay_speaker_mute;
            this.volumeSlider.Name = "volumeSlider";
            this.volumeSlider.Size = new System.Drawing.Size(244, 14);
            this.volumeSlider.TabIndex = 7;
            this.volumeSlider.Text = "styledTrackBar1";
            this.volumeSlider.ThumbImage = global::SymeZa.AirfoilSpeakers.Properties.Resources.HUDSliderKnobRound;
            // 
            // labelSourceStatus
            // 
            this.labelSourceStatus.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.labelSourceStatus.ForeColor = System.Drawing.Color.White;
            this.labelSourceStatus.Location = new System.Drawing.Point(12, 76);
            this.labelSourceStatus.Name = "labelSourceStatus";
            this.labelSourceStatus.Size = new System.Drawing.Size(244, 13);
            this.labelSourceStatus.TabIndex = 11;
            this.labelSourceStatus.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // 
            // AFSServerWindow
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(70)))), ((int)(((byte)(70)))), ((int)(((byte)(70)))));
            this.ClientSize = new System.Drawing.Size(268, 207);
            this.Controls.Add(this.labelSourceStatus);
            this.Controls.Add(this.closeButton);
            this.Controls.Add(this.fxSpecMetersView);
            this.Controls.Add(this.statusLabel);
            this.Controls.Add(this.volumeSlider);
            this.Controls.Add(this.serverLabel);
            this.DataBindings.Add(new System.Windows.Forms.Binding("TopMost", global::SymeZa.AirfoilSpeakers.Properties.Settings.Default, "AlwaysOnTop", true, System.Windows.Forms.DataSourceUpdateMode.OnPropertyChanged));
            this.DoubleBuffered = true;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "AFSServerWindow";
            this.ShowInTaskbar = false;
            this.Text = "Airfoil Speakers";
            this.TopMost = global::SymeZa.AirfoilSpeakers.Properties.Settings.Default.AlwaysOnTop;
            this.notifyContextMenu.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion

        /// <summary>
        /// Used as the width and height of each corner arc's bounding box, so the visible corner
        /// radius is half of this: 20 gives 10-pixel corners.
        /// </summary>
        private int CurveRadius = 20;

        /// <summary>
        /// The connection, volume and health events all share RefreshDisplayDelegate, which
        /// re-reads the whole connection state rather than the event data.
        /// </summary>
        public AFSServerWindow(AFSServerController serverController)
        {
            mServerController = serverController;
            mServerController.InvokeObject = this;
            mServerController.CurrentConnectionDidChange += RefreshDisplayDelegate;
            mServerController.CurrentConnectionVolumeDidChange += RefreshDisplayDelegate;
            mServerController.CurrentConnectionHealthDidChange += RefreshDisplayDelegate;
            mServerController.CurrentConnectionMetadataDidChange += mServerController_CurrentConnectionMetadataDidChange;
            mServerController.CurrentConnectionMetadataImageDidChange += mServerController_CurrentConnectionMetadataImageDidChange;
            
            // Must run before the two calls below, because both read Width and Height, which the
            // ClientSize set here determines.
            InitializeComponent();

            GenerateBackgroundImage();

            // The shape is computed once from the current size; a later resize would not reshape
            // the window.
            this.Region = new Region(GetWindowShape());
            
            // User volume changes go straight to the current connection; with no connection they
            // are dropped.
            volumeSlider.ValueChanged += delegate(object sender, EventArgs e)
            {
                if (mServerController.CurrentConnection == null)
                    return;
                mServerController.CurrentConnection.PlaybackVolume = volumeSlider.Value;
            };
        }

        /// <summary>
        /// Health to colour: degraded is red, falling behind is yellow, anything else or no
        /// connection is white. Both name and status labels get the same colour.
        /// </summary>
        private void SetStatusColor()
        {
            SymeZa.AirTunes.Server.Connection connection = mServerController.CurrentConnection;
            Color foreColor;
            if (connection == null)
            {
                foreColor = Color.White;
            }
            else
            {
                switch (connection.Health)
                {
                    case SymeZa.AirTunes.Server.ConnectionHealth.ConnectionHealthDegraded:
                        foreColor = Color.FromArgb(255, 0, 0);
                        break;

                    case SymeZa.AirTunes.Server.ConnectionHealth.ConnectionHealthFallingBehind:
                        foreColor = Color.Yellow;
                        break;

                    default:
                        foreColor = Color.White;
                        break;
                }
            }

            serverLabel.ForeColor = foreColor;
            statusLabel.ForeColor = foreColor;
        }

        /// <summary>
        /// With a connection, the slider shows and accepts its volume and the meters show the
        /// controller's Meter. Without one, the slider is reset to 0 and disabled and the meters
        /// are detached.
        /// </summary>
        private void RefreshDisplay()
        {
            SymeZa.AirTunes.Server.Connection connection = mServerController.CurrentConnection;

            if (connection != null)
            {
                volumeSlider.Value = connection.PlaybackVolume;
                volumeSlider.Enabled = true;
                fxSpecMetersView.Meters = mServerController.Meter;
            }
            else
            {
                volumeSlider.Value = 0;
                volumeSlider.Enabled = false;
                fxSpecMetersView.Meters = null;
            }


            SetStatusColor();
        }

        private void RefreshDisplayDelegate(Object sender, EventArgs e)
        {
            RefreshDisplay();
        }

        private void mServerController_CurrentConnectionMetadataImageDidChange(object sender, SymeZa.AirTunes.Server.MetadataImageEventArgs e)
        {
        }

        private void mServerController_CurrentConnectionMetadataDidChange(object sender, SymeZa.AirTunes.Server.MetadataEventArgs e)
        {
            // Invoke marshals to the UI thread and blocks the raising thread until the label is
            // updated.
            this.Invoke((MethodInvoker)delegate
            {
                // Metadata without a "title" key clears the line rather than keeping the previous
                // title.
                if (e != null && e.Metadata.ContainsKey("title"))
                {
                    labelSourceStatus.Text = e.Metadata["title"];
                }
                else
                { 
                    labelSourceStatus.Text = "";
                }
                
            });
        }

        private void connection_PlaybackVolumeChanged(Object sender, EventArgs e)
        {
            // Events from anything other than a Connection are ignored.
            SymeZa.AirTunes.Server.Connection connection = sender as SymeZa.AirTunes.Server.Connection;
            if (connection == null)
                return;

            this.Invoke((MethodInvoker)delegate
            {
                volumeSlider.Value = connection.PlaybackVolume;
            });
        }

        /// <summary>
        /// Write-only. Null restores the same "Waiting..." text the designer sets, and every change
        /// reapplies the health colour.
        /// </summary>
        public string ComputerName
        { 
            set
            {
                if (value == null)
                    serverLabel.Text = "Waiting...";
                else
                    serverLabel.Text = value;
                SetStatusColor();
           }
        }

        /// <summary>
        /// Write-only. Null restores the initial "Ready for connection..." text.
        /// </summary>
        public string StatusText
        {
            set
            { 
                if (value == null)
                    statusLabel.Text = "Ready for connection...";
                else
                    statusLabel.Text = value;
                SetStatusColor();
            }
        }

        /// <summary>
        /// Sets the disabled item shown under "Current Status:" in the tray menu; the value is used
        /// as given, with no null substitution.
        /// </summary>
        public string NotifyIconStatusText
        {
            set
            {
                currentStatusToolStripMenuItem.Text = value;
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            mServerController.Stop();
            base.OnClosed(e);
        }

        /// <summary>
        /// The controller and update check start before base.OnLoad raises the Load event.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            mServerController.Run();
            mUpdateChecker.AutoCheckForLatest();
            base.OnLoad(e);
        }

        /// <summary>
        /// The background bitmap is painted with BackColor, so it must be rebuilt when the colour
        /// changes.
        /// </summary>
        protected override void OnBackColorChanged(EventArgs e)
        {
            GenerateBackgroundImage();
            base.OnBackColorChanged(e);
        }

        #region Window Dragging

        /// <summary>
        /// Drag state: set by any mouse button press on the form and cleared on release. Child
        /// controls receive their own mouse events, so they do not start a drag.
        /// </summary>
        private bool mIsDragging = false;
        private Point mClickedPoint;

        protected override void OnMouseDown(MouseEventArgs e)
        {
            mIsDragging = true;
            mClickedPoint = new Point(e.X, e.Y);
            base.OnMouseDown(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            mIsDragging = false;
            base.OnMouseUp(e);
        }

        /// <summary>
        /// The form is moved so the grab point stays under the cursor. For example, pressed at
        /// client (30,10) with the cursor now at screen (500,300), the form moves to (470,290).
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {

            if (mIsDragging)
            {

                Point location = this.PointToScreen(e.Location);
                location.Offset(mClickedPoint.X * -1, mClickedPoint.Y * -1);

                Location = location;
            }
            base.OnMouseMove(e);
        }

        #endregion
        #region Window Shape

        /// <summary>
        /// Traces four quarter arcs clockwise from the top-left (180° start) and closes the figure.
        /// The top and left arcs start at -1, one pixel outside the form edge.
        /// </summary>
        private System.Drawing.Drawing2D.GraphicsPath GetWindowShape()
        {
            System.Drawing.Drawing2D.GraphicsPath ret;

            ret = new System.Drawing.Drawing2D.GraphicsPath();
            ret.StartFigure();
            ret.AddArc(-1, -1, CurveRadius, CurveRadius, 180.0f, 90.0f);
            ret.AddArc(Width - CurveRadius, -1, CurveRadius, CurveRadius, 270.0f, 90.0f);
            ret.AddArc(Width - CurveRadius, Height - CurveRadius, CurveRadius, CurveRadius, 0.0f, 90.0f);
            ret.AddArc(-1, Height - CurveRadius, CurveRadius, CurveRadius, 90.0f, 90.0f);
            ret.CloseFigure();

            return ret;
        }

        /// <summary>
        /// Paints the full-size background: the BackColor fill, then a darker title strip of
        /// caption text height plus 6, a lighter line at its bottom, and the form's Text in white.
        /// With a 13-pixel caption, for example, the strip is 19 pixels tall.
        /// </summary>
        private void GenerateBackgroundImage()
        {
            Image image = new Bitmap(Width, Height);
            Graphics g = Graphics.FromImage(image);
            g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
            using (Brush b = new SolidBrush(BackColor))
                g.FillRectangle(b, ClientRectangle);

            int padding = 6;
            int titleBarHeight;
            Size textSize;
            
            TextFormatFlags flags = TextFormatFlags.PathEllipsis | TextFormatFlags.SingleLine;
            using (Font f = SystemFonts.CaptionFont)
            {
                // Measured with the form size as the proposed size and single-line path-ellipsis
                // flags, so the width used for centring matches a one-line caption.
                textSize = TextRenderer.MeasureText(g, Text, f, Size, flags);
            }
            titleBarHeight = textSize.Height + padding;

            System.Drawing.Drawing2D.GraphicsPath p = new System.Drawing.Drawing2D.GraphicsPath();
            p.StartFigure();
            p.AddLine(0, 0, Width, 0);
            p.AddLine(Width, 0, Width, titleBarHeight);
            p.AddLine(Width, titleBarHeight, 0, titleBarHeight);
            p.AddLine(0, titleBarHeight, 0, 0);
            p.CloseFigure();

            Color titleBackColor = Color.FromArgb(55, 55, 55);
            using (Brush b = new SolidBrush(titleBackColor))
                g.FillPath(b, p);

            Color titleBorderColor = Color.FromArgb(80, 80, 80);
            using (Pen std_pen = new Pen(titleBorderColor))
                g.DrawLine(std_pen, new Point(0, titleBarHeight), new Point(Width - 2, titleBarHeight));

            Point point = new Point();
            // Centres the caption horizontally; a caption wider than the form is clamped to start
            // at the left edge rather than at a negative X.
            point.X = Math.Max(0, (Width - textSize.Width) / 2);
            // The text top is half the padding, 6 / 2 = 3, which centres it vertically in the
            // strip.
            point.Y = (int)Math.Round((double)padding / 2);

            using (Font f = SystemFonts.CaptionFont)
                TextRenderer.DrawText(g, Text, f, point, Color.White);

            g.Flush();
            g.Dispose();

            // The form then draws this bitmap behind its controls.
            BackgroundImage = image;
        }

        #endregion

        /// <summary>
        /// Only hides the window with an animation; the process and tray icon stay active.
        /// </summary>
        private void closeButton_Click(object sender, EventArgs e)
        {
            WindowsHideAnimation.ShowHideAnimated(this, false);
            this.Visible = false;
        }

        /// <summary>
        /// A hidden window is shown with the animation; a visible one is restored from minimized
        /// and brought to the foreground. The Show menu item behaves identically.
        /// </summary>
        private void notifyIcon_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            if (this.Visible == false)
            {
                WindowsHideAnimation.ShowHideAnimated(this, true);
            }
            else
            {
                WindowState = System.Windows.Forms.FormWindowState.Normal;
                this.Visible = true;
                this.Activate();
                this.Focus();
            }
        }

        private void showAirfoilSpeakersToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (this.Visible == false)
            {
                WindowsHideAnimation.ShowHideAnimated(this, true);
            }
            else
            {
                WindowState = System.Windows.Forms.FormWindowState.Normal;
                this.Visible = true;
                this.Activate();
                this.Focus();
            }
        }

        private void exitToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Close runs OnClosed, which stops the controller, before listeners hear the exit
            // request.
            Close();
            if (ExitRequested != null) ExitRequested(this, null);
        }

        private void preferencesToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Keeps a single shared config window in Program.ConfigWindow: it is created when
            // absent or already disposed, and otherwise re-shown and brought to the front.
            if (Program.ConfigWindow == null || Program.ConfigWindow.IsDisposed)
            {
                Program.ConfigWindow = new AFSConfigWindow();
                Program.ConfigWindow.Visible = true;
            }
            else
            {
                Program.ConfigWindow.Visible = true;
                Program.ConfigWindow.BringToFront();
                Program.ConfigWindow.Focus();
            }
        }

        private void airfoilSpeakersManualToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Help.ShowHelp(this, @"AirfoilSpeakers.chm");
        }

        private void aboutAirfoilSpeakersToolStripMenuItem_Click(object sender, EventArgs e)
        {
            AboutBox ab = new AboutBox();
            // Modal with the tray menu as owner; disposed as soon as the dialog returns.
            ab.ShowDialog(notifyContextMenu);
            ab.Dispose();
        }

        private void contactSupportToolStripMenuItem_Click(object sender, EventArgs e)
        {
            const string url = @"http://symeza.com/support/supportRequest.php";
            try
            {
                // Opens the page in the default browser; any failure is reported with the address
                // so the user can visit it manually.
                System.Diagnostics.Process.Start(url);
            }
            catch (Exception)
            {
                MessageBox.Show(String.Format("Airfoil Speakers was unable to launch your default web browser. Please visit {0}", url), "Airfoil Speakers", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void visitSymeZacomToolStripMenuItem_Click(object sender, EventArgs e)
        {
            const string url = @"http://www.symeza.com/";
            try
            {
                System.Diagnostics.Process.Start(@"http://www.symeza.com/");
            }
            catch (Exception)
            {
                MessageBox.Show(String.Format("Airfoil Speakers was unable to launch your default web browser. Please visit {0}", url), "Airfoil Speakers", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void AFSServerWindow_Load(object sender, EventArgs e)
        {

        }

    }
}
