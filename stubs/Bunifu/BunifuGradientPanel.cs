// Stand-in for Bunifu.Framework.UI (commercial library, not served by any registry): BunifuGradientPanel.
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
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
        /// <summary>Size of the colour grid that is stretched over the panel.</summary>
        public int Quality { get => _quality; set { _quality = Math.Max(2, value); Invalidate(); } }

        public BunifuGradientPanel()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
                   | ControlStyles.OptimizedDoubleBuffer, true);
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            if (Width <= 0 || Height <= 0) return;
            // Bilinear blend of the corners on a small grid, then drawn stretched and smoothed.
            int q = _quality;
            using (var bmp = new Bitmap(q, q, PixelFormat.Format32bppArgb))
            {
                for (int y = 0; y < q; y++)
                    for (int x = 0; x < q; x++)
                    {
                        float u = x / (float)(q - 1), v = y / (float)(q - 1);
                        bmp.SetPixel(x, y, Blend(Blend(_tl, _tr, u), Blend(_bl, _br, u), v));
                    }
                var g = e.Graphics;
                g.InterpolationMode = InterpolationMode.HighQualityBilinear;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                using (var ia = new ImageAttributes())
                {
                    ia.SetWrapMode(WrapMode.TileFlipXY);
                    g.DrawImage(bmp, new Rectangle(0, 0, Width, Height), 0, 0, q, q, GraphicsUnit.Pixel, ia);
                }
            }
        }

        private static Color Blend(Color a, Color b, float t)
        {
            int L(int x, int y) => (int)Math.Round(x + (y - x) * t);
            return Color.FromArgb(L(a.A, b.A), L(a.R, b.R), L(a.G, b.G), L(a.B, b.B));
        }
    }
}
