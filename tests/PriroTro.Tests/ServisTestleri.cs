/*
 * Exercises the service path: Ortak puts the sc.exe from the stubs folder first on PATH and points
 * SC_DIZIN at a temp folder, so service records live there while a real PriroTro process runs. One
 * long test walks install, stop/start, delayed stops, tray shutdown, reinstall and removal in that
 * order, each step relying on the previous state.
 */
using System.Diagnostics;

namespace PriroTro.Tests;

/// <summary>J5, J6, J7: servisin sc.exe yer tutucusuyla kurulması, servis modu ve tepsiden sonlandırma.</summary>
public class ServisTestleri
{
    [Fact]
    public void ServisKur_MerkezeBaglanmayiDener_DurdurBaslat_SonlandirDurdurur_Kaldir()
    {
        // The service needs a saved config; without one, --service exits at once, as the last test
        // shows.
        Ortak.Cfg().Kaydet();
        string log = Path.Combine(Environment.GetEnvironmentVariable("SC_DIZIN")!, "PriroTro", "log");
        try
        {
            // Installing starts the service, which tries localhost:1453 and logs the rejection
            // under SC_DIZIN.
            Assert.Equal(0, Ortak.Calistir("--servis-kur"));
            var (calisiyor, sure) = ServisYonetimi.DurumBilgisi();
            Assert.True(calisiyor);
            Assert.NotNull(sure);
            Assert.True(Ortak.Bekle(() => File.Exists(log) && File.ReadAllText(log).Contains(
                "Bağlantı kesildi: Merkez kimlik doğrulamayı reddetti. — 10s sonra yeniden denenecek.")));

            ServisYonetimi.Durdur();
            Assert.False(ServisYonetimi.Calisiyor());
            Assert.True(Ortak.Bekle(() => Process.GetProcessesByName("PriroTro").Length == 0));
            ServisYonetimi.Baslat();
            Assert.True(ServisYonetimi.Calisiyor());
            // Geciktir freezes the process for 2 s, so the restart must cope with a stop that does
            // not take effect at once.
            Geciktir();
            ServisYonetimi.YenidenBaslat();
            Assert.True(ServisYonetimi.Calisiyor());

            Ortak.Arayuzde(() =>
            {
                var ctx = new TrayContext();
                bool bitti = false;
                ctx.ThreadExit += (_, _) => bitti = true;
                var evet = new System.Windows.Forms.Timer { Interval = 200 };
                evet.Tick += (_, _) =>
                {
                    // Onay kutusuna (Mono'da bir Form) "Evet" yanıtı
                    var onay = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "Sonlandır");
                    if (onay != null) { evet.Stop(); onay.DialogResult = DialogResult.Yes; }
                };
                evet.Start();
                // Index 3 is Sonlandır. The timer answers Yes to the confirmation form, after
                // which ThreadExit must have fired and the service must be stopped.
                Ortak.Menu(ctx)[3].PerformClick(); // Sonlandır
                evet.Dispose();
                Assert.True(bitti);
            });
            Assert.False(ServisYonetimi.Calisiyor());

            // Yeniden kurma, eski servis kaydı gerçekten silinene kadar bekler (test sürecinden
            // kurulduğundan yeni kaydın binPath'i test sunucusudur: yalnız kaydın kendisine bakılır)
            Assert.True(Ortak.Bekle(() => Process.GetProcessesByName("PriroTro").Length == 0));
            ServisYonetimi.Baslat();
            Assert.True(ServisYonetimi.Calisiyor());
            Geciktir();
            // Reinstalling runs against a frozen process; afterwards the record folder must exist
            // with no file named silinecek.
            ServisYonetimi.YenidenKur();
            string kayit = Path.GetDirectoryName(log)!;
            Assert.True(Directory.Exists(kayit) && !File.Exists(Path.Combine(kayit, "silinecek")));
        }
        finally
        {
            Ortak.Calistir("--servis-kaldir");
            Ortak.ConfigSil();
        }
        // Checked after finally, so cleanup runs even if an assertion above failed.
        Assert.True(Ortak.Bekle(() => !Directory.Exists(Path.GetDirectoryName(log))));
    }

    /// <summary>Servis sürecini 2 sn askıya alır: durma isteğine ancak ondan sonra uyar (durmakta gecikir).</summary>
    static void Geciktir()
    {
        // Single assumes exactly one PriroTro process. SIGSTOP freezes it, and a detached shell
        // sends SIGCONT 2 s later, so this returns at once.
        var id = Process.GetProcessesByName("PriroTro").Single().Id;
        Process.Start("kill", $"-STOP {id}")!.WaitForExit();
        Process.Start("sh", $"-c \"sleep 2; kill -CONT {id}\"");
    }

    [Fact]
    public void ServisModu_ConfigYoksaHemenBiter()
    {
        Ortak.ConfigSil();
        Assert.Equal(0, Ortak.Calistir("--service", 15));
    }
}
