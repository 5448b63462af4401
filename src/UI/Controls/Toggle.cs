/*
 * Draws an animated on/off switch. Setting Value starts a 12 ms timer while the control is shown.
 * Each tick, Step moves _pos linearly toward 0 or 1 using the real time measured by the stopwatch,
 * then stops at the target. OnPaint eases _pos and uses it both to blend the track colour and to
 * place the knob.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace TorraLia.UI.Controls
{
    /// <summary>Animasyonlu açık/kapalı geçiş anahtarı.</summary>
    public class Toggle : Control
    {
        /// <summary>
        /// _pos runs from 0 (off) to 1 (on) and is the animation's progress.
        /// </summary>
        bool _value; float _pos; bool _hover;
        readonly Timer _timer = new Timer { Interval = 12 };
        readonly System.Diagnostics.Stopwatch _clock = new System.Diagnostics.Stopwatch();
        public event EventHandler OnValueChange;

        public Color OnColor { get; set; } = Theme.Success;
        public Color OffColor { get; set; } = Theme.Hex("#CBD0DE");

        public Toggle()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Size = new Size(52, 30);
            Cursor = Cursors.Hand;
            BackColor = Color.Transparent;
            _timer.Tick += (s, e) => Step();
        }

        public bool Value
        {
            get => _value;
            set
            {
                if (_value == value) return;
                _value = value;
                // Animation runs only once the control has a handle and is visible; otherwise the
                // position jumps straight to its end.
                if (IsHandleCreated && Visible) { _clock.Restart(); _timer.Start(); }
                else _pos = value ? 1f : 0f;
                Invalidate();
                // The event fires at once, before the animation finishes.
                OnValueChange?.Invoke(this, EventArgs.Empty);
            }
        }

        void Step()
        {
            float dt = (float)_clock.Elapsed.TotalSeconds;
            _clock.Restart();
            float target = _value ? 1f : 0f;
            // Full travel takes 0.16 s whatever the tick rate, because the step uses the measured
            // elapsed time. For example, a 12 ms tick advances about 0.075.
            _pos += Math.Sign(target - _pos) * dt / 0.16f;
            // Stops once the position reaches or passes the target in the direction of travel,
            // snapping it exactly.
            if ((target - _pos) * (_value ? 1 : -1) <= 0) { _pos = target; _timer.Stop(); }
            Invalidate();
        }

        protected override void OnClick(EventArgs e) { base.OnClick(e); if (Enabled) Value = !Value; }
        protected override void OnKeyDown(KeyEventArgs e)
        { base.OnKeyDown(e); if (e.KeyCode == Keys.Space || e.KeyCode == Keys.Enter) Value = !Value; }
        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); _hover = true; Invalidate(); }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _hover = false; Invalidate(); }
        protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Theme.SolidBack(this, Color.White));
            Theme.HighQuality(g);
            // Keeps the track at a 1.75 width-to-height ratio. At the default 52×30, h = 28 and w
            // = 49.
            float h = Math.Min(Height - 2, Width / 1.75f); float w = h * 1.75f;
            var track = new RectangleF((Width - w) / 2f, (Height - h) / 2f, w, h);
            float t = Anim.EaseOut(_pos);
            Color c = Anim.Lerp(OffColor, OnColor, t);
            if (_hover && Enabled) c = Theme.Darken(c, 0.06f);
            if (!Enabled) c = Theme.Lighten(c, 0.5f);
            Theme.FillRound(g, c, track, h / 2);
            float knob = h - 6;
            // The knob is inset 3 pixels and travels w − 6 − knob, which is 21 pixels at the
            // default size.
            var rk = new RectangleF(track.X + 3 + (w - 6 - knob) * t, track.Y + 3, knob, knob);
            // A faint ellipse offset 1.2 pixels down acts as the knob's shadow.
            using (var sb = new SolidBrush(Color.FromArgb(40, 0, 0, 0))) g.FillEllipse(sb, rk.X, rk.Y + 1.2f, knob, knob);
            using (var kb = new SolidBrush(Color.White)) g.FillEllipse(kb, rk);
        }

        protected override void Dispose(bool disposing)
        { if (disposing) _timer.Dispose(); base.Dispose(disposing); }
    }
}
