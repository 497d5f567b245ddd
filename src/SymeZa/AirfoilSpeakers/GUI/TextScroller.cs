/*
 * Scrolls multi-line text upward through a Windows Forms control, centring each line and drawing
 * it in bold when it was given with a "<b>" prefix. The Lines setter strips the prefixes into a
 * per-line flag array, stores the joined text and measures each line's height. OnPaint stacks the
 * lines from an offset that a timer advances one pixel per tick. Start begins scrolling and Stop
 * disposes the timer; the offset wraps back to just below the bottom edge once the text has passed
 * its full height.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Drawing;
using System.Windows.Forms;

namespace SymeZa.AirfoilSpeakers.GUI
{
    public class TextScroller : Control
    {
        /// <summary>
        /// Measured with wrapping at the control width; its height is only used as the point where
        /// scrolling wraps.
        /// </summary>
        private Size mFullTextSize;

        /// <summary>
        /// Pixels the text has moved up. Negative values push the first line down, so -Height puts
        /// it just under the bottom edge.
        /// </summary>
        private int mScrollPosition = 0;

        public TextScroller()
        {
            InitializeComponent();

            SetStyle(ControlStyles.SupportsTransparentBackColor, true);
            SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
        }

        private string mText = "";

        [System.ComponentModel.Category("Appearance")]
        [System.ComponentModel.DefaultValue(null)]
        public string[] Lines
        {
            get
            {
                // Flagged lines get "<b>" put back, so reading Lines and assigning it again keeps
                // the bold formatting.
                string[] allLines = mText.Split(new string[] { Environment.NewLine }, StringSplitOptions.None);
                for (int i = 0; i < allLines.Length; i++)
                {
                    // Before the setter has run, the flags are null and mText is empty, giving one
                    // unflagged empty line.
                    if ((mLineFormats != null) && mLineFormats[i])
                    {
                        allLines[i] = "<b>" + allLines[i];
                    }
                }
                return allLines;
            }
            set
            {
                StringBuilder buffer = new StringBuilder();
                // This needs one extra slot because AppendLine leaves a trailing newline. For
                // example, two input lines split back into three entries, and the last is empty
                // and unbolded.
                mLineFormats = new bool[value.Length + 1];
                for (int i = 0; i < value.Length; i++)
                {
                    string line = value[i];
                    if (value[i].StartsWith("<b>"))
                    {
                        mLineFormats[i] = true;
                        line = line.Substring(3);
                    }
                    else
                    {
                        mLineFormats[i] = false;
                    }
                    buffer.AppendLine(line);
                }

                mText = buffer.ToString();

                MeasureText();
                Invalidate();
            }
        }

        public void Start()
        {
            // Stopping first keeps a repeated Start from leaving an earlier timer ticking.
            Stop();
            mScrollPosition = -1 * Height;
            mTimer = new Timer();
            // Registering the timer in components lets the control's Dispose release it.
            components.Add(mTimer);
            mTimer.Interval = 50; // in milliseconds (20fps)
            mTimer.Tick += new EventHandler(mTimer_Tick);
            mTimer.Start();
        }

        public void Stop()
        {
            if (mTimer != null)
            {
                mTimer.Stop();
                components.Remove(mTimer);
                mTimer.Dispose();
                mTimer = null;
            }
        }

        private void mTimer_Tick(object sender, EventArgs e)
        {
            mScrollPosition += 1;
            // Wraps once the last of the text has moved above the top edge.
            if (mScrollPosition > mFullTextSize.Height)
            {
                mScrollPosition = -1 * Height;
            }
            Invalidate();
        }

        int[] mLineHeight;
        bool[] mLineFormats;

        private void MeasureText()
        {
            Size maxSize = new Size(Width, int.MaxValue);
            // Line heights are measured separately below without a width limit, and painting uses
            // those heights.
            mFullTextSize = TextRenderer.MeasureText(mText, Font, maxSize, TextFormatFlags.HorizontalCenter);

            string[] lines = Lines;
            mLineHeight = new int[lines.Length];
            Font boldFont = null;
            try
            {
                if (mLineFormats != null)
                {
                    // The bold font is built once per pass rather than per line, and the finally
                    // block disposes it.
                    boldFont = new Font(Font, FontStyle.Bold);
                }
                for (int i = 0; i < lines.Length; i++)
                {
                    string line = lines[i];
                    Font measureFont = Font;
                    if ((mLineFormats != null) && mLineFormats[i])
                    {
                        measureFont = boldFont;
                        // This removes the "<b>" that the Lines getter added back.
                        line = line.Substring(3);
                    }
                    // An empty line is measured as a space so it still takes one line of height
                    // instead of zero.
                    if (lines[i].Length == 0)
                    {
                        line = " ";
                    }
                    Size s = TextRenderer.MeasureText(line, measureFont, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.HorizontalCenter);
                    mLineHeight[i] = s.Height;
                }
            }
            finally
            {
                if (boldFont != null)
                {
                    boldFont.Dispose();
                }
            }
            // New text restarts its scroll from just below the bottom edge.
            mScrollPosition = -1 * Height;
        }

        protected override void OnPaint(PaintEventArgs pe)
        {
            base.OnPaint(pe);

            Point p = new Point();
            // Each line is centred in a rectangle as wide as the control.
            p.X = 0;

            // For example, with a control height of 100 the position starts at -100, so the first
            // line is drawn at y = 100, just out of view.
            p.Y = -1 * mScrollPosition;

            string[] lines = Lines;

            Font boldFont = null;
            try
            {
                if (mLineFormats != null)
                {
                    boldFont = new Font(Font, FontStyle.Bold);
                }
                for (int i = 0; i < lines.Length; i++)
                {
                    string line = lines[i];
                    Font paintFont = Font;
                    if ((mLineFormats != null) && mLineFormats[i])
                    {
                        paintFont = boldFont;
                        line = line.Substring(3);
                    }
                    // Each line is drawn in a rectangle of its own measured height, so bold and
                    // regular lines stack without overlap.
                    TextRenderer.DrawText(pe.Graphics, line, paintFont, new Rectangle(p, new Size(Width, mLineHeight[i])), ForeColor, TextFormatFlags.HorizontalCenter);
                    p.Y += mLineHeight[i];
                }
            }
            finally
            {
                if (boldFont != null)
                {
                    boldFont.Dispose();
                }
            }
        }
        
        #region Designer Crap
        // User Code
        protected override void Dispose(bool disposing)
        {
            // The timer is held in components, so disposing the control stops the scrolling too.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private System.ComponentModel.IContainer components;
        private Timer mTimer;

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }
        #endregion
    }
}
