/*
 * Drives SettingsPage without showing it. The test finds controls by walking the control tree,
 * edits two business-info fields and clicks Kaydet. It then checks AppSettings after a reload, and
 * checks that the version of the settings topic in SyncVersion went up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using TorraLia.Data;
using TorraLia.Pages;
using TorraLia.Services;
using TorraLia.UI.Controls;
using Xunit;

namespace TorraLia.Tests
{
    public class SettingsPageTests
    {
        /// <summary>
        /// Depth-first walk that yields every descendant of type T, each before its own children.
        /// </summary>
        static IEnumerable<T> All<T>(Control c) where T : Control =>
            c.Controls.Cast<Control>().SelectMany(x => (x is T t ? new[] { t } : new T[0]).Concat(All<T>(x)));

        /// <summary>
        /// Returns the highest Version for the settings topic, or 0 when there is no row, so the
        /// comparison also works on a fresh database.
        /// </summary>
        static long SettingsVersion() => Db.Scalar<long>("SELECT ISNULL(MAX(Version), 0) FROM SyncVersion WHERE Topic=@t", new { t = "settings" });

        [Fact]
        public void A_section_save_writes_its_settings_touches_settings_and_AppSettings_reads_them_back()
        {
            TestDb.Use();
            Session.LoginWithPassword("admin", "admin");
            string tag = Guid.NewGuid().ToString("N").Substring(0, 6);
            AppSettings.Set("RestaurantName", "Eski " + tag);
            AppSettings.Set("TaxInfo", "VD " + tag);
            long before = SettingsVersion();
            using (var page = new SettingsPage())
            {
                // The first section is "İşletme Bilgileri"
                page.OnActivated();
                // Single finds each field by the tagged value set above and throws if no input
                // box, or more than one, holds it.
                All<InputBox>(page).Single(b => b.Text == "Eski " + tag).Text = "Yeni " + tag;
                All<InputBox>(page).Single(b => b.Text == "VD " + tag).Text = "Kadıköy VD " + tag;
                var save = All<PosButton>(page).Single(b => b.Text == "Kaydet");
                // Control.OnClick is protected, so it is called through reflection to raise Click
                // as a real click would, without a visible form.
                typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(save, new object[] { EventArgs.Empty });
            }
            AppSettings.Reload();
            Assert.Equal("Yeni " + tag, AppSettings.RestaurantName);
            Assert.Equal("Kadıköy VD " + tag, AppSettings.Get("TaxInfo"));
            Assert.True(SettingsVersion() > before);
        }
    }
}
