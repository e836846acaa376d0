using System.Diagnostics;
using System.Reflection;
using System.Runtime.ExceptionServices;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PriroTro.Tests;

/// <summary>Testlerin ortak yardımcıları: yer tutuculara bakan yapılandırma, config.dat, süreç ve pencere işleri.</summary>
static class Ortak
{
    public static readonly string Klasor = Path.GetDirectoryName(typeof(Ortak).Assembly.Location)!;

    public static string ConfigYolu => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PriroTro", "config.dat");

    static Ortak()
    {
        // sc.exe yer tutucusu PATH'te; hizmet kayıtları testlere ayrı bir klasörde
        var kok = Klasor;
        while (!File.Exists(Path.Combine(kok, "stubs", "sc.exe"))) kok = Path.GetDirectoryName(kok.TrimEnd('/'))!;
        // ':' is the Unix PATH separator; putting this folder first makes its sc.exe win over any
        // other.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(kok, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH"));
        // Set once for the whole test process, so every program started later, and ServisTestleri,
        // sees the same folder.
        Environment.SetEnvironmentVariable("SC_DIZIN", Path.Combine(Path.GetTempPath(), "priro-sc-test"));
    }

    /// <summary>README'nin SQL girişiyle SQL Server yer tutucusuna, localhost:1453'teki merkez yer tutucusuna bakar.</summary>
    public static AgentConfig Cfg(string mikroDb = "master") => new()
    {
        MerkezAdres = "localhost:1453", LisansKey = "DENEME-ANAHTAR", SqlSunucu = "localhost",
        SqlKullanici = "priro", SqlSifre = "PriroTest1", MikroDb = mikroDb,
    };

    public static void ConfigSil() { if (File.Exists(ConfigYolu)) File.Delete(ConfigYolu); }

    /// <summary>Programı kendi başlangıcıyla (mono PriroTro.exe ...) çalıştırır, çıkış kodunu döndürür.</summary>
    public static int Calistir(string argumanlar, int sn = 60)
    {
        // The exe path is quoted so a folder with spaces works; argumanlar is passed as given.
        using var p = Process.Start(new ProcessStartInfo("mono", $"\"{Path.Combine(Klasor, "PriroTro.exe")}\" {argumanlar}")
            { UseShellExecute = false })!;
        // A program that does not exit within sn seconds fails the test instead of hanging it.
        Assert.True(p.WaitForExit(sn * 1000), "Program zamanında bitmedi: " + argumanlar);
        return p.ExitCode;
    }

    /// <summary>Koşul sağlanana kadar (en çok sn saniye) pencere iletilerini işler.</summary>
    public static bool Bekle(Func<bool> kosul, int sn = 30)
    {
        var son = DateTime.Now.AddSeconds(sn);
        while (!kosul())
        {
            if (DateTime.Now > son) return false;
            // DoEvents keeps windows on the calling thread responsive while waiting.
            Application.DoEvents();
            Thread.Sleep(50);
        }
        return true;
    }

    // Mono'da WinForms eşzamanlama bağlamı, iletileri ilk arayüz iş parçacığına gönderir:
    // bütün pencere testleri aynı, kalıcı STA iş parçacığında çalışır.
    static readonly System.Collections.Concurrent.BlockingCollection<Action> Isler = new();
    static Thread? _arayuz;

    /// <summary>Pencere testini ortak arayüz iş parçacığında çalıştırır, hatasını buraya taşır.</summary>
    public static void Arayuzde(Action is_)
    {
        // Created on the first window test; with test parallelization turned off above, only one
        // test reaches this at a time.
        if (_arayuz == null)
        {
            _arayuz = new Thread(() =>
            {
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                // This loop never ends; IsBackground lets the test process exit anyway.
                foreach (var i in Isler.GetConsumingEnumerable()) i();
            }) { IsBackground = true };
            _arayuz.SetApartmentState(ApartmentState.STA);
            _arayuz.Start();
        }
        Exception? hata = null;
        using var bitti = new ManualResetEventSlim();
        // The exception is caught on the window thread and rethrown below with its original stack
        // trace, so the test reports the real failure.
        Isler.Add(() => { try { is_(); } catch (Exception ex) { hata = ex; } finally { bitti.Set(); } });
        // A window test that never returns blocks the caller here.
        bitti.Wait();
        if (hata != null) ExceptionDispatchInfo.Capture(hata).Throw();
    }

    /// <summary>
    /// Reads the private _tray field by reflection; renaming that field breaks every menu test at
    /// run time.
    /// </summary>
    public static ToolStripItemCollection Menu(TrayContext ctx) =>
        ((NotifyIcon)typeof(TrayContext).GetField("_tray", BindingFlags.NonPublic | BindingFlags.Instance)!
            .GetValue(ctx)!).ContextMenuStrip!.Items;

    public static string Gunluk(ProgressModal m) => m.Controls.OfType<RichTextBox>().Single().Text;
}
