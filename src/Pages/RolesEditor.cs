/*
 * Edits roles and their permission sets. The left pane lists the roles from UserService.Roles().
 * The right pane holds one checkbox for each entry in Perm.All, kept in _checks by permission key.
 * Choosing a role, by clicking it or through Reload, runs ShowRole, which ticks the boxes that
 * match the role's parsed permissions. Save joins the ticked keys with commas into
 * Role.Permissions and saves the role through UserService. Adding or deleting a role calls Reload
 * to rebuild the list.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using TorraLia.Models;
using TorraLia.Services;
using TorraLia.UI;
using TorraLia.UI.Controls;
using Bunifu.Framework.UI;
namespace TorraLia.Pages
{
    public class RolesEditor : Panel
    {
        private readonly ItemView _roles;
        private readonly FlowLayoutPanel _perms;
        /// <summary>
        /// Maps each permission key to its checkbox. It is filled once in the constructor, and
        /// ShowRole, Save and the select-all and clear buttons only walk these entries.
        /// </summary>
        private readonly Dictionary<string, BunifuCheckbox> _checks = new Dictionary<string, BunifuCheckbox>();
        private readonly Label _title;
        public RolesEditor()
        {
            BackColor = Theme.Bg;
            var left = new RoundPanel { Dock = DockStyle.Left, Width = 300, Padding = new Padding(10, 10, 14, 12) };
            var rt = new Label { Text = "Roller", Dock = DockStyle.Top, Height = 36, Font = Theme.Semi(12), BackColor = Color.White,
                ForeColor = Theme.Text, Padding = new Padding(4, 6, 0, 0) };
            _roles = new ItemView { Dock = DockStyle.Fill, GridMode = false, BackColor = Color.White, Gap = 4,
                Pad = new Padding(0, 4, 6, 4), RowHeight = o => 52,
                KeyOf = o => ((Role)o).Id };
            _roles.Painter = (g, r, o, st) =>
            {
                var ro = (Role)o;
                // The background is PrimarySoft when the row is selected, SurfaceAlt when hovered,
                // and white otherwise.
                Theme.FillRound(g, st.Selected ? Theme.PrimarySoft : (st.Hover ? Theme.SurfaceAlt : Color.White), r, 10);
                Icons.Draw(g, Icons.Key, new RectangleF(r.X + 8, r.Y, 30, r.Height), Theme.Primary, 15);
                Theme.DrawText(g, ro.Name, Theme.Semi(10.5f), Theme.Text, new RectangleF(r.X + 42, r.Y + 4, r.Width - 50, 24));
                // The subtitle shows how many entries Perm.Parse returns for the role's stored
                // permission string.
                Theme.DrawText(g, Perm.Parse(ro.Permissions).Count + " yetki", Theme.F(8.5f), Theme.TextMuted, new RectangleF(r.X + 42, r.Y + 26, r.Width - 50, 20));
            };
            _roles.ItemClick += o => ShowRole((Role)o);
            var rbar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 58, BackColor = Color.White, Padding = new Padding(0, 8, 0, 0) };
            rbar.Controls.Add(Ui.Button("Yeni Rol", Icons.Add, BtnStyle.Soft, 130, 46, () =>
            {
                var nm = Dlg.Text("Yeni rol adı");
                // A blank name or an empty dialog result does nothing. A new role starts with an
                // empty permission string.
                if (string.IsNullOrWhiteSpace(nm)) return;
                UserService.SaveRole(new Role { Name = nm.Trim(), Permissions = "" });
                Reload();
            }));
            rbar.Controls.Add(Ui.Button("", Icons.Delete, BtnStyle.Outline, 50, 46, () =>
            {
                // Nothing happens unless a role is selected and the user confirms the delete.
                if (!(_roles.Selected is Role ro) || !Dlg.Confirm(ro.Name + " rolü silinsin mi?", "Rol Sil")) return;
                var err = UserService.DeleteRole(ro.Id);
                // DeleteRole returns an error message to show, or null, after which the list is
                // reloaded.
                if (err != null) Dlg.Warn(err);
                else Reload();
            }));
            left.Controls.Add(_roles);
            left.Controls.Add(rbar);
            // The title is added last so it docks to the top first. The button bar then takes the
            // bottom, and the list fills the rest.
            left.Controls.Add(rt);

            var right = new RoundPanel { Dock = DockStyle.Fill, Padding = new Padding(24, 18, 24, 18), Margin = new Padding(16, 0, 0, 0) };
            _title = new Label { Dock = DockStyle.Top, Height = 40, Font = Theme.Semi(13), ForeColor = Theme.Text, BackColor = Color.White };
            _perms = new FlowLayoutPanel { Dock = DockStyle.Fill, BackColor = Color.White, AutoScroll = true };
            foreach (var kv in Perm.All)
            {
                var row = new Panel { Size = new Size(400, 44), BackColor = Color.White, Margin = new Padding(0, 0, 20, 4) };
                var cb = Ui.Check(false);
                cb.Location = new Point(0, 12);
                var l = Ui.Label(kv.Value, 10.5f);
                l.Location = new Point(32, 11);
                l.Cursor = Cursors.Hand;
                // Clicking the text toggles the checkbox, so the whole row acts as one target.
                l.Click += (s, e) => cb.Checked = !cb.Checked;
                row.Controls.Add(cb);
                row.Controls.Add(l);
                _perms.Controls.Add(row);
                _checks[kv.Key] = cb;
            }
            var permBar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 66, BackColor = Color.White, Padding = new Padding(0, 10, 0, 0) };
            permBar.Controls.Add(Ui.Button("Yetkileri Kaydet", Icons.Check, BtnStyle.Primary, 200, 50, Save));
            permBar.Controls.Add(Ui.Button("Tümünü Seç", Icons.List, BtnStyle.Soft, 150, 50, () => { foreach (var c in _checks.Values) c.Checked = true; }));
            permBar.Controls.Add(Ui.Button("Temizle", Icons.Close, BtnStyle.Outline, 120, 50, () => { foreach (var c in _checks.Values) c.Checked = false; }));
            right.Controls.Add(_perms);
            right.Controls.Add(permBar);
            right.Controls.Add(_title);

            // A 16 px spacer between the panes. The right pane is added first, so the spacer and
            // the left pane dock before it fills the remaining width.
            var gap = new Panel { Dock = DockStyle.Left, Width = 16, BackColor = Theme.Bg };
            Controls.Add(right);
            Controls.Add(gap);
            Controls.Add(left);
            Reload();
        }

        private void Reload()
        {
            var roles = UserService.Roles();
            _roles.SetItems(roles);
            // When nothing is selected, the first role is selected. With no roles, ShowRole never
            // runs and the title stays empty.
            if (_roles.Selected == null && roles.Count > 0) _roles.Selected = roles[0];
            if (_roles.Selected is Role r) ShowRole(r);
        }

        private void ShowRole(Role r)
        {
            _title.Text = r.Name + " rolünün yetkileri";
            var has = Perm.Parse(r.Permissions);
            // Each box is set only by whether its key is in the parsed set. Parsed keys that are
            // not in Perm.All are not shown.
            foreach (var kv in _checks) kv.Value.Checked = has.Contains(kv.Key);
        }

        private void Save()
        {
            if (!(_roles.Selected is Role r)) return;
            // The checked keys are joined in _checks order. For example, two ticked keys a and b
            // give "a,b".
            var sel = string.Join(",", _checks.Where(kv => kv.Value.Checked).Select(kv => kv.Key));
            // The current user's own role must keep the user-management permission. This is
            // checked as a substring of the joined string.
            if (r.Id == Session.User.RoleId && !sel.Contains("kullanici_yonetimi"))
            {
                Dlg.Warn("Kendi rolünüzden kullanıcı yönetimi yetkisini kaldıramazsınız.");
                return;
            }
            // The permissions are updated on the same Role object the list holds, so Invalidate
            // repaints its permission count.
            r.Permissions = sel;
            UserService.SaveRole(r);
            Toast.Show(r.Name + " yetkileri kaydedildi", "Değişiklikler kullanıcıların bir sonraki girişinde geçerli olur.");
            _roles.Invalidate();
        }
    }
}
