// Stand-in for Bunifu.Framework.UI (commercial library, not served by any registry): BunifuCustomLabel.
using System.Windows.Forms;

namespace Bunifu.Framework.UI
{
    /// <summary>A plain label.</summary>
    public class BunifuCustomLabel : Label
    {
    }
}
