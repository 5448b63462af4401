// Stand-in for Bunifu.Framework.UI (commercial library, not served by any registry): BunifuGradientPanel.
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Bunifu.Framework.UI
{
    /// <summary>A panel filled with a gradient blended between its four corner colours.</summary>
    public class BunifuGradientPanel : Panel
    {
        private Color _tl = Color.White, _tr = Color.White, _bl = Color.White, _br = Color.White;
        private int _quality = 10;

        public Color GradientTopLeft { get => _tl; set { _tl = value; Invalidate(); } }
        public Color GradientTopRight { get => _tr; set { _tr = value; Invalidate(); } }
        public Color GradientBottomLeft { get => _bl; set { _bl = value; Invalidate(); } }
        public Color GradientBottomRight { get => _br; set { _br = value; Invalidate(); } }
        /// <summary>Smoothness of the blend: tens of stripes across the panel.</summary>
        public int Quality { get => _quality; set { _quality = Math.Max(1, value); Invalidate(); } }

        public BunifuGradientPanel()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
                   | ControlStyles.OptimizedDoubleBuffer, true);
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            if (Width <= 0 || Height <= 0) return;
            // Bilinear blend of the corners: each vertical stripe runs from its top colour to its
            // bottom colour; Quality 10 gives a hundred stripes across the panel.
            int stripe = Math.Max(1, Width / (_quality * 10));
            for (int x = 0; x < Width; x += stripe)
            {
                float u = Width <= 1 ? 0 : Math.Min(1f, (x + stripe / 2f) / Width);
                using (var b = new LinearGradientBrush(new Rectangle(x, -1, stripe, Height + 2), Blend(_tl, _tr, u), Blend(_bl, _br, u), 90f))
                    e.Graphics.FillRectangle(b, x, 0, stripe, Height);
            }
        }

        private static Color Blend(Color a, Color b, float t)
        {
            int L(int x, int y) => (int)Math.Round(x + (y - x) * t);
            return Color.FromArgb(L(a.A, b.A), L(a.R, b.R), L(a.G, b.G), L(a.B, b.B));
        }
    }
}
