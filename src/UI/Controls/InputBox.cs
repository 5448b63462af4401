/*
 * Wraps a borderless TextBox in a control that paints its own rounded frame, an optional left icon
 * and a grey hint label over the empty text. The outer control forwards focus, text and colours to
 * the inner box. It tracks hover from both children, so the frame reacts wherever the mouse is.
 * OnLayout places the box and the hint based on the glyph and multiline settings, and TextArea
 * reuses all of this as a multi-line box.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TorraLia.UI.Controls
{
    /// <summary>Yuvarlak kenarlı, içinde TextBox taşıyan tek satırlık giriş kutusu.</summary>
    public class InputBox : Control
    {
        private readonly TextBox _box = new TextBox { BorderStyle = BorderStyle.None };
        /// <summary>
        /// The hint is a separate Label laid over the TextBox. It is shown only while the box is
        /// empty and a hint text is set.
        /// </summary>
        private readonly Label _hint = new Label { AutoSize = false, Visible = false, UseMnemonic = false };
        private bool _hover;
        /// <summary>
        /// Character for the left icon. 0 means no icon and a narrower left inset.
        /// </summary>
        private char _glyph;

        public Color BorderColorIdle { get; set; } = Theme.Border;
        public Color BorderColorMouseHover { get; set; } = Theme.Mix(Theme.Border, Theme.Primary, 0.45f);
        public Color BorderColorFocused { get; set; } = Theme.Primary;
        public bool UpperCase
        {
            get => _box.CharacterCasing == CharacterCasing.Upper;
            set => _box.CharacterCasing = value ? CharacterCasing.Upper : CharacterCasing.Normal;
        }
        /// <summary>Metin her değiştiğinde (koddan atanınca da) tetiklenir.</summary>
        public event EventHandler OnValueChanged;

        public TextBox Box => _box;
        /// <summary>
        /// The text lives only in the inner box, and assigning null stores an empty string.
        /// </summary>
        public override string Text { get => _box.Text; set => _box.Text = value ?? ""; }

        /// <summary>Kutu boşken gösterilen silik ipucu metni.</summary>
        internal string Hint { get => _hint.Text; set { _hint.Text = value; UpdateHint(); } }
        /// <summary>Soldaki ikon (ör. arama); 0 ise yok.</summary>
        internal char Glyph { get => _glyph; set { _glyph = value; PerformLayout(); Invalidate(); } }

        public InputBox()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
                   | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.White; ForeColor = Theme.Text;
            Size = new Size(260, 42);
            Cursor = Cursors.IBeam;
            _box.Font = _hint.Font = Theme.F(11f);
            _box.BackColor = _hint.BackColor = Color.White;
            _box.ForeColor = Theme.Text; _hint.ForeColor = Theme.TextLight;
            // UpdateHint runs before OnValueChanged, so handlers already see the hint in its new
            // state.
            _box.TextChanged += (s, e) => { UpdateHint(); OnValueChanged?.Invoke(this, EventArgs.Empty); };
            _box.GotFocus += (s, e) => Invalidate();
            _box.LostFocus += (s, e) => Invalidate();
            // Mouse events over a child don't reach this control, so the box and the hint report
            // hover themselves.
            _box.MouseEnter += (s, e) => SetHover(true);
            _box.MouseLeave += (s, e) => SetHover(false);
            // The hint follows the box's font. The layout is redone because a single-line box's
            // height follows its font.
            _box.FontChanged += (s, e) => { _hint.Font = _box.Font; PerformLayout(); };
            // Clicks on the hint pass focus to the box, since the label covers its left part.
            _hint.Click += (s, e) => _box.Focus();
            _hint.MouseEnter += (s, e) => SetHover(true);
            _hint.MouseLeave += (s, e) => SetHover(false);
            // The hint is added before the box. In WinForms the control added first sits on top,
            // so the hint lies over the box.
            Controls.Add(_hint);
            Controls.Add(_box);
        }

        private void SetHover(bool h) { if (_hover != h) { _hover = h; Invalidate(); } }
        private void UpdateHint() => _hint.Visible = _box.Text.Length == 0 && !string.IsNullOrEmpty(_hint.Text);

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            // With an icon, the text starts at 40 px and the icon is drawn in the 8–38 px band.
            // Without one, the text starts at 12 px.
            int x = _glyph != 0 ? 40 : 12;
            // A multi-line box fills the height less 9 px at top and bottom. A single-line box
            // keeps its own height and is centred, so a 24 px box in a 42 px control sits at y 9.
            // Widths never drop below 10 px.
            if (_box.Multiline) _box.SetBounds(x, 9, Math.Max(10, Width - x - 8), Math.Max(10, Height - 18));
            else _box.SetBounds(x, (Height - _box.Height) / 2, Math.Max(10, Width - x - 12), _box.Height);
            // The hint sits a few pixels right of the box's left edge so the caret stays visible.
            _hint.SetBounds(_box.Left + 3, _box.Top, Math.Max(10, _box.Width - 3), _box.Multiline ? _box.Font.Height + 4 : _box.Height);
        }

        protected override void OnBackColorChanged(EventArgs e) { base.OnBackColorChanged(e); _box.BackColor = _hint.BackColor = BackColor; }
        /// <summary>
        /// ForeColor reaches only the box; the hint keeps its TextLight colour.
        /// </summary>
        protected override void OnForeColorChanged(EventArgs e) { base.OnForeColorChanged(e); _box.ForeColor = ForeColor; }
        protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }
        /// <summary>
        /// Focus given to the control moves straight to the inner box, so typing always lands
        /// there.
        /// </summary>
        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); _box.Focus(); }
        protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); _box.Focus(); }
        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); SetHover(true); }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); SetHover(false); }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            Theme.HighQuality(g);
            // The area outside the rounded corners is cleared with a colour taken from the parent
            // through Theme.SolidBack, so the corners blend into the surface behind.
            g.Clear(Theme.SolidBack(Parent, Color.White));
            var r = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            Theme.FillRound(g, Enabled ? BackColor : Theme.Mix(BackColor, Theme.SurfaceAlt, 0.7f), r, 8);
            // A disabled state overrides every other state, then focus, then hover. The focused
            // border is also drawn thicker, at 1.6 px against 1.2.
            Color border = !Enabled ? BorderColorIdle : _box.Focused ? BorderColorFocused : _hover ? BorderColorMouseHover : BorderColorIdle;
            Theme.DrawRound(g, border, r, 8, _box.Focused ? 1.6f : 1.2f);
            if (_glyph != 0) Icons.Draw(g, _glyph, new RectangleF(8, 0, 30, Height), Theme.TextMuted, 16);
        }
    }

    /// <summary>InputBox görünümünde çok satırlı metin kutusu.</summary>
    public class TextArea : InputBox
    {
        public TextArea()
        {
            // With Multiline on, OnLayout takes its multi-line branch, which fills the height
            // instead of centring one line.
            Box.Multiline = true; Box.AcceptsReturn = true; Box.WordWrap = true;
            Box.ScrollBars = ScrollBars.Vertical;
            // Setting Height triggers a layout pass, which resizes the inner box to match the new
            // 90 px height.
            Height = 90;
        }
    }
}
