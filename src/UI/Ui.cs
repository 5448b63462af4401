using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Bunifu.Framework.UI;
using TorraLia.UI.Controls;

namespace TorraLia.UI
{
    /// <summary>Temaya uygun hazır kontroller ve küçük ortak yardımcılar.</summary>
    public static class Ui
    {
        public static BunifuCustomLabel Label(string text, float size, bool bold = false, Color? color = null) =>
            new BunifuCustomLabel { Text = text, AutoSize = true, Font = Theme.F(size, bold), ForeColor = color ?? Theme.Text, BackColor = Color.Transparent, UseMnemonic = false };

        public static InputBox Input(string text, bool password = false, int width = 260, string hint = null)
        {
            var b = new InputBox { Text = text ?? "", Width = width };
            if (password) b.Box.UseSystemPasswordChar = true;
            if (hint != null) b.Hint = hint;
            return b;
        }

        public static InputBox Search(string placeholder, int width)
        {
            var b = Input("", false, width, placeholder);
            b.Height = 46;
            b.Glyph = Icons.Search;
            return b;
        }

        public static DateBox Date(DateTime value, int width) => new DateBox { Value = value, Width = width };

        /// <summary>Üstte etiket, altında (y=24) verilen genişlikte giriş kontrolü.</summary>
        public static Panel Field(string label, Control input, int width)
        {
            var p = new Panel { Size = new Size(width, 24 + input.Height + 4), Margin = new Padding(0, 0, 16, 10) };
            var l = Label(label, 9.5f, true, Theme.TextMuted); l.Location = new Point(0, 0);
            input.Location = new Point(0, 24); input.Width = width;
            p.Controls.Add(l); p.Controls.Add(input);
            return p;
        }

        public static Toggle Switch(bool value) => new Toggle { Value = value };
        public static BunifuCheckbox Check(bool value) => new BunifuCheckbox { Checked = value };

        /// <summary>Tıklaması Guard içinde çalışan buton.</summary>
        public static PosButton Button(string text, char icon, BtnStyle style, int width, int height, Action onClick)
        {
            var b = new PosButton { Text = text, Icon = icon, Style = style, Size = new Size(width, height) };
            if (onClick != null) b.Click += (s, e) => Guard(onClick);
            return b;
        }

        /// <summary>Salt okunur, tam satır seçimli, sade beyaz tablo.</summary>
        public static BunifuCustomDataGrid Grid()
        {
            var g = new BunifuCustomDataGrid
            {
                BackgroundColor = Color.White, BorderStyle = BorderStyle.None, GridColor = Theme.Border,
                RowHeadersVisible = false, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToResizeRows = false,
                ReadOnly = true, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal,
                EnableHeadersVisualStyles = false, ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing, ColumnHeadersHeight = 44,
                ScrollBars = ScrollBars.Vertical, Font = Theme.F(10.5f)
            };
            g.RowTemplate.Height = 40;
            g.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
            {
                BackColor = Theme.SurfaceAlt, ForeColor = Theme.TextMuted, Font = Theme.Semi(10f),
                SelectionBackColor = Theme.SurfaceAlt, SelectionForeColor = Theme.TextMuted, Padding = new Padding(8, 0, 8, 0),
                Alignment = DataGridViewContentAlignment.MiddleLeft
            };
            g.DefaultCellStyle = new DataGridViewCellStyle
            {
                BackColor = Color.White, ForeColor = Theme.Text, Font = Theme.F(10.5f),
                SelectionBackColor = Theme.PrimarySoft, SelectionForeColor = Theme.PrimaryDark, Padding = new Padding(8, 0, 8, 0),
                Alignment = DataGridViewContentAlignment.MiddleLeft
            };
            return g;
        }

