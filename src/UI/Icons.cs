/*
 * Names glyph codes from the Segoe MDL2 Assets icon font and renders them in two ways: Get
 * rasterises a glyph into a cached square bitmap, and Draw paints it straight onto an existing
 * Graphics. TablePainter uses these and the Theme helpers to paint one table card for an item
 * view. The table state sets the accent colour and label text, whether an order is attached
 * switches between bill details and capacity or reservation details, and the checked and hover
 * flags change the background and border.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace TorraLia.UI
{
    /// <summary>Segoe MDL2/Fluent ikon fontu kullanan küçük yardımcı (sistemde hazır: "Segoe MDL2 Assets").</summary>
    public static class Icons
    {
        /// <summary>
        /// Each constant is a code point in the icon font. Several names share the same code point.
        /// </summary>
        public const char Menu = '\uE700';
        public const char Close = '\uE711';
        public const char Add = '\uE710';
        public const char Minus = '\uE738';
        public const char Check = '\uE73E';
        public const char CheckBig = '\uE8FB';
        public const char Delete = '\uE74D';
        public const char Edit = '\uE70F';
        public const char Search = '\uE721';
        public const char Settings = '\uE713';
        public const char Person = '\uE77B';
        public const char People = '\uE716';
        public const char Lock = '\uE72E';
        public const char Unlock = '\uE785';
        public const char Power = '\uE7E8';
        public const char Print = '\uE749';
        public const char Card = '\uE8C7';
        public const char Bank = '\uE825';
        public const char Home = '\uE80F';
        public const char History = '\uE81C';
        public const char Calendar = '\uE787';
        public const char Clock = '\uE823';
        public const char Car = '\uE804';
        public const char Bus = '\uE806';
        public const char Cart = '\uE7BF';
        public const char Bag = '\uE719';
        public const char Tag = '\uE8EC';
        public const char Info = '\uE946';
        public const char Warning = '\uE7BA';
        public const char Error = '\uE783';
        public const char WinClose = '\uE8BB';
        public const char WinMin = '\uE921';
        public const char Keyboard = '\uE765';
        public const char Forward = '\uE72A';
        public const char Back = '\uE72B';
        public const char ChevronRight = '\uE76C';
        public const char ChevronLeft = '\uE76B';
        public const char ChevronDown = '\uE70D';
        public const char ChevronUp = '\uE70E';
        public const char Copy = '\uE8C8';
        public const char Key = '\uE8D7';
        public const char Grid = '\uE80A';
        public const char Grid4 = '\uE8A9';
        public const char Chart = '\uE9D2';
        public const char Report = '\uE9F9';
        public const char Trend = '\uEAFC';
        public const char Transfer = '\uE8AB';
        public const char Page = '\uE7C3';
        public const char Library = '\uE8F1';
        public const char List = '\uE8FD';
        public const char Sort = '\uE8CB';
        public const char Monitor = '\uE7F4';
        public const char Contact = '\uE8D4';
        public const char Sync = '\uE895';
        public const char Flag = '\uE7C1';
        public const char Clipboard = '\uE77F';
        public const char Like = '\uE8E1';
        public const char Globe = '\uE909';
        public const char Laptop = '\uE7F8';
        public const char Bell = '\uEA8F';
        public const char Message = '\uE8BD';
        public const char Chat = '\uE8F2';
        public const char AddPerson = '\uE1E2';
        public const char Archive = '\uE7B8';
        public const char Phone = '\uE80B';
        public const char Building = '\uEC06';
        public const char Pizza = '\uED56';
        public const char Share = '\uE8A7';
        public const char Map = '\uE707';
        public const char Mail = '\uE8C3';
        public const char CalendarClock = '\uEC92';
        public const char Box = '\uE7B8';
        public const char Undo = '\uE7A7';
        public const char Gift = '\uEB51';
        public const char Calculator = '\uE8EF';
        public const char Eye = '\uE7B3';
        public const char Percent = '\uE94C';
        public const char Money = '\uE825';
        public const char Merge = '\uE8C8';
        public const char Note = '\uE70B';
        public const char Ready = '\uE8FB';
        public const char Folder = '\uE8B7';
        public const char Download = '\uE896';

        /// <summary>
        /// Used by both Get and Draw. Glyphs render correctly only where this font is installed.
        /// </summary>
        public const string FontName = "Segoe MDL2 Assets";
        /// <summary>
        /// Keyed by glyph, size and colour. Entries are never removed, and the same Bitmap instance
        /// is handed to every caller with that key, so callers must not dispose it.
        /// </summary>
        private static readonly Dictionary<string, Bitmap> Cache = new Dictionary<string, Bitmap>();
        public static Bitmap Get(char glyph, int size, Color color)
        {
            // Building the key from the glyph's integer code, the size and the ARGB value makes
            // two requests that differ in any of these get separate bitmaps.
            var key = (int)glyph + "|" + size + "|" + color.ToArgb();
            if (Cache.TryGetValue(key, out var cached)) return cached;
            // The glyph font is 62% of the bitmap size; a 24 px bitmap uses a 14.88 px font, which
            // leaves padding around the glyph.
            var bmp = new Bitmap(size, size);
            using (var g = Graphics.FromImage(bmp))
            using (var f = new Font(FontName, size * 0.62f, FontStyle.Regular, GraphicsUnit.Pixel))
            using (var b = new SolidBrush(color))
            using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            {
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                // The layout rectangle starts 1 px down, nudging the centred glyph slightly lower
                // in the bitmap.
                g.DrawString(glyph.ToString(), f, b, new RectangleF(0, 1, size, size), sf);
            }
            Cache[key] = bmp;
            return bmp;
        }

        /// <summary>Panel üzerine doğrudan (OnPaint içinde) çizmek için.</summary>
        public static void Draw(Graphics g, char glyph, RectangleF r, Color color, float pixelSize)
        {
            using (var f = new Font(FontName, pixelSize, FontStyle.Regular, GraphicsUnit.Pixel))
            using (var b = new SolidBrush(color))
            using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            {
                // The caller's text rendering hint is saved and restored, so drawing an icon
                // inside an OnPaint does not change how the caller's later text renders.
                var prev = g.TextRenderingHint;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                g.DrawString(glyph.ToString(), f, b, r, sf);
                g.TextRenderingHint = prev;
            }
        }
    }

    /// <summary>Masa kartı çizimi: durum rengi, durum metni ve kart içeriği.</summary>
    public static class TablePainter
    {
        /// <summary>
        /// Maps each table state to its accent colour, which drives the card's stripe, border, tag
        /// and money colours. Unlisted states get the muted text colour.
        /// </summary>
        public static Color StateColor(Models.TableState s)
        {
            switch (s)
            {
                case Models.TableState.Bos: return Theme.Success;
                case Models.TableState.Dolu: return Theme.Primary;
                case Models.TableState.HesapIstendi: return Theme.Warning;
                case Models.TableState.Rezerve: return Theme.Purple;
                case Models.TableState.Hazir: return Theme.Info;
                default: return Theme.TextMuted;
            }
        }

        /// <summary>
        /// Card label for each state. Unlisted states get an empty label.
        /// </summary>
        public static string StateText(Models.TableState s)
        {
            switch (s)
            {
                case Models.TableState.Bos: return "Boş";
                case Models.TableState.Dolu: return "Dolu";
                case Models.TableState.HesapIstendi: return "Hesap İstendi";
                case Models.TableState.Rezerve: return "Rezerve";
                case Models.TableState.Hazir: return "Servis Bekliyor";
                default: return "";
            }
        }

        public static void Paint(Graphics g, Rectangle r, Models.TableInfo t, Controls.ItemState st)
        {
            var state = t.State;
            var col = StateColor(state);
            // A table counts as occupied when an order is attached, whatever its State value is.
            var occupied = t.OrderId != null;
            // Background precedence: checked gives the strongest tint, then occupied gives a paler
            // tint, otherwise white. Hover darkens it by 2% only when the card is not checked.
            var back = st.Checked ? Theme.Lighten(col, 0.75f) : occupied ? Theme.Lighten(col, 0.9f) : Color.White;
            if (st.Hover && !st.Checked) back = Theme.Darken(back, 0.02f);
            var rr = new RectangleF(r.X, r.Y, r.Width, r.Height);
            // The border follows the same precedence: the full accent when checked, a 60%
            // lightened accent when occupied, the neutral border otherwise. A checked card also
            // gets a 3 px accent outline.
            Theme.Card(g, rr, 16, back, st.Checked ? col : occupied ? Theme.Lighten(col, 0.6f) : Theme.Border);
            if (st.Checked) Theme.DrawRound(g, col, rr, 16, 3);
            // A 6x26 px accent bar at the left edge marks the state.
            Theme.FillRound(g, col, new RectangleF(r.X + 14, r.Y + 16, 6, 26), 3);
            var tag = StateText(state);
            var tagFont = Theme.Semi(8.5f);
            var tagW = g.MeasureString(tag, tagFont).Width + 16;
            var nameFont = Theme.Font(17f, FontStyle.Bold);
            var nw = g.MeasureString(t.Name, nameFont).Width;
            // The name may use the card width minus 48 px and minus the tag's width. For a 180 px
            // card with a 46 px tag, that leaves 86 px.
            var maxNameW = r.Width - 48 - tagW;
            var longName = nw > maxNameW;
            // A name that does not fit gets nearly the whole card width, r.Width-40, instead of
            // stopping before the tag.
            Theme.DrawText(g, t.Name, nameFont, Theme.Text, new RectangleF(r.X + 28, r.Y + 10, longName ? r.Width - 40 : maxNameW + 8, 38), StringAlignment.Near, StringAlignment.Center);
            // The state tag pill is shown only when the name fits. Otherwise a 10 px accent dot
            // stands in for it.
            if (!longName) Theme.Pill(g, tag, tagFont, Theme.Lighten(col, 0.82f), Theme.Darken(col, 0.15f), new RectangleF(r.Right - tagW - 10, r.Y + 16, tagW, 22));
            else using (var b = new SolidBrush(col)) g.FillEllipse(b, r.Right - 22, r.Y + 22, 10, 10);
            if (occupied)
            {
                Theme.DrawText(g, Theme.Money(t.Total), Theme.Font(15f, FontStyle.Bold), Theme.Darken(col, 0.2f), new RectangleF(r.X + 14, r.Y + 50, r.Width - 28, 32), StringAlignment.Near, StringAlignment.Center);
                var alarmMin = Services.Prefs.TableLongMinutes;
                // The long-open alarm needs a positive preference and a known opening time. With a
                // 90-minute setting, a table opened 95 minutes ago is flagged.
                var longT = alarmMin > 0 && t.OpenedAt != null && (DateTime.Now - t.OpenedAt.Value).TotalMinutes >= alarmMin;
                var statusClr = longT ? Theme.Danger : Theme.TextMuted;
                // A flagged table gets a soft red pill behind the clock and elapsed time, and the
                // text switches to danger colour and semibold.
                if (longT) Theme.FillRound(g, Theme.DangerSoft, new RectangleF(r.X + 8, r.Bottom - 33, 92, 22), 11);
                Icons.Draw(g, Icons.Clock, new RectangleF(r.X + 12, r.Bottom - 34, 20, 24), statusClr, 13);
                Theme.DrawText(g, Theme.Elapsed(t.OpenedAt), longT ? Theme.Semi(9f) : Theme.F(9f), statusClr, new RectangleF(r.X + 34, r.Bottom - 34, 80, 24));
                // The waiter name is right-aligned from x+100, so it shares the bottom row with
                // the elapsed time.
                Theme.DrawText(g, t.WaiterName, Theme.F(9f), Theme.TextMuted, new RectangleF(r.X + 100, r.Bottom - 34, r.Width - 112, 24), StringAlignment.Far, StringAlignment.Center);
                // The amount already paid appears under the total only when it is above zero.
                if (t.Paid > 0) Theme.DrawText(g, "Ödenen " + Theme.Money(t.Paid), Theme.F(8.5f), Theme.Success, new RectangleF(r.X + 14, r.Y + 80, r.Width - 28, 18));
                // A blue pill counts ready items and appears only when there is at least one.
                if (t.ReadyCount > 0) Theme.Pill(g, t.ReadyCount + " hazır", Theme.Semi(8.5f), Theme.Info, Color.White, new RectangleF(r.Right - 74, r.Y + 80, 62, 22));
            }
            else
            {
                Icons.Draw(g, Icons.People, new RectangleF(r.X + 12, r.Bottom - 34, 22, 24), Theme.TextLight, 14);
                Theme.DrawText(g, t.Capacity + " kişilik", Theme.F(9.5f), Theme.TextMuted, new RectangleF(r.X + 36, r.Bottom - 34, r.Width - 48, 24));
                // Free tables show the reservation time and name only when a reservation name is
                // set.
                if (t.ReservationName != null)
                    Theme.DrawText(g, string.Format("{0:HH:mm}  {1}", t.ReservationAt, t.ReservationName), Theme.Semi(9.5f), Theme.Purple, new RectangleF(r.X + 14, r.Y + 54, r.Width - 28, 24));
            }
            // The guest count is drawn only on occupied tables with at least one guest.
            if (t.GuestCount > 0 && occupied)
            {
                Icons.Draw(g, Icons.People, new RectangleF(r.Right - 56, r.Y + 52, 20, 26), Theme.TextMuted, 13);
                Theme.DrawText(g, t.GuestCount.ToString(), Theme.Semi(9.5f), Theme.TextMuted, new RectangleF(r.Right - 36, r.Y + 52, 26, 26));
            }
        }
    }
}
