using System.Diagnostics;

namespace PriroTro;

public static class ServisYonetimi
{
    private const string AD = "PriroTro";

    public static void Kur()
    {
        var exeYolu = Environment.ProcessPath ?? "";
        Sc($"create {AD} binPath= \"\\\"{exeYolu}\\\" --service\" start= auto DisplayName= \"Evvavo Intelligence Agent\"");
        Sc($"description {AD} \"Evvavo Intelligence merkez baglanti agenti\"");
        Sc($"failure {AD} reset= 60 actions= restart/5000/restart/5000/restart/5000");
        Sc($"start {AD}");
    }

    public static void Kaldir()
    {
        Sc($"stop {AD}");
        Sc($"delete {AD}");
    }

    public static void YenidenKur()
    {
        Kaldir();
        Thread.Sleep(800);
        Kur();
    }

    public static void Durdur() => Sc($"stop {AD}");

    public static void Baslat() => Sc($"start {AD}");

    public static void YenidenBaslat()
    {
        Sc($"stop {AD}");
        Thread.Sleep(900);
        Sc($"start {AD}");
    }

    public static bool Calisiyor()
    {
        var output = ScCikti($"query {AD}");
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
                foreach (var p in Process.GetProcessesByName(AD))
                {
                    if (p.Id == bizi) continue; // bu uygulama değil — servis süreci
                    try { sure = DateTime.Now - p.StartTime; break; } catch { break; }
                }
            }
            catch { }
        }
        return (calisiyor, sure);
    }

    private static void Sc(string args)
    {
        try
        {
            var psi = new ProcessStartInfo("sc.exe", args)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            Process.Start(psi)?.WaitForExit();
        }
        catch (Exception ex) { Console.WriteLine($"sc.exe hatası: {ex.Message}"); }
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
            var output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return output;
        }
        catch { return ""; }
    }
}
