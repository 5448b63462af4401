// Stand-in for Bunifu.Framework.UI (commercial library, not served by any registry): BunifuCustomDataGrid.
using System.Windows.Forms;

namespace Bunifu.Framework.UI
{
    /// <summary>A flat data grid; its look is set by the caller.</summary>
    public class BunifuCustomDataGrid : DataGridView
    {
        public BunifuCustomDataGrid()
        {
            DoubleBuffered = true;
        }
    }
}
