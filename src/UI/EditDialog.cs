/*
 * Builds data-entry dialogs. Each field call adds a labelled editor to a wrapping, scrollable flow
 * panel and returns the editor so the caller can read its value after the dialog closes. Save runs
 * the callback given to OnSave and closes with OK only when that callback returns true or none was
 * set; Cancel closes directly. Break adds a full-width spacer or section title that forces a new
 * row. A palette-based colour picker control is defined alongside and stores the chosen swatch as
 * a hex string.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Bunifu.Framework.UI;
using TorraLia.UI.Controls;

namespace TorraLia.UI
{
    /// <summary>Akışlı form dialog'u. Alanlar yan yana dizilir, Break ile istenen yerde satır kesilir; gerekirse kaydırılır. Kaydet/Vazgeç düğmeleri içeride.</summary>
    public class EditDialog : DialogBase
    {
        protected readonly FlowLayoutPanel Fields;
        /// <summary>
        /// Save-time validation hook. When it returns false the dialog stays open so the user can
        /// correct the input.
        /// </summary>
        private Func<bool> _onSave;
        public EditDialog(string title, int width, int height, char icon = Icons.Edit) : base(title, width, height, icon)
        {
            Fields = new FlowLayoutPanel { Dock = DockStyle.Fill, BackColor = Color.White, AutoScroll = true, Padding = new Padding(0, 4, 0, 0) };
            Body.Controls.Add(Fields);
            // The button uses DialogResult.None so a click does not close the form by itself; only
            // Finish closes it, and only after validation passes.
            AddButton("Kaydet", BtnStyle.Primary, Icons.Check, () => { if (_onSave == null || _onSave()) Finish(DialogResult.OK); }, DialogResult.None, 150);
            AddButton("Vazgeç", BtnStyle.Secondary, '\0', null, DialogResult.Cancel, 120);
        }

        /// <summary>
        /// Replaces any earlier callback and returns the dialog so calls can be chained.
        /// </summary>
        public EditDialog OnSave(Func<bool> f) { _onSave = f; return this; }

        /// <summary>Metin alanı; InputBox döndürür.</summary>
        public InputBox TextField(string label, string value, int width = 300, bool password = false)
        {
            var b = Ui.Input(value ?? "", password);
            Fields.Controls.Add(Ui.Field(label, b, width));
            return b;
        }

        /// <summary>Sayı alanı + sağda hesap makinesi düğmesi. allowDecimal=false → tam sayı.</summary>
        public InputBox NumberField(string label, decimal value, int width = 180, bool allowDecimal = true)
        {
            // Decimal mode formats with "0.##": 3 shows as "3" and 12.5 as "12.5". Integer mode
            // casts, which truncates toward zero, so 7.9 shows as "7".
            var b = Ui.Input(allowDecimal ? value.ToString("0.##") : ((int)value).ToString());
            var inner = Ui.Inner(b);
            if (inner != null) inner.KeyPress += (s, e) =>
            {
                // Key filter: control keys and digits always pass.
                if (char.IsControl(e.KeyChar) || char.IsDigit(e.KeyChar)) return;
                // In decimal mode a dot or a comma is accepted only while the text has no comma
                // yet, and it is stored as a comma so there is a single decimal separator.
                if (allowDecimal && (e.KeyChar == ',' || e.KeyChar == '.') && !inner.Text.Contains(",")) { e.KeyChar = ','; return; }
                // A minus sign is accepted only with the caret at position 0. Any other character
                // is swallowed.
                if (e.KeyChar == '-' && inner.SelectionStart == 0) return;
                e.Handled = true;
            };
            var field = Ui.Field(label, b, width);
            // The calculator button sits at the right edge of the field at y=24, under the label
            // row. It is 42 px wide, so shrinking the input to width-48 leaves a 6 px gap.
            var pad = new PosButton { Icon = Icons.Calculator, Style = BtnStyle.Soft, Size = new Size(42, 42), Location = new Point(width - 42, 24), IconSize = 16 };
            b.Width = width - 48;
            // Opens the numeric pad with the current text parsed, and writes a returned value back
            // in the same format as the initial value. Cancelling the pad leaves the text
            // unchanged.
            pad.Click += (s, e) => { var v = Dlg.Number(label, Ui.ParseDecimal(b.Text), allowDecimal); if (v.HasValue) b.Text = allowDecimal ? v.Value.ToString("0.##") : ((int)v.Value).ToString(); };
            field.Controls.Add(pad);
            Fields.Controls.Add(field);
            return b;
        }

        /// <summary>Tarih alanı; DateBox döndürür.</summary>
        public DateBox DateField(string label, DateTime value, int width = 300)
        {
            var b = new DateBox { Value = value };
            Fields.Controls.Add(Ui.Field(label, b, width));
            return b;
        }

        public TextArea AreaField(string label, string value, int width = 620, int height = 90)
        {
            var t = new TextArea { Height = height, Text = value ?? "" };
            Fields.Controls.Add(Ui.Field(label, t, width));
            return t;
        }

        /// <summary>Anahtar alanı (Evet/Hayır); Toggle döndürür. Etiketin altında anahtar, hint verilirse anahtarın sağında açıklama.</summary>
        public Toggle SwitchField(string label, bool value, int width = 300, string hint = null)
        {
            // Built by hand instead of through Ui.Field. The 62 px height leaves room for the
            // label row plus the switch.
            var p = new Panel { Size = new Size(width, 62), Margin = new Padding(0, 0, 16, 10), BackColor = Color.White };
            var l = Ui.Label(label, 9.5f, true, Theme.TextMuted); l.Location = new Point(0, 0);
            var t = Ui.Switch(value); t.Location = new Point(0, 26);
            p.Controls.Add(l); p.Controls.Add(t);
            // The hint sits at x=62, to the right of the switch, and slightly lower so it lines up
            // with the switch.
            if (hint != null) { var h = Ui.Label(hint, 8.5f, false, Theme.TextLight); h.Location = new Point(62, 32); p.Controls.Add(h); }
            Fields.Controls.Add(p);
            return t;
        }

        /// <summary>Liste alanı; SelectBox döndürür (SelectedItem).</summary>
        public SelectBox SelectField<T>(string label, System.Collections.Generic.IEnumerable<T> items, Func<T, bool> selected, Func<T, string> display = null, int width = 300)
        {
            var s = new SelectBox();
            // The items are enumerated only once; the same list feeds SetItems and the selection
            // lookup.
            var list = items.ToList();
            s.SetItems(list);
            // Adapts the typed formatter to the untyped Display hook by casting each item back to
            // T.
            if (display != null) s.Display = o => display((T)o);
            var sel = list.FirstOrDefault(selected);
            // When no item matches, SelectedItem is not set.
            if (sel != null) s.SelectedItem = sel;
            Fields.Controls.Add(Ui.Field(label, s, width));
            return s;
        }

        /// <summary>Renk seçimi (paletten); ColorPicker döndürür (Value=hex).</summary>
        public ColorPicker ColorField(string label, string hex, int width = 620)
        {
            var p = new ColorPicker { Value = hex };
            Fields.Controls.Add(Ui.Field(label, p, width));
            return p;
        }

        /// <summary>Satır sonunu zorlar. title verilirse bölüm başlığı olarak gösterilir.</summary>
        public void Break(string title = null)
        {
            // Width-80 makes the spacer span the dialog's inner width. It is 4 px high as a plain
            // break and 40 px high when it carries a title.
            var p = new Panel { Size = new Size(Width - 80, title == null ? 4 : 40), Margin = new Padding(0, 4, 0, 4), BackColor = Color.White };
            if (title != null)
            {
                var l = Ui.Label(title, 11f, true);
                l.Location = new Point(0, 12);
                p.Controls.Add(l);
            }
            // Breaking after the last existing field pushes the spacer onto a new row. With no
            // fields yet the break is set on the spacer itself.
            Fields.SetFlowBreak(Fields.Controls.Count > 0 ? Fields.Controls[Fields.Controls.Count - 1] : p, true);
            Fields.Controls.Add(p);
            // A second break after the spacer makes the next field start its own row.
            Fields.SetFlowBreak(p, true);
        }

        // ///////////////////////////////////////////////////////////// yardımcılar
        /// <summary>Zorunlu alanları denetler; ilk boş alan için etiketiyle uyarır.</summary>
        public static bool Require(params (Control c, string label)[] fields)
        {
            // Fields are checked in the given order and only the first blank one is reported;
            // whitespace-only text counts as blank. An empty argument list returns true.
            foreach (var f in fields)
                if (string.IsNullOrWhiteSpace(f.c.Text)) { Dlg.Warn(f.label + " boş bırakılamaz."); return false; }
            return true;
        }
    }

    /// <summary>Paletten renk seçimi; Value seçili rengin hex karşılığı.</summary>
    public class ColorPicker : Control
    {
        /// <summary>
        /// Starts on the first palette entry, and setting null or empty falls back to it, so Value
        /// is never empty.
        /// </summary>
        private string _value = Theme.Palette[0];
        public string Value
        {
            get { return _value; }
            // Invalidate forces a repaint so the check mark moves to the new swatch.
            set { _value = string.IsNullOrEmpty(value) ? Theme.Palette[0] : value; Invalidate(); }
        }

        public ColorPicker()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Height = 44;
            Cursor = Cursors.Hand;
        }

        /// <summary>
        /// Swatch i is a 34 px circle at x = i*38+2, so neighbours are 4 px apart. For example, i=2
        /// spans x 78 to 112.
        /// </summary>
        private RectangleF Swatch(int i) => new RectangleF(i * 38 + 2, 4, 34, 34);

        protected override void OnMouseUp(MouseEventArgs e)
        {
            for (int i = 0; i < Theme.Palette.Length; i++)
                if (Swatch(i).Contains(e.Location)) { Value = Theme.Palette[i]; break; }
            base.OnMouseUp(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            Theme.HighQuality(g);
            g.Clear(Theme.SolidBack(this, Color.White));
            for (int i = 0; i < Theme.Palette.Length; i++)
            {
                var r = Swatch(i);
                // Swatches that would cross the right edge are not drawn; drawing stops at the
                // first one that does not fit.
                if (r.Right > Width) break;
                using (var b = new SolidBrush(Theme.Hex(Theme.Palette[i]))) g.FillEllipse(b, r);
                // The match ignores case, so a hex value set in a different case still shows as
                // selected. The selected swatch gets a white ring inset by 4 px and a check glyph.
                if (string.Equals(Theme.Palette[i], _value, StringComparison.OrdinalIgnoreCase))
                {
                    using (var p = new Pen(Color.White, 3)) g.DrawEllipse(p, r.X + 4, r.Y + 4, r.Width - 8, r.Height - 8);
                    Icons.Draw(g, Icons.Check, r, Color.White, 14);
                }
            }
        }
    }
}
