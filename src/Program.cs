/*
 * Picks the process role from the command line: --service hosts the agent as a Windows service,
 * --servis-kur and --servis-kaldir install or remove it, and anything else starts the tray app. A
 * named mutex keeps one tray instance per session. A second launch signals a named auto-reset
 * event, which the first instance's listener thread turns into DisaridanGoster. Unhandled errors
 * are appended to hata.log; the tray role also shows them in a dialog.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using PriroTro;

static class Program
{
    // Tekil örnek + IPC için sabitler
    const string TekOrnekMutex = "PriroTro_Tray_SingleInstance";
    const string GosterOlayAdi = "PriroTro_Tray_Show";

    [STAThread]
    static void Main(string[] args)
    {
        // Host her zaman servis olarak başlatır (".../PriroTro.exe" --service)
        if (args.Contains("--service")) { ServisCalistir(args); return; }

        // Servisi kur/kaldır
        if (args.Contains("--servis-kur"))    { ServisYonetimi.Kur();    return; }
        if (args.Contains("--servis-kaldir")) { ServisYonetimi.Kaldir(); return; }

        // Elle çift tıklanınca: arkadaki sistem tepsisi programı
        using var tekOrnek = new Mutex(true, TekOrnekMutex, out bool ilkMi);
        if (!ilkMi)
        {
            // Zaten çalışıyor → arka plandakine "göster" sinyali gönder, çık
            try
            {
                // If the first instance hasn't created the event yet, no signal is sent and this
                // launch still exits.
                if (EventWaitHandle.TryOpenExisting(GosterOlayAdi, out var evt))
                {
                    evt.Set(); evt.Dispose();
                }
            }
            catch { }
            return;
        }

        // Beklenmeyen hatalar (özellikle arayüz/thread) sessizce kapanmasın —
        // detay gösterilip loglanır.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) =>
            HataGoster("Beklenmeyen hata (arayüz)", e.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            HataGoster("Beklenmeyen hata", e.ExceptionObject as Exception);

        try
        {
            ApplicationConfiguration.Initialize();

            // Açılış ekranı (splash)
            using (var splash = new SplashForm())
                splash.ShowDialog();

            var ctx = new TrayContext();
            IkinciOrnekDinle(ctx);
            Application.Run(ctx);
        }
        catch (Exception ex)
        {
            HataGoster("Başlatma hatası", ex);
        }
    }

    /// <summary>Başka bir örnek başlatıldığında olay sinyallenince formu önplana al.</summary>
    static void IkinciOrnekDinle(TrayContext ctx)
    {
        // AutoReset clears the event as the listener wakes, so it waits again for the next launch.
        var evt = new EventWaitHandle(false, EventResetMode.AutoReset, GosterOlayAdi);
        // A background thread doesn't keep the process alive after Application.Run returns.
        // DisaridanGoster is called on this thread, not the UI thread.
        var dinleyici = new Thread(() =>
        {
            while (true)
            {
                try { if (!evt.WaitOne()) break; } catch { break; }
                ctx.DisaridanGoster();
            }
        })
        { IsBackground = true, Name = "PriroTro-2nci-ornek-dinleyici" };
        dinleyici.Start();
    }

    static void HataGoster(string baslik, Exception? ex)
    {
        string detay = HataDiyalog.Metin(baslik, ex);
        HataLogYaz(detay);
        HataDiyalog.Goster(baslik, detay);
    }

    static void HataLogYaz(string detay)
    {
        try
        {
            string klasor = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PriroTro");
            System.IO.Directory.CreateDirectory(klasor);
            System.IO.File.AppendAllText(
                System.IO.Path.Combine(klasor, "hata.log"),
                $"\n===== {DateTime.Now:yyyy-MM-dd HH:mm:ss} =====\n{detay}\n");
        }
        catch { /* log yazılamasa da program devam etsin */ }
    }

    static void ServisCalistir(string[] args)
    {
        try
        {
            var cfg = AgentConfig.Yukle();
            // Without a saved configuration, the service exits at once without logging anything.
            if (cfg == null) return;

            var builder = Host.CreateApplicationBuilder(args);
            // Default logging providers are removed; AgentConnector writes its own messages
            // through Console.
            builder.Logging.ClearProviders();
            builder.Services.AddSingleton(cfg);
            builder.Services.AddHostedService<AgentArkaPlan>();
            builder.Services.AddWindowsService(o => o.ServiceName = "PriroTro");
            builder.Build().Run();
        }
        catch (Exception ex)
        {
            HataLogYaz(HataDiyalog.Metin("Servis hatası", ex));
        }
    }
}
