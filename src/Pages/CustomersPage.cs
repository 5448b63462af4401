/*
 * Lists customers from `CustomerService.Search` in a grid and lets staff add, edit, view order
 * history, start a delivery order or delete. `Reload` reruns the search with the trimmed box text
 * and rebinds the grid. It runs on activation, on every search change, after a successful save and
 * after a delete. Toolbar actions and double-click work on the grid's current row through
 * `Current`, and do nothing when no customer is selected. `Edit` is public and static, writes the
 * dialog values back into the passed object and stores the returned Id on it.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Bunifu.Framework.UI;
using TorraLia.Models;
using TorraLia.Services;
using TorraLia.UI;
using TorraLia.UI.Controls;

namespace TorraLia.Pages
{
    /// <summary>
    /// Müşteri defteri: arama, ekle/düzenle, sipariş geçmişi.
    /// </summary>
    public class CustomersPage : PageBase
    {
        private readonly BunifuCustomDataGrid _grid;
        private readonly InputBox _search;
        /// <summary>
        /// Kept as a field so `Subtitle` can report the count of the last search.
        /// </summary>
        private List<Customer> _list = new List<Customer>();

        public override string Title { get { return "Müşteriler"; } }
        public override string Subtitle { get { return _list.Count + " müşteri listeleniyor"; } }

        public CustomersPage()
        {
            var bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 62, BackColor = Theme.Bg, WrapContents = false };
            _search = Ui.Search("Ad, telefon veya adres ara...", 340);
            _search.Margin = new Padding(0, 4, 16, 0);
            // Every text change triggers a new search query and a rebind.
            _search.OnValueChanged += (s, e) => { Reload(); };
            bar.Controls.Add(_search);
            bar.Controls.Add(Btn("Yeni Müşteri", Icons.AddPerson, BtnStyle.Primary, 170, () => EditRow(new Customer())));
            bar.Controls.Add(Btn("Düzenle", Icons.Edit, BtnStyle.Outline, 130, () =>
            {
                var c = Current();
                if (c != null) EditRow(c);
            }));
            bar.Controls.Add(Btn("Geçmiş", Icons.History, BtnStyle.Outline, 130, History));
            bar.Controls.Add(Btn("Paket Sipariş", Icons.Car, BtnStyle.Soft, 170, NewOrder));
            bar.Controls.Add(Btn("Sil", Icons.Delete, BtnStyle.Outline, 100, Delete));

            var card = new RoundPanel { Dock = DockStyle.Fill, Padding = new Padding(8, 8, 12, 12) };
            _grid = Ui.Grid();
            _grid.Dock = DockStyle.Fill;
            // Automatic columns are off, so only the columns added below are shown, each bound by
            // property name.
            _grid.AutoGenerateColumns = false;
            Ui.Col(_grid, "Name", "Ad Soyad", 150);
            Ui.Col(_grid, "Phone", "Telefon", 110);
            Ui.Col(_grid, "Address", "Adres", 260);
            Ui.Col(_grid, "OrderCount", "Sipariş", 60, "0", true);
            Ui.Col(_grid, "TotalSpent", "Toplam", 90, "N2", true);
            Ui.Col(_grid, "Note", "Not", 120);
            _grid.CellDoubleClick += (s, e) =>
            {
                var c = Current();
                if (c != null) Ui.Guard(() => EditRow(c));
            };
            card.Controls.Add(_grid);

            Controls.Add(card);
            Controls.Add(bar);
        }

        private PosButton Btn(string text, char icon, BtnStyle style, int w, Action a)
        {
            var b = Ui.Button(text, icon, style, w, 48, a);
            b.Margin = new Padding(0, 4, 8, 0);
            return b;
        }

        private Customer Current()
        {
            // Returns null when there is no current row or its bound item is not a `Customer`;
            // every caller returns early on null.
            return _grid.CurrentRow == null ? null : _grid.CurrentRow.DataBoundItem as Customer;
        }

        public override void OnActivated()
        {
            Reload();
        }

        private void Reload()
        {
            // A null search text is treated as empty and surrounding spaces are trimmed before the
            // search.
            _list = CustomerService.Search((_search.Text ?? "").Trim());
            _grid.DataSource = _list;
            Main?.RefreshTitle();
        }

        /// <summary>Müşteri ekleme/düzenleme.</summary>
        public static bool Edit(Customer c)
        {
            // An Id of 0 selects the new-customer title; any other Id selects the edit title.
            var d = new EditDialog(c.Id == 0 ? "Yeni Müşteri" : "Müşteri Düzenle", 720, 580, Icons.Person);
            var name = d.TextField("Ad Soyad", c.Name, 320);
            name.UpperCase = true;
            var phone = d.TextField("Telefon", c.Phone, 300);
            var addr = d.AreaField("Adres", c.Address, 640, 80);
            var anote = d.TextField("Adres tarifi", c.AddressNote, 640);
            var note = d.TextField("Müşteri notu (alerji, tercih...)", c.Note, 640);
            d.OnSave(() =>
            {
                // Only Ad Soyad goes through `Require`. The other fields are saved trimmed and may
                // be empty, and returning false here skips the save.
                if (!EditDialog.Require((name, "Ad Soyad"))) return false;
                c.Name = name.Text.Trim();
                c.Phone = phone.Text.Trim();
                c.Address = addr.Text.Trim();
                c.AddressNote = anote.Text.Trim();
                c.Note = note.Text.Trim();
                // The Id from `Save` is written back, so an edited new customer keeps its assigned
                // Id, and a second `Edit` on the same object uses the edit title.
                c.Id = CustomerService.Save(c);
                return true;
            });
            // True only when the dialog closes with OK; `EditRow` toasts and reloads only in that
            // case.
            return Dlg.Show(d) == DialogResult.OK;
        }

        private void EditRow(Customer c)
        {
            if (Edit(c))
            {
                Toast.Show("Müşteri kaydedildi", ToastKind.Success);
                Reload();
            }
        }

        private void History()
        {
            var c = Current();
            if (c == null) return;
            var d = new DialogBase(c.Name + " • Sipariş geçmişi", 820, 640, Icons.History);
            var grid = Ui.Grid();
            grid.Dock = DockStyle.Fill;
            grid.AutoGenerateColumns = false;
            // Dates show day, month, year and 24-hour time, for example 05.03.2024 18:40.
            Ui.Col(grid, "CreatedAt", "Tarih", 120, "dd.MM.yyyy HH:mm");
            Ui.Col(grid, "OrderNo", "No", 50);
            Ui.Col(grid, "Platform", "Kanal", 90);
            Ui.Col(grid, "Total", "Tutar", 80, "N2", true);
            Ui.Col(grid, "DeliveryAddress", "Adres", 200);
            // The history is loaded once when the dialog opens and is not refreshed while it stays
            // open.
            grid.DataSource = CustomerService.History(c.Id);
            d.Content.Controls.Add(grid);
            d.AddButton("Kapat", BtnStyle.Secondary, '\0', null, DialogResult.Cancel, 120);
            Dlg.Show(d);
        }

        private void NewOrder()
        {
            var c = Current();
            if (c == null) return;
            // The permission is checked only after a customer is selected, so with no selection
            // nothing happens and no warning appears.
            if (!Session.Can("paket_siparis"))
            {
                Dlg.Warn("Paket sipariş alma yetkiniz yok.");
                return;
            }
            // The new delivery order is prefilled with the selected customer, the "Kapıda Nakit"
            // payment label and the "DeliveryFee" setting read as a decimal.
            Main.Push(OrderPage.NewDelivery(OrderType.Paket, c, "Kapıda Nakit",
                AppSettings.GetDecimal("DeliveryFee")));
        }

        private void Delete()
        {
            var c = Current();
            if (c == null) return;
            if (!Dlg.Confirm(c.Name + " silinsin mi? (Sipariş geçmişi olan müşteriler silinmez)",
                    "Müşteri Sil", "Sil", "Vazgeç", true))
            {
                return;
            }
            // `Reload` runs after the delete call whatever the service decided, so the grid shows
            // the stored result.
            CustomerService.Delete(c.Id);
            Reload();
        }
    }
}
