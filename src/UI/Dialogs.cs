/*
 * Builds the app's borderless modal dialogs and the helpers that show them. DialogBase lays out a
 * header with an optional icon, a title and a close button, then a body panel and a footer row of
 * buttons, and closes with Cancel on Escape or the close button. Dlg shows any form over a
 * semi-transparent overlay sized to the owner window and disposes the dialog afterwards. It also
 * builds message, confirm, choice, number, PIN and text prompts on top of DialogBase. Callers
 * learn the outcome from the returned DialogResult, plus Value or RawText read once Show returns.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Bunifu.Framework.UI;
using TorraLia.UI.Controls;

namespace TorraLia.UI
{
    /// <summary>Tüm modal pencerelerin temeli: yuvarlak beyaz kart, üstte ikon + başlık,
    /// gövde panelleri, sağ altta buton satırı.</summary>
    public class DialogBase : Form
    {
        /// <summary>
        /// Subclasses add their own controls to these panels; Footer is hidden entirely by
        /// NumberDialog.
        /// </summary>
        protected readonly Panel Header, Body;
        protected readonly FlowLayoutPanel Footer;
        private readonly BunifuCustomLabel _title;

        /// <summary>
        /// Controls are added in the order Body, Footer, separator, Header because WinForms docks
        /// the last-added control first: Header takes the top, the separator sits under it, Footer
        /// takes the bottom and Body fills what is left.
        /// </summary>
        public DialogBase(string title, int width, int height, char icon = '\0', Color? accent = null)
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false; KeyPreview = true;
            BackColor = Color.White; Font = Theme.F(10);
            Size = new Size(width, height);
            DoubleBuffered = true;

            Header = new Panel { Dock = DockStyle.Top, Height = 68, BackColor = Color.White };
            var acc = accent ?? Theme.Primary;
            // The title's x offset is 24 with no icon and 74 with one, which clears the 40px icon
            // placed at x=22.
            int tx = 24;

            if (icon != '\0')
            {
                var ico = new PictureBox { Image = Icons.Get(icon, 22, acc), SizeMode = PictureBoxSizeMode.CenterImage, Size = new Size(40, 40), Location = new Point(22, 14), BackColor = Theme.Lighten(acc, 0.88f) };
                Ui.Elipse(ico, 40);
                Header.Controls.Add(ico);
                tx = 74;
            }
            _title = Ui.Label(title, 14, true);
            _title.Location = new Point(tx, 20);
            Header.Controls.Add(_title);
            var close = new PosButton { Icon = Icons.Close, Style = BtnStyle.Ghost, Size = new Size(44, 44), Anchor = AnchorStyles.Top | AnchorStyles.Right, IconSize = 16 };
            // The close button is placed from the requested width and anchored right, so it stays
            // in the corner if the form is resized.
            close.Location = new Point(width - 60, 12);
            close.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            Header.Controls.Add(close);

            // The form has no border, so dragging the header or the title moves the window; the
            // title gets its own drag control because the label covers part of the header and
            // takes its mouse input.
            new BunifuDragControl { TargetControl = Header, Fixed = true, Horizontal = true, Vertical = true };
            new BunifuDragControl { TargetControl = _title, Fixed = true, Horizontal = true, Vertical = true };

            var sep = new Panel { Dock = DockStyle.Top, Height = 1, BackColor = Theme.Border };
            Footer = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 80, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(16, 14, 16, 14), BackColor = Theme.SurfaceAlt, WrapContents = false };
            Body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(24, 18, 24, 12), BackColor = Color.White };

            Controls.Add(Body);
            Controls.Add(Footer);
            Controls.Add(sep);
            Controls.Add(Header);

            Ui.Elipse(this, 18);
        }

        public string Title { get => _title.Text; set => _title.Text = value; }
        /// <summary>Gövde içine eklenen ana kapsayıcı.</summary>
        public Panel Content => Body;

        protected override CreateParams CreateParams { get { var cp = base.CreateParams; cp.ClassStyle |= 0x20000; return cp; } } // CS_DROPSHADOW

        /// <summary>
        /// KeyPreview is set in the constructor, so Escape cancels even when a child control has
        /// focus.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); }
            base.OnKeyDown(e);
        }

        /// <summary>
        /// The footer flows right to left, so the first button added appears rightmost. With result
        /// left at None the button runs its action but keeps the dialog open.
        /// </summary>
        public PosButton AddButton(string text, BtnStyle style, char icon = '\0', Action onClick = null, DialogResult result = DialogResult.None, int width = 150)
        {
            var b = new PosButton { Text = text, Style = style, Icon = icon, Size = new Size(width, 52), Margin = new Padding(8, 0, 0, 0) };
            b.Click += (s, e) =>
            {
                // If the action throws, an error dialog shows the message and the early return
                // keeps this dialog open with its DialogResult unchanged.
                if (onClick != null) { try { onClick(); } catch (Exception ex) { Dlg.Error(ex.Message, "Hata"); return; } }
                if (result != DialogResult.None) { DialogResult = result; Close(); }
            };
            Footer.Controls.Add(b);
            return b;
        }

        public void Finish(DialogResult r = DialogResult.OK) { DialogResult = r; Close(); }
        public DialogResult ShowModal() => Dlg.Show(this);
    }

    /// <summary>Modal pencere yardımcıları: üzerindeki pencere yarı saydam kararır.</summary>
    public static class Dlg
    {
        /// <summary>
        /// Fallback owner, used when there is no usable active form.
        /// </summary>
        public static Form MainWindow { get; set; }

        /// <summary>
        /// A toast window or a hidden active form is never used as owner. Without a visible owner,
        /// the dialog opens centered on screen with no overlay. Either way the dialog is disposed
        /// before returning.
        /// </summary>
        public static DialogResult Show(Form dialog)
        {
            var owner = Form.ActiveForm ?? MainWindow;
            if (owner == null || !owner.Visible || owner is ToastForm) owner = MainWindow;
            if (owner == null || !owner.Visible)
                using (dialog) { dialog.StartPosition = FormStartPosition.CenterScreen; return dialog.ShowDialog(); }
            // TopMost is copied from the owner so the dim layer is not pushed behind a topmost
            // owner window.
            using (var dim = new Form { FormBorderStyle = FormBorderStyle.None, BackColor = Color.FromArgb(10, 12, 30), Opacity = 0.55, ShowInTaskbar = false, StartPosition = FormStartPosition.Manual, Bounds = owner.Bounds, TopMost = owner.TopMost })
            {
                dim.Show(owner);
                dialog.StartPosition = FormStartPosition.CenterParent;
                using (dialog)
                {
                    var r = dialog.ShowDialog(dim);
                    // The owner is activated before the overlay is hidden, so focus returns to it
                    // and does not fall to another application; the check below activates it again
                    // if nothing is active.
                    owner.Activate();
                    dim.Hide();
                    if (Form.ActiveForm == null) owner.Activate();
                    return r;
                }
            }
        }

        private static DialogResult Message(string title, string message, char icon, Color accent, params (string text, BtnStyle style, DialogResult result)[] buttons)
        {
            // This estimates wrapped lines as 1 + length/52 per text line. For "Hi\n" followed by
            // a 110-character line: 1 + (1 + 2) = 4 lines, giving a height of 210 + 4*24 = 306,
            // capped at 640.
            int lines = Math.Max(1, message.Split('\n').Sum(l => 1 + l.Length / 52));
            var d = new DialogBase(title, 520, Math.Min(640, 210 + lines * 24), icon, accent);
            var lbl = new Label { Text = message, Dock = DockStyle.Fill, Font = Theme.F(11.5f), ForeColor = Theme.Text, Padding = new Padding(2, 4, 2, 0) };
            d.Content.Controls.Add(lbl);
            // Buttons are added in the order given, so the first tuple ends up rightmost in the
            // footer.
            foreach (var b in buttons) d.AddButton(b.text, b.style, result: b.result, width: 140);
            return Show(d);
        }

        public static void Info(string message, string title = "Bilgi") => Message(title, message, Icons.Info, Theme.Info, ("Tamam", BtnStyle.Primary, DialogResult.OK));
        public static void Success(string message, string title = "Başarılı") => Message(title, message, Icons.CheckBig, Theme.Success, ("Tamam", BtnStyle.Success, DialogResult.OK));
        public static void Warn(string message, string title = "Uyarı") => Message(title, message, Icons.Warning, Theme.Warning, ("Tamam", BtnStyle.Warning, DialogResult.OK));
        public static void Error(string message, string title = "Hata") => Message(title, message, Icons.Error, Theme.Danger, ("Tamam", BtnStyle.Danger, DialogResult.OK));

        /// <summary>
        /// Only the Yes button returns true; closing with the X or Escape gives Cancel, which
        /// counts as false.
        /// </summary>
        public static bool Confirm(string message, string title = "Onay", string yes = "Evet", string no = "Vazgeç", bool danger = false) =>
            Message(title, message, danger ? Icons.Warning : Icons.Info, danger ? Theme.Danger : Theme.Primary, (yes, danger ? BtnStyle.Danger : BtnStyle.Primary, DialogResult.Yes), (no, BtnStyle.Secondary, DialogResult.No)) == DialogResult.Yes;

        /// <summary>Seçenekli kart: idx (0-based) veya iptalde -1 döner.</summary>
        public static int Choice(string title, IList<string> options, string message = null, char icon = Icons.List, IList<Color> colors = null)
        {
            // One to three options get one column, four to eight get two, and nine or more get
            // three; the dialog width grows with the column count.
            int cols = options.Count > 8 ? 3 : options.Count > 3 ? 2 : 1;
            int width = cols == 3 ? 820 : cols == 2 ? 640 : 480;
            int innerW = width - 48;                 // gövde padding 24+24
            int msgH = 0;
            // The message is measured wrapped to the body's inner width, plus 14px of spacing.
            if (message != null) msgH = TextRenderer.MeasureText(message, Theme.F(11), new Size(innerW, 1000), TextFormatFlags.WordBreak).Height + 14;
            int rows = (int)Math.Ceiling(options.Count / (double)cols);
            // Each row is 58px tall with a 12px gap, and the grid may take at most 577px minus the
            // message height. With 10 options (3 columns, 4 rows) the grid needs 268px, so the
            // height is 183 + 268 = 451. With 30 options the grid needs 688px, so it scrolls and
            // the height is 183 + 577 = 760.
            int avail = 577 - msgH;
            bool scroll = rows * 58 + (rows - 1) * 12 > avail;
            int height = 183 + msgH + Math.Min(rows * 58 + (rows - 1) * 12, avail);
            var d = new DialogBase(title, width, height, icon);
            d.Content.Padding = new Padding(24, 18, 24, 16);
            // The option buttons' click handlers set this; it stays -1 when the dialog is closed
            // by Vazgeç, the X or Escape.
            int result = -1;

            var body = d.Content;
            var host = new Panel { Dock = DockStyle.Fill, AutoScroll = scroll, BackColor = Color.White };
            // The host is added before the message label, so the label docks at the top and the
            // host fills the space below it.
            body.Controls.Add(host);
            if (message != null) body.Controls.Add(new Label { Text = message, Dock = DockStyle.Top, Height = msgH, Font = Theme.F(11), ForeColor = Theme.TextMuted });

            // When scrolling, the scrollbar width plus 4px is taken off before splitting. For two
            // columns without scrolling, (592 - 12) / 2 = 290px per button.
            int cw = (innerW - (scroll ? SystemInformation.VerticalScrollBarWidth + 4 : 0) - (cols - 1) * 12) / cols;
            for (int i = 0; i < options.Count; i++)
            {
                // The for-loop variable is shared across iterations, so each click handler needs
                // its own copy to report the right index.
                int idx = i;
                var b = new PosButton
                {
                    Text = options[i],
                    Style = BtnStyle.Outline,
                    Size = new Size(cw, 58), Font = Theme.Semi(11.5f), Radius = 12,
                    Location = new Point(i % cols * (cw + 12), i / cols * 70)
                };
                // The colors list may be shorter than the options; options past its end keep the
                // Outline style.
                if (colors != null && i < colors.Count) { b.CustomColor = colors[i]; b.Style = BtnStyle.Soft; }
                b.Click += (s, e) => { result = idx; d.Finish(DialogResult.OK); };
                host.Controls.Add(b);
            }
            d.AddButton("Vazgeç", BtnStyle.Secondary, result: DialogResult.Cancel, width: 140);
            // The returned DialogResult is ignored; the outcome comes only from the captured
            // result.
            Show(d);
            return result;
        }

        /// <summary>Sayısal giriş. Sonuç yoksa null.</summary>
        public static decimal? Number(string title, decimal? initial = null, bool allowDecimal = true, string hint = null, string suffix = "", bool mask = false)
        {
            var d = new NumberDialog(title, initial, allowDecimal, hint, suffix, mask);
            return Show(d) == DialogResult.OK ? d.Value : (decimal?)null;
        }

        public static string Pin(string title = "Yetkili Onayı", string hint = "Bu işlem için yetkili PIN kodu gereklidir.")
        {
            var d = new NumberDialog(title, null, false, hint, "", true);
            // This returns the pad's raw string instead of a decimal, with input masked and no
            // decimal point allowed.
            return Show(d) == DialogResult.OK ? d.RawText : null;
        }

        public static string Text(string title, string initial = "", string hint = null, IEnumerable<string> suggestions = null, bool multiline = false, bool upper = false)
        {
            var d = new TextDialog(title, initial, hint, suggestions, multiline);
            // The upper flag is applied only when the input is an InputBox; otherwise it has no
            // effect.
            if (upper && d.Input is InputBox ib) ib.UpperCase = true;
            return Show(d) == DialogResult.OK ? d.Value : null;
        }
    }

    public class NumberDialog : DialogBase
    {
        private readonly NumPad _pad; private readonly Panel _display;
        private readonly bool _mask; private readonly string _suffix;
        public decimal Value => _pad.Decimal;
        public string RawText => _pad.Value;

        /// <summary>
        /// The base height is 610, or 650 with a hint, and it is reduced by 70 below because the
        /// footer is hidden.
        /// </summary>
        public NumberDialog(string title, decimal? initial, bool allowDecimal, string hint, string suffix, bool mask) : base(title, 420, hint == null ? 610 : 650, mask ? Icons.Lock : Icons.Calculator)
        {
            _mask = mask; _suffix = suffix;
            _pad = new NumPad { AllowDecimal = allowDecimal, Dock = DockStyle.Fill, ShowOk = true, OkText = "Tamam", MaxLength = mask ? 8 : 10 };
            // "0.##" keeps up to two decimals and the dot becomes a comma to match the pad's
            // separator. Without decimals the cast truncates, so 12.7 becomes "12".
            if (initial != null) _pad.Value = allowDecimal ? initial.Value.ToString("0.##").Replace('.', ',') : ((int)initial.Value).ToString();
            _display = new PaintPanel { Dock = DockStyle.Top, Height = 78, BackColor = Color.White };
            _display.Paint += (s, e) =>
            {
                var g = e.Graphics; Theme.HighQuality(g);
                var r = new RectangleF(0, 4, _display.Width - 1, 64);
                Theme.FillRound(g, Theme.SurfaceAlt, r, 12); Theme.DrawRound(g, Theme.Border, r, 12, 1);
                // Masked input shows one dot per character, centered; otherwise the value, or "0"
                // when empty, is shown right-aligned with the suffix appended.
                string txt = _mask ? new string('●', _pad.Value.Length) : (_pad.Value.Length == 0 ? "0" : _pad.Value) + _suffix;
                Theme.DrawText(g, txt, Theme.Semi(_mask ? 22 : 24), Theme.Text, new RectangleF(16, 4, r.Width - 32, 64), _mask ? StringAlignment.Center : StringAlignment.Far, StringAlignment.Center);
            };
            _pad.ValueChanged += () => _display.Invalidate();
            _pad.OkPressed += () => Finish(DialogResult.OK);

            // By the reverse docking order the hint ends up on top, then the display, a 12px
            // spacer, and the pad filling the rest.
            Body.Controls.Add(_pad);
            Body.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 12, BackColor = Color.White });
            Body.Controls.Add(_display);
            if (hint != null) Body.Controls.Add(new Label { Text = hint, Dock = DockStyle.Top, Height = 40, Font = Theme.F(10.5f), ForeColor = Theme.TextMuted });

            Footer.Visible = false; Height -= 70; // buton yok; OK tuşla
            // Since KeyPreview is on, typing anywhere feeds the pad. Both '.' and ',' enter the
            // comma, Backspace maps to the pad's delete key and Enter accepts.
            KeyPress += (s, e) =>
            {
                if (char.IsDigit(e.KeyChar)) _pad.Press(e.KeyChar.ToString());
                else if (e.KeyChar == ',' || e.KeyChar == '.') _pad.Press(",");
                else if (e.KeyChar == '\b') _pad.Press("⌫");
                else if (e.KeyChar == '\r') Finish(DialogResult.OK);
            };
        }
    }

    public class TextDialog : DialogBase
    {
        private readonly Control _input;
        public Control Input => _input;
        /// <summary>
        /// A TextArea reports its own Text; otherwise the value comes from Ui.Inner's result,
        /// falling back to the control's Text when that is null.
        /// </summary>
        public string Value => _input is TextArea ta ? ta.Text : (Ui.Inner(_input)?.Text ?? _input.Text);

        /// <summary>
        /// The height starts at 300 and adds 70 for multiline, 120 for suggestions and 30 for a
        /// hint.
        /// </summary>
        public TextDialog(string title, string initial, string hint, IEnumerable<string> suggestions, bool multiline) : base(title, 620, 300 + (multiline ? 70 : 0) + (suggestions != null ? 120 : 0) + (hint != null ? 30 : 0), Icons.Edit)
        {
            var suggs = suggestions != null ? suggestions.ToList() : null;
            if (multiline)
            {
                _input = new TextArea { Dock = DockStyle.Top, Height = 120, Text = initial ?? "" };
            }
            else
            {
                _input = Ui.Input(initial ?? "", false, 260);
                _input.Dock = DockStyle.Top;
                var tb = Ui.Inner(_input);
                // Enter accepts a single-line input; SuppressKeyPress stops the key from reaching
                // the text box after the dialog finishes.
                if (tb != null) tb.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Finish(DialogResult.OK); } };
            }

            if (suggs != null && suggs.Count > 0)
            {
                var host = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(0, 12, 0, 0), BackColor = Color.White };
                foreach (var sug in suggs)
                {
                    var b = new PosButton { Text = sug, Style = BtnStyle.Soft, Height = 42, Font = Theme.Semi(10), Radius = 21, Margin = new Padding(0, 0, 8, 8) };
                    // Each chip is as wide as its measured text plus 36px of padding.
                    using (var g = CreateGraphics()) b.Width = (int)g.MeasureString(sug, b.Font).Width + 36;
                    b.Click += (s, e) =>
                    {
                        string cur = Value.Trim();
                        // Suggestions are appended comma-separated: with "a" present, clicking "b"
                        // gives "a, b"; on empty or blank text, the suggestion replaces it.
                        string next = string.IsNullOrEmpty(cur) ? sug : cur + ", " + sug;
                        if (_input is TextArea ta) ta.Text = next; else _input.Text = next;
                    };
                    host.Controls.Add(b);
                }
                // The chip host is added before the input, so the input docks at the top and the
                // chips fill the space below it.
                Body.Controls.Add(host);
            }
            Body.Controls.Add(_input);
            if (hint != null) Body.Controls.Add(new Label { Text = hint, Dock = DockStyle.Top, Height = 30, Font = Theme.F(10), ForeColor = Theme.TextMuted });

            // In the right-to-left footer, Kaydet sits rightmost, then Vazgeç, then Klavye.
            AddButton("Kaydet", BtnStyle.Primary, Icons.Check, result: DialogResult.OK);
            AddButton("Vazgeç", BtnStyle.Secondary, result: DialogResult.Cancel, width: 120);
            // The text field is focused before the touch keyboard opens so that its keystrokes
            // land in the field; this action has no result, so the dialog stays open.
            AddButton("Klavye", BtnStyle.Ghost, Icons.Keyboard, () => { var t = (_input as TextArea)?.Box ?? (Ui.Inner(_input) ?? _input); t.Focus(); Ui.OpenTouchKeyboard(); }, width: 130);
            Shown += (s, e) => { var t = (_input as TextArea)?.Box ?? (Ui.Inner(_input) ?? _input); t.Focus(); };
        }
    }
}
