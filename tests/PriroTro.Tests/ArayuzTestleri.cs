/*
 * Drives the tray app's windows on the single UI thread that Ortak.Arayuzde keeps. Each test first
 * deletes or writes config.dat, because the outcome depends on whether it exists. Private members
 * are reached through reflection. The license server on localhost:1453 rejects every request, so
 * setup and update always end in a rejection.
 */
namespace PriroTro.Tests;

/// <summary>J1, J2, J3, J4, J8: tepsi, kurulum penceresi, Güncelle ve hata penceresi (Xvfb altında).</summary>
public class ArayuzTestleri
{
    [Fact]
    public void Acilis_TepsiMenusu_IlkCalismadaVeDisaridanKurulumPenceresi() => Ortak.Arayuzde(() =>
    {
        // With no config.dat the tray context is expected to open exactly one SetupForm, which
        // Single below enforces.
        Ortak.ConfigSil();
        var bas = DateTime.Now;
        using (var splash = new SplashForm()) splash.ShowDialog();
        // The splash must stay at least half a second; the 10 s upper bound keeps a hung dialog
        // from passing.
        Assert.InRange((DateTime.Now - bas).TotalSeconds, 0.5, 10);

        var ctx = new TrayContext();
        // Separators are dropped so that only the command texts are compared. Raw indexes used
        // elsewhere (1 for Güncelle, 3 for Sonlandır) count a separator at index 2.
        Assert.Equal(new[] { "Yapılandır", "Güncelle", "Sonlandır" },
            Ortak.Menu(ctx).Cast<ToolStripItem>().Where(i => i is not ToolStripSeparator).Select(i => i.Text));
        var form = Application.OpenForms.OfType<SetupForm>().Single();
        // Hiding the form first lets Bekle, which pumps messages, show that DisaridanGoster makes
        // it visible again.
        form.Hide();
        ctx.DisaridanGoster(); // ikinci başlatmanın sinyali
        Assert.True(Ortak.Bekle(() => form.Visible));
        form.Close();
        ctx.Dispose();
    });

    [Fact]
    public void KaydetVeKur_BosAlaniGosterir_LisansReddindeDururVeKaydetmez() => Ortak.Arayuzde(() =>
    {
        Ortak.ConfigSil();
        using var form = new SetupForm();
        form.Show();
        void Yaz(string ad, string deger) => form.Controls.Find(ad, true).Single().Text = deger;
        var cfg = Ortak.Cfg();
        Yaz("MerkezAdres", cfg.MerkezAdres); Yaz("LisansKey", cfg.LisansKey); Yaz("SqlSunucu", cfg.SqlSunucu);
        Yaz("SqlKullanici", cfg.SqlKullanici); Yaz("SqlSifre", cfg.SqlSifre); Yaz("MikroDb", "");
        var kur = form.Controls.OfType<Button>().Single(b => b.Text == "Kaydet ve kur");

        kur.PerformClick();
        // An empty MikroDb is marked with a non-white background, and no ProgressModal opens, so
        // validation stops before any setup work.
        Assert.NotEqual(Color.White, form.Controls.Find("MikroDb", true).Single().BackColor);
        Assert.Empty(Application.OpenForms.OfType<ProgressModal>());

        Yaz("MikroDb", cfg.MikroDb);
        kur.PerformClick();
        var modal = Application.OpenForms.OfType<ProgressModal>().Single();
        // The button is enabled again once the run ends; the log is the failure message, so a
        // timeout shows how far the run got.
        Assert.True(Ortak.Bekle(() => kur.Enabled), Ortak.Gunluk(modal));
        Assert.Contains("✗ Lisans geçersiz", Ortak.Gunluk(modal));
        // The rejection must stop setup before the database step, and config.dat must not be
        // written.
        Assert.DoesNotContain("EvvavoIntelligenceDB hazır", Ortak.Gunluk(modal));
        Assert.False(File.Exists(Ortak.ConfigYolu));
        modal.Close();
    });

    [Fact]
    public void Guncelle_ConfigVarken_MerkezinReddiniGosterir() => Ortak.Arayuzde(() =>
    {
        // Güncelle needs a saved config; finally deletes it again so later tests start without
        // one.
        Ortak.Cfg().Kaydet();
        try
        {
            var ctx = new TrayContext();
            Ortak.Menu(ctx)[1].PerformClick();
            var modal = Application.OpenForms.OfType<ProgressModal>().Single();
            Assert.True(Ortak.Bekle(() => Ortak.Gunluk(modal).Contains("✗")), Ortak.Gunluk(modal));
            Assert.Contains("Lisans geçersiz", Ortak.Gunluk(modal));
            modal.Close();
            ctx.Dispose();
        }
        finally { Ortak.ConfigSil(); }
    });

    [Fact]
    public void BeklenmeyenHata_PenceredeGosterilir_VeHataLogunaEklenir() => Ortak.Arayuzde(() =>
    {
        var log = Path.Combine(Path.GetDirectoryName(Ortak.ConfigYolu)!, "hata.log");
        string gosterilen = "";
        // Ticks run on this same UI thread while the dialog is open: they copy its TextBox text
        // and close it, so the Invoke below can return.
        var zamanlayici = new System.Windows.Forms.Timer { Interval = 200 };
        zamanlayici.Tick += (_, _) =>
        {
            var d = Application.OpenForms.OfType<HataDiyalog>().FirstOrDefault();
            if (d == null) return;
            gosterilen = d.Controls.OfType<TextBox>().Single().Text;
            d.Close();
        };
        zamanlayici.Start();
        // HataGoster is a non-public static on Program, hence reflection. The nested exception
        // checks that inner exceptions are numbered from 1, and the caption must appear in
        // brackets in hata.log next to config.dat.
        typeof(SetupForm).Assembly.GetType("Program")!
            .GetMethod("HataGoster", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!
            .Invoke(null, new object[] { "Deneme hatası", new InvalidOperationException("dış", new Exception("iç-12345")) });
        zamanlayici.Dispose();
        Assert.Contains("İç hata #1: System.Exception", gosterilen);
        Assert.Contains("iç-12345", gosterilen);
        Assert.Contains("[Deneme hatası]", File.ReadAllText(log));
    });
}
