using System;
using System.Threading.Tasks;
using TorraLia.Services;

namespace TorraLia.UI
{
    /// <summary>
    /// Güncelleme akışı (UpdateService üzerinde): denetle → indir ve doğrula → sor → kur.
    /// Zorunlu sürümler sorulmadan kurulur; "Kapanınca Kur" denirse program kapanırken kurulur.
    /// </summary>
    public static class UpdateFlow
    {
        /// <summary>Şimdi kurulabilir mi (pencere açık, sayfada gönderilmemiş iş yok)?</summary>
        public static Func<bool> CanApplyNow { get; set; }
        /// <summary>Kurulum başlayınca programı kapatır.</summary>
        public static Action ExitApp { get; set; }

        private static bool _busy;
        // Kurulması kabul edilen (veya zorunlu) sürüm; uygun ilk anda Tick kurar
        private static Version _due;

        public static void Tick()
        {
            var p = UpdateService.Pending;
            if (_due == null || p == null || p.Version != _due || !p.Ready) return;
            if (CanApplyNow == null || !CanApplyNow()) return;
            _due = null;
            try
            {
                if (UpdateService.Apply(true)) { ExitApp?.Invoke(); return; }
                Dlg.Error("Güncelleme başlatılamadı. İndirilen dosya saklandı; daha sonra yeniden deneyebilirsiniz.", "Güncelleme");
            }
            catch (Exception ex) { Dlg.Error(ex.Message, "Güncelleme"); }
        }

        public static void CheckInBackground()
        {
            if (UpdateService.AutoCheck) _ = Run(false);
        }

        /// <summary>manual: kullanıcı istedi; sonuç ve hatalar gösterilir. Hata fırlatmaz.</summary>
        public static async Task Run(bool manual)
        {
            if (_busy) return;
            _busy = true;
            try
            {
                var info = await UpdateService.CheckAsync();
                if (info == null)
                {
                    if (manual) Dlg.Info("Program güncel (sürüm " + UpdateService.CurrentText + ").", "Güncelleme");
                    return;
                }
                if (manual && !(UpdateService.Pending?.Version == info.Version && UpdateService.Pending.Ready))
                    Toast.Show("Güncelleme indiriliyor", "Sürüm " + info.Version.ToString(3), ToastKind.Info);
                info = await UpdateService.DownloadAsync(info);
                if (!info.Mandatory)
                {
                    // Kapanışta kurulması seçilmişse arka planda yeniden sorulmaz
                    if (!manual && UpdateService.ApplyOnExit) return;
                    string notes = string.IsNullOrWhiteSpace(info.Notes) ? "" : "\n\n" + info.Notes;
                    if (!Dlg.Confirm("Sürüm " + info.Version.ToString(3) + " indirildi." + notes + "\n\nŞimdi kurulsun mu? Program kapanıp yeniden açılır.",
                        "Güncelleme", "Şimdi Kur", "Kapanınca Kur"))
                    {
                        UpdateService.ApplyOnExit = true;
                        return;
                    }
                }
                _due = info.Version;
                Tick();
            }
            catch (Exception ex)
            {
                if (manual) Dlg.Error(UpdateService.Unwrap(ex).Message, "Güncelleme");
            }
            finally { _busy = false; }
        }
    }
}
