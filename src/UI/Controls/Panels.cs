/*
 * Provides three owner-drawn WinForms controls: a double-buffered panel, a rounded card panel that
 * draws everything in its background pass, and an on-screen number pad. The number pad keeps its
 * input as the string _value. Mouse down and mouse up are mapped to key indices through KeyRect
 * and Hit. A completed click goes to Press, which edits the string under the length and decimal
 * rules and raises ValueChanged or OkPressed. OnPaint lays out the keys with the same KeyRect
 * geometry, so what is drawn and what is clickable always agree.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace TorraLia.UI.Controls
{
    /// <summary>Çift tamponlu, kullanıcı boyamalı panel.</summary>
    public class PaintPanel : Panel
    {
        public PaintPanel()
        {
            // UserPaint with AllPaintingInWmPaint and OptimizedDoubleBuffer keeps all drawing in
            // the paint handlers and draws it off-screen, which avoids flicker. ResizeRedraw
            // repaints the whole surface on every resize instead of only the newly exposed strip.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
                   | ControlStyles.OptimizedDoubleBuffer, true);
        }
    }

    /// <summary>Yuvarlatılmış, üzerine boyanabilir küçük kart.</summary>
    public class RoundPanel : Panel
    {
        public int Radius { get; set; } = 14;
        public Color Fill { get; set; } = Theme.Surface;
        public Color? BorderColor { get; set; } = Theme.Border;
        public int Shadow { get; set; } = 4;
        public Color? AccentTop { get; set; }

        public RoundPanel()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
                   | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Surface;
            Padding = new Padding(16);
        }
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.HighQuality(g);
            g.Clear(Theme.SolidBack(this, Theme.Bg));
            // The card is inset by half the shadow on the left and shrunk by the full shadow plus
            // one, which leaves room on the right and bottom for the shadow. For example, Width
            // 200, Height 100 and Shadow 4 give the rectangle (2, 0.5, 195, 95).
            var r = new RectangleF(Shadow / 2f, 0.5f, Width - Shadow - 1, Height - Shadow - 1);
            Theme.Card(g, r, Radius, Fill, BorderColor, Shadow);
            if (AccentTop != null)
            {
                // Clipping to the rounded outline makes the 4-pixel accent strip follow the card's
                // top corners. ResetClip afterwards keeps later drawing from being cut off.
                using (var path = Theme.Round(r, Radius)) g.SetClip(path);
                using (var b = new SolidBrush(AccentTop.Value)) g.FillRectangle(b, r.X, r.Y, r.Width, 4);
                g.ResetClip();
            }
        }
        /// <summary>
        /// All drawing happens in OnPaintBackground. This empty override skips the base OnPaint, so
        /// handlers attached to the Paint event are never raised; child controls still paint
        /// themselves.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e) { }
    }

    /// <summary>Ekran sayı tuş takımı.</summary>
    public class NumPad : Control
    {
        /// <summary>
        /// Key slots form a 4×4 grid in row-major order, with index i at column i % 4 and row i /
        /// 4. "OK" appears at both 11 and 15, and KeyRect gives both the same tall cell, so index
        /// 15 is skipped in hit testing and painting.
        /// </summary>
        readonly string[] _keys = { "7", "8", "9", "⌫", "4", "5", "6", "C", "1", "2", "3", "OK", "00", "0", ",", "OK" };
        /// <summary>
        /// -1 means no key is pressed or hovered.
        /// </summary>
        int _pressed = -1, _hover = -1;
        string _value = "";

        public bool Dark { get; set; }
        /// <summary>false: "," tuşu gizlenir, "0" iki sütun genişliğinde çizilir.</summary>
        public bool AllowDecimal { get; set; } = true;
        /// <summary>false: "OK" tuşu gösterilmez.</summary>
        public bool ShowOk { get; set; } = true;
        /// <summary>
        /// Counts every character, including the comma.
        /// </summary>
        public int MaxLength { get; set; } = 10;
        public string OkText { get; set; } = "Tamam";
        public Color OkColor { get; set; } = Theme.Primary;
        public event Action ValueChanged;
        public event Action OkPressed;

        public string Value
        {
            get => _value;
            // Null is stored as an empty string. ValueChanged fires on every assignment, even when
            // the text is unchanged.
            set { _value = value ?? ""; ValueChanged?.Invoke(); }
        }
        /// <summary>
        /// The comma is turned into a dot and the string is parsed with the invariant culture, so
        /// "3,45" gives 3.45. Empty or unparseable text gives 0.
        /// </summary>
        public decimal Decimal => decimal.TryParse(_value.Replace(',', '.'), System.Globalization.NumberStyles.Any,
                                                   System.Globalization.CultureInfo.InvariantCulture, out decimal d) ? d : 0m;

        public NumPad()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
                   | ControlStyles.OptimizedDoubleBuffer, true);
            Size = new Size(320, 300);
            BackColor = Theme.Surface;
        }

        RectangleF KeyRect(int i)
        {
            // Cells are separated by 8-pixel gaps with no outer margin. At the default 320×300, w
            // = (320 − 24) / 4 = 74 and h = (300 − 24) / 4 = 69, so key "5" (column 1, row 1)
            // starts at (82, 77).
            float gap = 8f, w = (Width - gap * 3) / 4f, h = (Height - gap * 3) / 4f;
            int c = i % 4, r = i / 4;
            if (_keys[i] == "OK")
            {
                if (!ShowOk) return RectangleF.Empty;
                // OK sits in column 3 and spans rows 2 and 3, its height being two rows plus the
                // gap between them.
                return new RectangleF(3 * (w + gap), 2 * (h + gap), w, h * 2 + gap);
            }
            // Without decimals, "0" (index 13, column 1) also covers column 2, where the "," key
            // sits, so it becomes 2w + gap wide.
            if (!AllowDecimal && _keys[i] == "0") return new RectangleF(c * (w + gap), r * (h + gap), w * 2 + gap, h);
            if (!AllowDecimal && _keys[i] == ",") return RectangleF.Empty;
            return new RectangleF(c * (w + gap), r * (h + gap), w, h);
        }

        int Hit(Point p)
        {
            for (int i = 0; i < _keys.Length; i++)
            {
                if (_keys[i] == "OK" && i == 15) continue; // son OK, ilk OK ile aynı alanı kaplar
                // An empty rectangle contains no point, so hidden keys can never be hit.
                if (KeyRect(i).Contains(p)) return i;
            }
            return -1;
        }

        protected override void OnMouseDown(MouseEventArgs e) { _pressed = Hit(e.Location); Invalidate(); base.OnMouseDown(e); }
        protected override void OnMouseMove(MouseEventArgs e) { int h = Hit(e.Location); if (h != _hover) { _hover = h; Invalidate(); } base.OnMouseMove(e); }
        protected override void OnMouseLeave(EventArgs e) { _hover = -1; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnMouseUp(MouseEventArgs e)
        {
            // A key counts only when the release lands on the same key that was pressed, so
            // sliding off a key before letting go cancels it.
            string key = _pressed >= 0 && Hit(e.Location) == _pressed ? _keys[_pressed] : null;
            // _pressed is cleared before Press runs, so the redraw no longer shows the key as
            // pushed.
            _pressed = -1; Invalidate(); if (key != null) Press(key);
            base.OnMouseUp(e);
        }

        public void Press(string k)
        {
            switch (k)
            {
                // Backspace on an empty value does nothing and raises no event.
                case "⌫": if (_value.Length > 0) Value = _value.Substring(0, _value.Length - 1); break;
                case "C": Value = ""; break;
                case "OK": OkPressed?.Invoke(); break;
                // A comma is refused when decimals are off, when one is already present, or when
                // the value is already full. On empty input it produces "0,".
                case ",": if (!AllowDecimal || _value.Contains(",") || _value.Length >= MaxLength) break;
                          Value = (_value.Length == 0 ? "0" : _value) + ","; break;
                default:
                    // Multi-character keys count in full, so "00" needs two free places.
                    if (_value.Length + k.Length > MaxLength) break;
                    // At most two digits after the comma: "3,45" refuses any further digit, "3,4"
                    // refuses "00".
                    if (_value.Contains(",") && _value.Length - _value.IndexOf(',') - 1 + k.Length > 2) break;
                    // A lone "0" is replaced instead of extended, so "0" then "7" gives "7", not
                    // "07"; "0" or "00" leaves it "0".
                    Value = _value == "0" ? (k.TrimStart('0') == "" ? "0" : k.TrimStart('0')) : _value + k;
                    break;
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.HighQuality(g);
            g.Clear(Theme.SolidBack(this, BackColor));
            for (int i = 0; i < _keys.Length; i++)
            {
                // Index 15 is the duplicate OK and shares index 11's rectangle.
                if (i == 15) continue;
                string k = _keys[i];
                RectangleF r = KeyRect(i);
                if (r.IsEmpty) continue;
                bool off = k == "," && !AllowDecimal;
                if (off) continue;
                Color fill, fore;
                if (k == "OK") { fill = OkColor; fore = Color.White; }
                else if (k == "⌫" || k == "C") { fill = Dark ? Theme.Hex("#3A1C36") : Theme.DangerSoft; fore = Dark ? Theme.Hex("#FF7A93") : Theme.Danger; }
                else { fill = Dark ? Theme.Hex("#1F2546") : Theme.SurfaceAlt; fore = off ? Theme.TextLight : (Dark ? Color.White : Theme.Text); }
                // A pressed key is drawn a stronger shade and shrunk by 1.5 pixels on each side as
                // press feedback. Hover uses a smaller shade step.
                if (i == _pressed) { fill = Dark ? Theme.Lighten(fill, 0.15f) : Theme.Darken(fill, 0.1f); r.Inflate(-1.5f, -1.5f); }
                else if (i == _hover) fill = Dark ? Theme.Lighten(fill, 0.06f) : Theme.Darken(fill, 0.03f);
                Theme.FillRound(g, fill, r, 10);
                // Only non-OK keys in light mode get an outline.
                if (k != "OK" && !Dark) Theme.DrawRound(g, Theme.Alpha(Theme.Border, 160), r, 10, 1f);
                // Backspace is drawn as an icon; every other key is drawn as text, with OK showing
                // OkText instead of its own label.
                if (k == "⌫") Icons.Draw(g, Icons.Back, r, fore, 22);
                else Theme.DrawText(g, k == "OK" ? OkText : k, k == "OK" ? Theme.Semi(12f) : Theme.Semi(17f), fore, r, StringAlignment.Center, StringAlignment.Center);
            }
        }
    }
}
