using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using TorraLia.Models;

namespace TorraLia.UI
{
    /// <summary>Başlıktaki oturum rozeti: renkli baş harf dairesi, ad ve rol; genişliğini kendisi ayarlar.</summary>
    public class UserChip : Control
    {
        private readonly string _name, _role, _initials;
        private readonly Color _color;

        public UserChip(User user)
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
                   | ControlStyles.OptimizedDoubleBuffer | ControlStyles.SupportsTransparentBackColor, true);
            BackColor = Color.Transparent;
            _name = user?.FullName ?? "";
            _role = user?.RoleName ?? "";
            _color = Theme.Hex(user?.Color);
            _initials = string.Concat(_name.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Take(2).Select(w => char.ToUpper(w[0], new System.Globalization.CultureInfo("tr-TR"))));
            int textW = Math.Max(TextRenderer.MeasureText(_name, Theme.Semi(10.5f)).Width, TextRenderer.MeasureText(_role, Theme.F(8.5f)).Width);
            Size = new Size(Math.Min(260, 62 + textW + 16), 48);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            Theme.HighQuality(g);
            g.Clear(Theme.SolidBack(this, Theme.Bg));
            var r = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            Theme.FillRound(g, Theme.Surface, r, 12);
            Theme.DrawRound(g, Theme.Border, r, 12, 1f);
            float d = Height - 14;
            var av = new RectangleF(7, 7, d, d);
            using (var b = new SolidBrush(_color)) g.FillEllipse(b, av);
            Theme.DrawText(g, _initials, Theme.Semi(10f), Color.White, av, StringAlignment.Center, StringAlignment.Center);
            float x = av.Right + 10;
            Theme.DrawText(g, _name, Theme.Semi(10.5f), Theme.Text, new RectangleF(x, 4, Width - x - 8, Height / 2f), StringAlignment.Near, StringAlignment.Far, true);
            Theme.DrawText(g, _role, Theme.F(8.5f), Theme.TextMuted, new RectangleF(x, Height / 2f, Width - x - 8, Height / 2f - 4), StringAlignment.Near, StringAlignment.Near, true);
        }
    }
}
