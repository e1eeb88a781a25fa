/*
 * Draws a ring of dots as an animated busy indicator over a linear gradient background, with a
 * centred label on top. A Windows Forms timer is off until EnableProgress is set. On each tick it
 * advances a phase counter and invalidates the control, and OnPaint reads that phase to give each
 * dot its opacity, so the brightest dot steps around the ring. GetCircleSize sets the dot size
 * from the control size, dot count and filling rate. The tick period is the cycle time split
 * across the dots and is recomputed whenever ProgressInterval or CircleCount changes.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace CircularProgressProject
{
    public class CircularProgressCtrl : UserControl
    {
        private System.Windows.Forms.Label label;
        private System.Windows.Forms.Timer timer;
        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Number of dots on the ring; below 4, GetCircleSize returns 0 and nothing is drawn.
        /// </summary>
        protected int m_nCircleCount;
        /// <summary>
        /// Share of the ring's circumference that the dots cover together.
        /// </summary>
        protected double m_dFillingRate;
        /// <summary>
        /// Base dot colour; painting replaces only its alpha.
        /// </summary>
        protected Color m_colorCircle;
        /// <summary>
        /// Index of the faintest dot; the dot just before it is fully opaque.
        /// </summary>
        protected int m_nProgressPhase;
        /// <summary>
        /// Time in ms for one full turn of the bright dot, not the tick period.
        /// </summary>
        protected int m_nProgressInterval;
        protected Color m_StartColor;
        protected Color m_EndColor;
        protected LinearGradientMode m_LinearGradientMode;
        protected bool m_bGradientOnParent;

        public CircularProgressCtrl()
        {
            InitializeComponent();

            m_nCircleCount = 10;
            m_dFillingRate = 0.9;
            m_colorCircle = Color.FromArgb(70, 70, 70);
            m_nProgressPhase = 1;
            m_nProgressInterval = 1500;
            m_StartColor = Color.Black;
            m_EndColor = Color.White;
            m_LinearGradientMode = LinearGradientMode.Vertical;
            m_bGradientOnParent = false;
            // With these defaults, 1500 / 10 gives a tick every 150 ms.
            UpdateTimerInterval();
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.label = new System.Windows.Forms.Label();
            this.timer = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();
            // 
            // label
            // 
            this.label.BackColor = System.Drawing.Color.Transparent;
            this.label.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F,
                    System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)0));
            this.label.ForeColor = System.Drawing.Color.FromArgb(50, 50, 50);
            this.label.Location = new System.Drawing.Point(30, 45);
            this.label.Name = "label";
            this.label.Size = new System.Drawing.Size(48, 17);
            this.label.TabIndex = 0;
            this.label.Text = "100%";
            this.label.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // timer
            // 
            this.timer.Tick += new System.EventHandler(this.timer_Tick);
            // 
            // CircularProgressCtrl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.Transparent;
            this.Controls.Add(this.label);
            this.DoubleBuffered = true;
            this.Name = "CircularProgressCtrl";
            this.Size = new System.Drawing.Size(111, 99);
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Dispose components.
        /// </summary>
        void cleanup() {
            if (components != null) components.Dispose();
        }

        public bool EnableProgress
        {
            get { return this.timer.Enabled; }
            // The timer's Enabled state is read and written directly, so the animation stays
            // stopped until this is set to true.
            set { if (this.timer.Enabled != value) this.timer.Enabled = value; }
        }

        public int ProgressInterval
        {
            get { return m_nProgressInterval; }
            set
            {
                m_nProgressInterval = value;
                UpdateTimerInterval();
            }
        }

        public int CircleCount
        {
            get { return m_nCircleCount; }
            set
            {
                m_nCircleCount = value;
                UpdateTimerInterval();
            }
        }

        public double FillingRate
        {
            get { return m_dFillingRate; }
            // No repaint is requested here; the new rate shows at the next paint.
            set { m_dFillingRate = value; }
        }

        public Label LabelProgress
        {
            // Exposes the label so callers can set its text, which starts as "100%".
            get { return label; }
        }

        public Color PageStartColor
        {
            get { return m_StartColor; }
            set
            {
                if (m_StartColor != value)
                {
                    m_StartColor = value;
                    Invalidate();
                }
            }
        }

        public Color PageEndColor
        {
            get { return m_EndColor; }
            set
            {
                if (m_EndColor != value)
                {
                    m_EndColor = value;
                    Invalidate();
                }
            }
        }

        public LinearGradientMode LinearGradientMode
        {
            get { return m_LinearGradientMode; }
            set
            {
                if (m_LinearGradientMode != value)
                {
                    m_LinearGradientMode = value;
                    Invalidate();
                }
            }
        }

        public bool GradientOnParent
        {
            get { return m_bGradientOnParent; }
            set
            {
                // Read only in OnPaintBackground, so the change shows at the next background
                // paint.
                m_bGradientOnParent = value;
            }
        }

        /// <summary>
        /// Execute when rendering the control.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            SolidBrush br = null;
            int circleSize;

            circleSize = GetCircleSize(); // circle size
            // This also covers counts below 4, so the modulo by m_nCircleCount in the loop below
            // never sees zero.
            if (circleSize <= 0)
            {
                base.OnPaint(e);
                return; // too small size
            }

            // The subtraction and halving are done in integers before widening to double, so dot
            // centres sit half a dot inside the smaller side.
            double radius = (Math.Min(this.Size.Width, this.Size.Height) - circleSize) / 2; // radius of circle's center

            // center position of the control
            Point center = new Point(Size.Width / 2, Size.Height / 2);

            // back-up the old smoothing mode and take new one
            SmoothingMode pOldSmoothing;
            pOldSmoothing = e.Graphics.SmoothingMode;
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;

            for (int i = 0; i < m_nCircleCount; ++i)
            {
                // color after shading
                int nColor = (((i + m_nCircleCount - m_nProgressPhase % m_nCircleCount) % m_nCircleCount) + 1) * 255 / m_nCircleCount;
                Color colorCircle = Color.FromArgb(nColor, m_colorCircle);
                br = new SolidBrush(colorCircle);

                // Dot i sits at angle i*2π/N from the positive x axis; since screen y grows
                // downward, higher indexes and the advancing phase move clockwise.
                Rectangle rect = new Rectangle(center.X + (int)(radius * Math.Cos(i * 2 * Math.PI / m_nCircleCount)),
                    center.Y + (int)(radius * Math.Sin(i * 2 * Math.PI / m_nCircleCount)), 0, 0);

                // A zero-size rectangle at the dot centre, grown by half the size each way,
                // becomes a square of side 2*(circleSize/2) centred on it.
                rect.Inflate(circleSize / 2, circleSize / 2);
                e.Graphics.FillEllipse(br, rect);
                br?.Dispose();
            }

            // restore
            e.Graphics.SmoothingMode = pOldSmoothing;
            base.OnPaint(e);
        }

        /// <summary>
        /// Update label position.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            Point pt;
            // The label stays centred on every resize.
            pt = new Point((this.Size.Width - LabelProgress.Width) / 2, (this.Size.Height - LabelProgress.Height) / 2);
            LabelProgress.Location = pt;
            base.OnResize(e);
        }

        /// <summary>
        /// Execute when rendering the background of the control.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            Rectangle theRect = new Rectangle();

            Point point = e.Graphics.RenderingOrigin;
            Brush br = null;

            if (m_bGradientOnParent && this.Parent != null)
            {
                // The parent's client rectangle is shifted into this control's coordinates, so the
                // gradient spans the whole parent and this control shows its slice.
                theRect = this.Parent.ClientRectangle;
                theRect.X -= this.Location.X;
                theRect.Y -= this.Location.Y;
            }
            else
            {
                theRect = ClientRectangle;
            }
            // Growing by one pixel on each side keeps the brush rectangle at least 2 by 2 even for
            // an empty client area, since LinearGradientBrush rejects a zero width or height.
            theRect.Inflate(1, 1);
            br = new LinearGradientBrush(theRect, m_StartColor, m_EndColor, m_LinearGradientMode);

            theRect.Inflate(-1, -1);
            // Only the clip area is filled, but the brush is laid out over the full rectangle, so
            // colours line up across partial repaints.
            e.Graphics.FillRectangle(br, e.ClipRectangle);
            br?.Dispose();

            // restore
            e.Graphics.RenderingOrigin = point;
        }

        protected int GetCircleSize()
        {
            int n;
            double dPrevRadiusMax;
            double dRadiusMax;
            double dRadiusCenter;

            if (m_nCircleCount < 4)
                return 0;

            // Two pixels of the smaller side are kept as margin.
            dPrevRadiusMax = Math.Min(Size.Width, Size.Height) - 2; //margin

            dRadiusMax = 0;
            for (n = 0; n < 4; ++n)
            {
                dRadiusCenter = Math.PI * (dPrevRadiusMax - dRadiusMax);
                // Once the dot estimate reaches the usable diameter, no dot fits, and returning 0
                // stops painting.
                if (dRadiusCenter <= 0) return 0;
                dRadiusMax = m_dFillingRate * dRadiusCenter / m_nCircleCount;
            }

            return (int)dRadiusMax;
        }

        /// <summary>
        /// Update timer interval with progress interval & circle count.
        /// </summary>
        protected void UpdateTimerInterval()
        {
            // Skipping this avoids dividing by zero. The result is at least 1 ms, the shortest
            // interval the timer takes, when the interval is shorter than the dot count.
            if (this.m_nCircleCount <= 0)
                return;

            // For example, 1500 ms over 10 dots gives 150 ms.
            int value = Math.Max(1, this.m_nProgressInterval / this.m_nCircleCount);

            if (this.timer.Interval != value)
            {
                this.timer.Interval = value;
            }
        }

        /// <summary>
        /// Timer tick event.
        /// </summary>
        private void timer_Tick(object sender, EventArgs e)
        {
            // The phase wraps within the range 0 to CircleCount-1; with no dots it stays.
            if (m_nCircleCount > 0)
                m_nProgressPhase = (m_nProgressPhase + 1) % m_nCircleCount;
            // The repaint lets OnPaint redraw the dots with the new phase.
            this.Invalidate();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // cleanup disposes the container, which holds the timer because the timer was
                // created with it; the label, as a child control, goes with base.Dispose.
                try
                {
                    // Dispose components
                    cleanup();
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                base.Dispose(false);
            }
        }
    }
}
