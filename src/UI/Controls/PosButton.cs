/*
 * Draws a rounded, owner-painted button with an optional icon glyph, text, second line and corner
 * badge. Property setters and mouse handlers only store state and call Invalidate, so OnPaint
 * reads everything back on each repaint. OnPaint takes base colors from the style or custom color
 * and lets Checked override them. It then applies the disabled, pressed or hover adjustment, fills
 * the shape, and lays out the content horizontally or vertically.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace TorraLia.UI.Controls
{
    // Yuvarlak köşeli, ikon + metin butonu
    public class PosButton : Control
    {
        /// <summary>
        /// Hover and pressed flags are set only by the mouse overrides below. Leaving the control
        /// clears both, so a press dragged outside is not left drawn as pressed.
        /// </summary>
        private bool _hover, _down;
        [System.ComponentModel.DefaultValue(10)]
        public int Radius { get; set; } = 10;
        private BtnStyle _style = BtnStyle.Secondary;
        private char _icon;
        private Color? _custom;
        public int IconSize { get; set; } = 20;
        private bool _vertical;
        private bool _checked;
        private string _sub;
        private string _badge;
        public ContentAlignment TextAlign { get; set; } = ContentAlignment.MiddleCenter;

        public PosButton()
        {
            // UserPaint with double buffering lets OnPaint draw everything without flicker.
            // SupportsTransparentBackColor permits the transparent BackColor set next, so the
            // parent shows through around the rounded corners.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable |
                     ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            Size = new Size(150, 52);
            Font = Theme.Semi(11f);
            Cursor = Cursors.Hand;
            TabStop = false;
        }

        public BtnStyle Style { get => _style; set { _style = value; Invalidate(); } }
        public char Icon { get => _icon; set { _icon = value; Invalidate(); } }
        public Color? CustomColor { get => _custom; set { _custom = value; Invalidate(); } }
        // İkon üstte, metin altta
        public bool Vertical { get => _vertical; set { _vertical = value; Invalidate(); } }
        // Seçili durumu
        public bool Checked { get => _checked; set { _checked = value; Invalidate(); } }
        // Alt metin; metin üstte, alt yazı altta basılır
        public string SubText { get => _sub; set { _sub = value; Invalidate(); } }
        // Sağ üstte küçük rozet
        public string Badge { get => _badge; set { _badge = value; Invalidate(); } }

        protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }
        protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }
        protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { _hover = false; _down = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnMouseDown(MouseEventArgs e) { if (e.Button == MouseButtons.Left) { _down = true; Invalidate(); } base.OnMouseDown(e); }
        protected override void OnMouseUp(MouseEventArgs e) { _down = false; Invalidate(); base.OnMouseUp(e); }

        /// <summary>
        /// Returns fill, text and optional border colors. A custom color overrides the style: Soft
        /// gives a lightened fill with darkened text, Outline a white fill with the color as text
        /// and border, and every other style a solid fill with white text. Without a custom color,
        /// styles map to theme colors, and any style not listed gets the Outline look.
        /// </summary>
        private (Color back, Color fore, Color? border) Colors()
        {
            if (_custom.HasValue)
            {
                var c = _custom.Value;
                return _style == BtnStyle.Soft ? (Theme.Lighten(c, 0.85f), Theme.Darken(c, 0.15f), null)
                    : _style == BtnStyle.Outline ? (Color.White, c, c)
                    : (c, Color.White, null);
            }
            switch (_style)
            {
                case BtnStyle.Primary: return (Theme.Primary, Color.White, null);
                case BtnStyle.Success: return (Theme.Success, Color.White, null);
                case BtnStyle.Danger:  return (Theme.Danger, Color.White, null);
                case BtnStyle.Warning: return (Theme.Warning, Color.White, null);
                case BtnStyle.Info:    return (Theme.Info, Color.White, null);
                case BtnStyle.Purple:  return (Theme.Purple, Color.White, null);
                case BtnStyle.Dark:    return (Theme.Sidebar, Color.White, null);
                case BtnStyle.Ghost:   return (Color.Transparent, Theme.Text, null);
                case BtnStyle.Soft:    return (Theme.PrimarySoft, Theme.PrimaryDark, null);
                case BtnStyle.Outline: return (Color.White, Theme.Text, Theme.Border);
                default:               return (Color.White, Theme.Text, Theme.Border);
            }
        }

        private (Color back, Color fore, Color? border) DisabledColors(Color back, Color? border)
        {
            // The parent's back color counts as the surface only when it is fully opaque;
            // otherwise the theme background is used.
            Color surface = Parent == null || Parent.BackColor.A != 255 ? Theme.Bg : Parent.BackColor;
            // Transparent or light fills stay transparent or become a blend of surface and border,
            // with muted text and a themed border only if one existed. Dark fills are blended
            // toward the surface, and the text takes whichever of a darkened tint or white has the
            // higher contrast ratio against the result.
            if (back.A == 0 || Luminance(back) > 0.6)
            {
                Color tone = back.A == 0 ? back : Theme.Mix(surface, Theme.Border, 0.5f);
                return (tone, Theme.TextMuted, border == null ? (Color?)null : Theme.Border);
            }
            else
            {
                Color tint = Theme.Darken(back, 0.5f), tone = Theme.Mix(back, surface, 0.55f);
                return (tone, Contrast(tint, tone) >= Contrast(Color.White, tone) ? tint : Color.White, null);
            }
        }

        /// <summary>
        /// Relative luminance of an sRGB color as defined by WCAG: each channel is linearised, then
        /// weighted, so black gives 0 and white gives 1.
        /// </summary>
        private static double Luminance(Color c)
        {
            double Ch(int v) { double x = v / 255.0; return x <= 0.03928 ? x / 12.92 : Math.Pow((x + 0.055) / 1.055, 2.4); }
            return 0.2126 * Ch(c.R) + 0.7152 * Ch(c.G) + 0.0722 * Ch(c.B);
        }

        /// <summary>
        /// WCAG contrast ratio, from 1 for equal luminance up to 21 for black against white, since
        /// (1 + 0.05) / (0 + 0.05) = 21.
        /// </summary>
        private static double Contrast(Color a, Color b)
        {
            double la = Luminance(a), lb = Luminance(b);
            return (Math.Max(la, lb) + 0.05) / (Math.Min(la, lb) + 0.05);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.HighQuality(g);
            var (back, fore, border) = Colors();
            // Checked replaces the style colors before the state checks, so a disabled checked
            // button is still greyed out, starting from the checked colors.
            if (_checked) { back = _custom ?? Theme.Primary; fore = Color.White; border = null; }
            // Disabled wins over pressed, which wins over hover. Pressed and hover change only the
            // fill: transparent fills get a faint text-colored overlay, plain white becomes the
            // alternate surface, and other fills are darkened or lightened.
            if (!Enabled)
            {
                var dc = DisabledColors(back, border);
                back = dc.back; fore = dc.fore; border = dc.border;
            }
            else if (_down) back = back.A == 0 ? Theme.Alpha(Theme.Text, 25) : Theme.Darken(back, 0.12f);
            else if (_hover) back = back.A == 0 ? Theme.Alpha(Theme.Text, 12) : back == Color.White ? Theme.SurfaceAlt : Theme.Lighten(back, 0.08f);

            // The half-pixel offset and 1.5 pixel shrink keep the border stroke from being cut off
            // at the right and bottom edges. A press shrinks the shape one more pixel per side.
            var rect = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            if (_down) rect.Inflate(-1, -1);
            if (back.A > 0) Theme.FillRound(g, back, rect, Radius);
            if (border != null) Theme.DrawRound(g, _hover && Enabled ? Theme.Mix(border.Value, Theme.Primary, 0.4f) : border.Value, rect, Radius, 1.2f);

            string text = Text ?? "";
            bool hasIcon = _icon != 0;

            if (_vertical)
            {
                // The vertical layout stacks the icon, a 6 pixel gap and the text as one block
                // centered vertically. For example, IconSize 20 gives a 25 pixel icon row, and
                // text containing a newline gets room for exactly two lines.
                float iconH = IconSize * 1.25f;
                float textH = string.IsNullOrEmpty(text) ? 0 : Font.GetHeight(g) * (text.Contains("\n") ? 2 : 1);
                float total = (hasIcon ? iconH + 6 : 0) + textH;
                float y = (Height - total) / 2f;
                if (hasIcon)
                {
                    Icons.Draw(g, _icon, new RectangleF(0, y, Width, iconH), fore, IconSize * 1.1f);
                    y += iconH + 6;
                }
                Theme.DrawText(g, text, Font, fore, new RectangleF(4, y, Width - 8, textH + 2), StringAlignment.Center, StringAlignment.Near, true, true);
            }
            else
            {
                var szText = g.MeasureString(text, Font);
                float subH = string.IsNullOrEmpty(_sub) ? 0 : Theme.F(8.5f).GetHeight(g);
                // The horizontal layout adds icon, 10 pixel gap and text width, then centers that
                // block unless TextAlign is MiddleLeft, which starts at 16. For example, Width
                // 150, IconSize 20 and text 60 wide give content 90 and x 30, so the text starts
                // at 60. Every other TextAlign value is centered.
                float content = (hasIcon ? IconSize + (text.Length > 0 ? 10 : 0) : 0) + (text.Length > 0 ? szText.Width : 0);
                float x = TextAlign == ContentAlignment.MiddleLeft ? 16f : (Width - content) / 2f;
                if (hasIcon)
                {
                    Icons.Draw(g, _icon, new RectangleF(x, 0, IconSize, Height), fore, IconSize * 0.9f);
                    x += IconSize + 10;
                }
                if (text.Length > 0)
                {
                    // With a sub text, the main text is bottom-aligned in the area above the sub
                    // text's height and the sub text starts at the vertical middle, so the two
                    // lines stack around the center.
                    var r = new RectangleF(x, 0, Width - x - 6, Height - subH);
                    Theme.DrawText(g, text, Font, fore, r, StringAlignment.Near, subH > 0 ? StringAlignment.Far : StringAlignment.Center, true, false);
                    if (subH > 0)
                        Theme.DrawText(g, _sub, Theme.F(8.5f), Theme.Alpha(fore, 200),
                            new RectangleF(x, Height / 2f, Width - x - 6, subH + 4), StringAlignment.Near, StringAlignment.Near, true, false);
                }
            }

            // Rozet
            if (!string.IsNullOrEmpty(_badge))
            {
                var bf = Theme.F(8.5f, true);
                // The badge pill is the measured text width plus 8, but at least 22 pixels, and
                // sits 4 pixels in from the top-right corner.
                float w = Math.Max(22, g.MeasureString(_badge, bf).Width + 8);
                var br = new RectangleF(Width - w - 4, 4, w, 20);
                Theme.Pill(g, _badge, bf, Theme.Danger, Color.White, br);
            }
        }
    }
}