        /// <summary>Metin sütunu ekler; Name = property, genişlik oranı weight.</summary>
        public static void Col(DataGridView g, string property, string header, int weight, string format = null, bool right = false, bool center = false)
        {
            var c = new DataGridViewTextBoxColumn { DataPropertyName = property, Name = property, HeaderText = header, FillWeight = weight };
            if (format != null) c.DefaultCellStyle.Format = format;
            if (right || center)
                c.DefaultCellStyle.Alignment = c.HeaderCell.Style.Alignment = right ? DataGridViewContentAlignment.MiddleRight : DataGridViewContentAlignment.MiddleCenter;
            g.Columns.Add(c);
        }

        /// <summary>InputBox (veya TextArea) içindeki TextBox; yoksa null.</summary>
        public static TextBox Inner(Control c) => (c as InputBox)?.Box ?? c as TextBox;

        /// <summary>Köşeleri Region ile yuvarlar; radius köşe yayının çapıdır (kenara eşitse daire). Boyut değişince yeniden uygulanır.</summary>
        public static void Elipse(Control c, int radius)
        {
            void Apply()
            {
                if (c.Width <= 0 || c.Height <= 0) return;
                using (var p = Theme.Round(new RectangleF(0, 0, c.Width, c.Height), radius / 2f)) c.Region = new Region(p);
            }
            Apply();
            c.Resize += (s, e) => Apply();
        }

        /// <summary>Programın yanındaki Assets klasöründen resim; dosya yoksa null. Dosyayı kilitlemez.</summary>
        public static Image AssetImage(string fileName)
        {
            try
            {
                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", fileName);
                if (!File.Exists(path)) return null;
                using (var ms = new MemoryStream(File.ReadAllBytes(path)))
                using (var img = Image.FromStream(ms)) return new Bitmap(img);
            }
            catch { return null; }
        }

        /// <summary>Eylemi çalıştırır; hata olursa kullanıcıya gösterir, dışarı sızdırmaz.</summary>
        public static void Guard(Action a)
        {
            try { a?.Invoke(); }
            catch (Exception ex) { Dlg.Error(ex.Message); }
        }

        /// <summary>Windows dokunmatik klavyesini (TabTip), yoksa ekran klavyesini (osk) açar.</summary>
        public static void OpenTouchKeyboard()
        {
            try
            {
                string tabTip = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles), @"microsoft shared\ink\TabTip.exe");
                if (File.Exists(tabTip))
                {
                    // A TabTip already running (Windows 10/11) ignores a second start; it is toggled through its COM host instead.
                    if (Process.GetProcessesByName("TabTip").Length > 0) ((ITipInvocation)new UIHostNoLaunch()).Toggle(GetDesktopWindow());
                    else Process.Start(new ProcessStartInfo(tabTip) { UseShellExecute = true });
                    return;
                }
                // A 32-bit process on 64-bit Windows reaches the real System32 only through Sysnative.
                string osk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                    Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess ? "Sysnative" : "System32", "osk.exe");
                if (!File.Exists(osk)) throw new FileNotFoundException("Bu bilgisayarda ekran klavyesi bulunamadı.");
                Process.Start(new ProcessStartInfo(osk) { UseShellExecute = true });
            }
            catch (Exception ex) { Toast.Show("Ekran klavyesi açılamadı", ex.Message, ToastKind.Warning); }
        }

        [ComImport, Guid("4ce576fa-83dc-4F88-951c-9d0782b4e376")]
        private class UIHostNoLaunch { }

        [ComImport, Guid("37c994e7-432b-4834-a2f7-dce1f13b834b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface ITipInvocation { void Toggle(IntPtr hwnd); }

        [DllImport("user32.dll")]
        private static extern IntPtr GetDesktopWindow();

        /// <summary>"12,5" ve "12.5" kabul eder; boş ya da hatalıysa 0.</summary>
        public static decimal ParseDecimal(string s)
        {
            s = (s ?? "").Replace(" ", "").Replace("₺", "");
            int comma = s.LastIndexOf(','), dot = s.LastIndexOf('.');
            // With both separators the later one is the decimal point and the other groups thousands.
            if (comma >= 0 && dot >= 0) s = comma > dot ? s.Replace(".", "").Replace(',', '.') : s.Replace(",", "");
            else s = s.Replace(',', '.');
            return decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out var v) ? v : 0m;
        }
    }
}
