// Stand-in for Bunifu.Framework.UI (commercial library, not served by any registry): BunifuDragControl.
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Bunifu.Framework.UI
{
    /// <summary>Pressing on TargetControl and moving drags its form (Fixed) or the control itself, on the enabled axes.</summary>
    public class BunifuDragControl : Component
    {
        private Control _target;
        private Point _down;
        private bool _dragging;

        public bool Fixed { get; set; } = true;
        public bool Horizontal { get; set; } = true;
        public bool Vertical { get; set; } = true;

        public Control TargetControl
        {
            get => _target;
            set
            {
                if (_target != null) { _target.MouseDown -= Down; _target.MouseMove -= Move; _target.MouseUp -= Up; }
                _target = value;
                // The handlers keep this component alive as long as the control lives.
                if (_target != null) { _target.MouseDown += Down; _target.MouseMove += Move; _target.MouseUp += Up; }
            }
        }

        private Control Moved => Fixed ? (Control)_target?.FindForm() : _target;

        private void Down(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left || Moved == null) return;
            _dragging = true;
            _down = Control.MousePosition;
        }

        private void Move(object sender, MouseEventArgs e)
        {
            var m = Moved;
            if (!_dragging || m == null) return;
            if (m is Form f && f.WindowState != FormWindowState.Normal) return;
            var p = Control.MousePosition;
            int dx = Horizontal ? p.X - _down.X : 0, dy = Vertical ? p.Y - _down.Y : 0;
            if (dx == 0 && dy == 0) return;
            m.Location = new Point(m.Left + dx, m.Top + dy);
            _down = p;
        }

        private void Up(object sender, MouseEventArgs e) { _dragging = false; }
    }
}
