/*
 * Lists users in a data grid bound to UserService.Users and opens a modal edit dialog for new or
 * existing users. The toolbar edit button and a double-click on a row both read the current row's
 * bound User and pass it to Edit. Edit validates the inputs, copies them onto that User object,
 * and hands it to UserService.SaveUser along with the raw password and PIN text. A returned
 * message keeps the dialog open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Bunifu.Framework.UI;
using TorraLia.Models;
using TorraLia.Services;
using TorraLia.UI;
using TorraLia.UI.Controls;

namespace TorraLia.Pages
{
    public class UsersEditor : Panel
    {
        private readonly BunifuCustomDataGrid _grid;

        public UsersEditor()
        {
            BackColor = Theme.Bg;
            FlowLayoutPanel tools = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 60, BackColor = Theme.Bg };
            // A new user starts active, with a colour picked at random from Theme.Palette.
            tools.Controls.Add(Ui.Button("Yeni Kullanıcı", Icons.AddPerson, BtnStyle.Primary, 180, 48, () => Edit(new User { IsActive = true, Color = Theme.Palette[new Random().Next(Theme.Palette.Length)] })));
            // The bound item is the User object itself, so Edit changes the object that the grid
            // shows.
            tools.Controls.Add(Ui.Button("Düzenle", Icons.Edit, BtnStyle.Outline, 130, 48, () => { User u = _grid.CurrentRow?.DataBoundItem as User; if (u != null) Edit(u); }));
            RoundPanel rp = new RoundPanel { Dock = DockStyle.Fill, Padding = new Padding(8, 8, 12, 12) };
            // With AutoGenerateColumns off, only the columns added below appear, each bound by
            // property name.
            _grid = Ui.Grid(); _grid.Dock = DockStyle.Fill; _grid.AutoGenerateColumns = false;
            Ui.Col(_grid, "FullName", "Ad Soyad", 160); Ui.Col(_grid, "Username", "Kullanıcı adı", 110); Ui.Col(_grid, "RoleName", "Rol", 100); Ui.Col(_grid, "Phone", "Telefon", 110);
            _grid.Columns.Add(new DataGridViewCheckBoxColumn { DataPropertyName = "IsActive", HeaderText = "Aktif", FillWeight = 50 });
            _grid.CellDoubleClick += (s, e) => { User u = _grid.CurrentRow?.DataBoundItem as User; if (u != null) Ui.Guard(() => Edit(u)); };
            rp.Controls.Add(_grid);
            Controls.Add(rp); Controls.Add(tools);
            Reload();
        }
        /// <summary>
        /// Each call sets a freshly fetched list as DataSource.
        /// </summary>
        private void Reload() { _grid.DataSource = UserService.Users(); }

        private void Edit(User u)
        {
            // Roles are fetched again each time the dialog opens.
            List<Role> roles = UserService.Roles();
            EditDialog d = new EditDialog(u.Id == 0 ? "Yeni Kullanıcı" : u.FullName, 720, 620, Icons.Person);
            InputBox name = d.TextField("Ad Soyad", u.FullName, 320);
            InputBox uname = d.TextField("Kullanıcı adı", u.Username, 300);
            var role = d.SelectField<Role>("Rol", roles, r => r.Id == u.RoleId, r => r.Name, 320);
            InputBox phone = d.TextField("Telefon (kurye için)", u.Phone, 300);
            // Password and PIN fields never show stored values; their raw text is passed to
            // SaveUser as typed.
            InputBox pw = d.TextField(u.Id == 0 ? "Şifre" : "Yeni şifre (değişmeyecekse boş)", "", 320, true);
            InputBox pin = d.TextField(u.Id == 0 ? "PIN (4 hane, hızlı giriş)" : "Yeni PIN (değişmeyecekse boş)", "", 300, true);
            ColorPicker color = d.ColorField("Renk", u.Color, 640);
            Toggle active = d.SwitchField("Aktif", u.IsActive);
            d.OnSave(() =>
            {
                if (!EditDialog.Require((name, "Ad Soyad"), (uname, "Kullanıcı adı"))) return false;
                if (role.SelectedItem == null) { Dlg.Warn("Rol seçin."); return false; }
                string p = pin.Text.Trim();
                // An empty PIN passes; otherwise it must be exactly four digits, so "123" or
                // "12a4" is rejected.
                if (p.Length > 0 && (p.Length != 4 || !p.All(char.IsDigit))) { Dlg.Warn("PIN 4 haneli rakamlardan oluşmalıdır."); return false; }
                // Stops the signed-in account, matched by Session.UserId, from being switched
                // inactive.
                if (u.Id == Session.UserId && !active.Value) { Dlg.Warn("Kendi hesabınızı pasif yapamazsınız."); return false; }
                u.FullName = name.Text.Trim(); u.Username = uname.Text.Trim(); u.RoleId = ((Role)role.SelectedItem).Id; u.Phone = phone.Text.Trim(); u.Color = color.Value; u.IsActive = active.Value;
                string e = UserService.SaveUser(u, pw.Text, p);
                // The fields of u have already been assigned at this point. If the save is
                // refused, the dialog stays open and the object keeps the edited values until the
                // grid is reloaded below.
                if (e != null) { Dlg.Warn(e); return false; }
                return true;
            });
            if (Dlg.Show(d) == DialogResult.OK) Toast.Show("Kullanıcı kaydedildi", ToastKind.Success);
            // Runs however the dialog ends, including cancel, so the grid always shows freshly
            // loaded users afterward.
            Reload();
        }
    }
}
