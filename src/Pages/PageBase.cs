/*
 * Serves as the base for pages shown in the main form: it fills its parent with the theme
 * background and has virtual hooks whose defaults give empty titles, no sync handling, no unsaved
 * work and permission to leave.
 */
using System.Collections.Generic; using System.Drawing; using System.Windows.Forms; using TorraLia.UI; using TorraLia.Forms; using TorraLia.Services;
namespace TorraLia.Pages
{
    public class PageBase : UserControl
    {
        public PageBase() { Dock = DockStyle.Fill; BackColor = Theme.Bg; Padding = new Padding(24, 16, 24, 20); DoubleBuffered = true; Font = Theme.F(10f); }
        public virtual string Title { get { return ""; } } public virtual string Subtitle { get { return ""; } }
        public virtual void OnActivated() { } public virtual void OnSync(HashSet<string> topics) { }
        public virtual bool CanLeave() { return true; } public virtual bool HasUnsavedWork { get { return false; } }
        protected MainForm Main { get { return FindForm() as MainForm; } }
        /// <summary>
        /// Height and Width are both set so the spacer works docked at the top or at a side.
        /// </summary>
        protected static Panel Spacer(int h, DockStyle dock = DockStyle.Top) { return new Panel { Height = h, Width = h, Dock = dock, BackColor = Color.Transparent }; }
    }
}
