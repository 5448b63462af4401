/*
 * Shows a date as a rounded box with a calendar icon and a tr-TR long date, and lets the user pick
 * a new date in a popup calendar. Each click builds a new borderless form around a MonthCalendar.
 * Selecting a day closes the popup and sets Value, which repaints the box and raises ValueChanged.
 * The popup closes when it loses activation and disposes itself once closed.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace TorraLia.UI.Controls
{
    /// <summary>Tarih kutusu; tıklanınca altında takvim açılır.</summary>
    public class DateBox : Control
    {
        private DateTime _value = DateTime.Today;
        private bool _hover;
        /// <summary>Değer değişince tetiklenir; koddan atanınca da.</summary>
        public event EventHandler ValueChanged;

        public DateTime Value
        {
            get => _value;
            // Setting the same value returns early, so no repaint or event fires. The time part is
            // kept and compared, though only the date is shown.
            set { if (_value == value) return; _value = value; Invalidate(); ValueChanged?.Invoke(this, EventArgs.Empty); }
        }

        public DateBox()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
                   | ControlStyles.OptimizedDoubleBuffer, true);
            Size = new Size(220, 42);
            Font = Theme.F(11f);
            Cursor = Cursors.Hand;
        }

        protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }

        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);
            // The popup copies TopMost from the owning form so it isn't hidden behind a topmost
            // window. Its 1 px padding over a Border background draws a thin frame, with the
            // calendar at (1,1) and the client size 2 px larger.
            var popup = new Form
            {
                FormBorderStyle = FormBorderStyle.None, ShowInTaskbar = false,
                StartPosition = FormStartPosition.Manual, BackColor = Theme.Border, Padding = new Padding(1),
                TopMost = FindForm()?.TopMost ?? false,
            };
            var cal = new MonthCalendar { MaxSelectionCount = 1, SelectionStart = _value.Date, ShowTodayCircle = true, Location = new Point(1, 1) };
            popup.Controls.Add(cal);
            popup.ClientSize = new Size(cal.Width + 2, cal.Height + 2);
            // The popup opens 4 px below the box, in screen coordinates.
            Point loc = PointToScreen(new Point(0, Height + 4));
            Rectangle wa = Screen.FromControl(this).WorkingArea;
            // Opens above the box when it would pass the bottom of the working area.
            if (loc.Y + popup.Height > wa.Bottom) loc.Y = PointToScreen(Point.Empty).Y - popup.Height - 4;
            popup.Location = loc;
            // Only the date part of the pick is stored. The popup is closed first, so ValueChanged
            // handlers run after it has gone.
            cal.DateSelected += (s, a) => { popup.Close(); Value = a.Start.Date; };
            // Clicking anywhere outside deactivates the popup, which closes it without changing
            // Value.
            popup.Deactivate += (s, a) => popup.Close();
            popup.FormClosed += (s, a) => popup.Dispose();
            popup.Show(FindForm());
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            Theme.HighQuality(g);
            g.Clear(Theme.SolidBack(this, Theme.Surface));
            var r = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            Theme.FillRound(g, Enabled ? Color.White : Theme.SurfaceAlt, r, 8);
            // The border turns Primary only while the box is both hovered and enabled.
            Theme.DrawRound(g, _hover && Enabled ? Theme.Primary : Theme.Border, r, 8, 1.2f);
            Icons.Draw(g, Icons.Calendar, new RectangleF(8, 0, 30, Height), Theme.TextMuted, 16f);
            Theme.DrawText(g, _value.ToString("d MMMM yyyy", CultureInfo.GetCultureInfo("tr-TR")), Font, Enabled ? Theme.Text : Theme.TextLight,
                new RectangleF(40, 0, Width - 48, Height), StringAlignment.Near, StringAlignment.Center, true);
        }
    }
}
