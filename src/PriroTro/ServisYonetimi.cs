/*
 * Installs, removes, starts, stops and queries a Windows service by running sc.exe. The service is
 * registered to launch this same executable with a --service argument. Sc returns only the exit
 * code, while ScCikti returns the captured output text. SorguBekle polls the query output every
 * half second, for at most 30 seconds, while a condition holds. It provides the waits that
 * YenidenKur and YenidenBaslat need between stop or delete and the next step.
 */
using System.Diagnostics;

namespace PriroTro;

public static class ServisYonetimi
{
    private const string AD = "PriroTro";

    /// <summary>
    /// Only the create command's exit code is returned; the description, failure and start results
    /// are not checked. An unknown process path leaves binPath holding empty quotes.
    /// </summary>
    public static int Kur()
    {
        var exeYolu = Environment.ProcessPath ?? "";
        // The escaped quotes put the executable path in its own quotes inside binPath, so a path
        // with spaces is kept apart from --service.
        var kod = Sc($"create {AD} binPath= \"\\\"{exeYolu}\\\" --service\" start= auto DisplayName= \"Evvavo Intelligence Agent\"");
        Sc($"description {AD} \"Evvavo Intelligence merkez baglanti agenti\"");
        // After a failure the service is restarted after 5000 ms, up to three times, and the
        // failure count resets after 60 seconds without failures.
        Sc($"failure {AD} reset= 60 actions= restart/5000/restart/5000/restart/5000");
        Sc($"start {AD}");
        return kod;
    }

    public static void Kaldir()
    {
        Sc($"stop {AD}");
        Sc($"delete {AD}");
    }

    public static void YenidenKur()
    {
        Kaldir();
        // Çalışan servis durana kadar silme yalnız işaretlenir: kayıt kalkana kadar bekle
        SorguBekle(durum => !durum.Contains("1060"));
        var kod = Kur();
        if (kod != 0) throw new InvalidOperationException($"Servis oluşturulamadı (sc.exe create çıkış kodu {kod}).");
    }

    public static void Durdur() => Sc($"stop {AD}");

    public static void Baslat() => Sc($"start {AD}");

    public static void YenidenBaslat()
    {
        Sc($"stop {AD}");
        // Durdurma isteği hemen döner: servis gerçekten durana kadar bekle
        SorguBekle(durum => durum.Contains("STOP_PENDING"));
        Sc($"start {AD}");
    }

    public static bool Calisiyor()
    {
        var output = ScCikti($"query {AD}");
        // An empty output, for example when sc.exe cannot be started, does not contain RUNNING and
        // so reads as not running.
        return output.Contains("RUNNING", StringComparison.OrdinalIgnoreCase);
    }

    public static (bool calisiyor, TimeSpan? sure) DurumBilgisi()
    {
        var calisiyor = Calisiyor();
        TimeSpan? sure = null;
        if (calisiyor)
        {
            try
            {
                var bizi = Environment.ProcessId;
                // The service and this program share a process name, so the current process ID is
                // skipped. The uptime comes from the first other match.
                foreach (var p in Process.GetProcessesByName(AD))
                {
                    if (p.Id == bizi) continue; // bu uygulama değil — servis süreci
                    // A StartTime read that fails, such as a denied access, stops the search and
                    // leaves the duration null.
                    try { sure = DateTime.Now - p.StartTime; break; } catch { break; }
                }
            }
            catch { }
        }
        return (calisiyor, sure);
    }

    /// <summary>`sc query` çıktısı koşulu sağladıkça bekler (en çok 30 sn).</summary>
    private static void SorguBekle(Func<string, bool> surdukce)
    {
        // With 60 polls of 500 ms each the wait tops out at about 30 seconds; it returns at once
        // if the first query already fails the condition.
        for (var i = 0; i < 60 && surdukce(ScCikti($"query {AD}")); i++) Thread.Sleep(500);
    }

    private static int Sc(string args)
    {
        try
        {
            var psi = new ProcessStartInfo("sc.exe", args)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using var p = Process.Start(psi);
            p?.WaitForExit();
            // -1 stands for a process that could not be started, both here and in the catch below.
            return p?.ExitCode ?? -1;
        }
        catch (Exception ex) { Console.WriteLine($"sc.exe hatası: {ex.Message}"); return -1; }
    }

    private static string ScCikti(string args)
    {
        try
        {
            var psi = new ProcessStartInfo("sc.exe", args)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
            };
            using var p = Process.Start(psi);
            if (p == null) return "";
            // Output is read to the end before WaitForExit, so a full output pipe cannot leave the
            // child blocked while this method waits for it.
            var output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return output;
        }
        catch { return ""; }
    }
}
