/*
 * Builds the window icon once and caches it in _icon. It uses logo.png scaled to 64×64 when that
 * loads, otherwise the executable's associated icon, and null if both fail.
 */
using System.Drawing;
using System.Windows.Forms;

namespace TorraLia.UI
{
    /// <summary>Pencere ve görev çubuğu simgesi: logo.png'den, yoksa programın kendi simgesinden.</summary>
    public static class AppIcon
    {
        private static Icon _icon;

        public static Icon Get()
        {
            if (_icon != null) return _icon;
            try
            {
                using (var img = Ui.AssetImage("logo.png"))
                    if (img != null)
                        using (var bmp = new Bitmap(img, 64, 64)) _icon = Icon.FromHandle(bmp.GetHicon());
            }
            catch { _icon = null; }
            if (_icon == null) try { _icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            return _icon;
        }
    }
}
