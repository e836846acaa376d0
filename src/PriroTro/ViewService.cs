using System.Data;
using System.Text;
using System.Text.Json;
using Microsoft.Data.SqlClient;

namespace PriroTro;

/// <summary>
/// Custom view katmanının (vw_ ile başlayan view'lar) agent'ın kendi makinesinde kurulması.
///   VeriTabaniOlusturAsync : EvvavoIntelligenceDB bu kurumda yoksa oluşturur
///                            (custom views bu DB'ye kurulur).
///   ViewleriKurAsync       : Merkez/api/agent/views-script'ten çekilen T-SQL'i
///                            {{MIKRO_DB}}→cfg.MikroDb çevirip T-SQL script'i
///                            GO batchlerine böler, EvvavoIntelligenceDB'ye
///                            çalıştırır. CREATE OR ALTER VIEW idempotent → birden
///                            fazla kez güvenle çalıştırılır.
///                            Merkezde artık olmayan vw_% yetim view'lar düşürülür.
/// </summary>
public static class ViewService
{
    private const string EVVAVO_DB = "EvvavoIntelligenceDB";

    public static async Task VeriTabaniOlusturAsync(AgentConfig cfg)
    {
        // Connects to master because the target database may not exist yet.
        await using var conn = new SqlConnection(cfg.BaglantiDizesi("master"));
        await conn.OpenAsync();
        await using var cmd = new SqlCommand(
            $"IF NOT EXISTS (SELECT 1 FROM sys.databases WHERE name = N'{EVVAVO_DB}') CREATE DATABASE [{EVVAVO_DB}];", conn);
        await cmd.ExecuteNonQueryAsync();
    }

    public static async Task<(int Ok, int Hata, List<string> Hatalar)> ViewleriKurAsync(AgentConfig cfg, string script)
    {
        // Merkez view script'indeki Mikro DB yer-tutucuyu bu kurumun Mikro DB'siyle değiştir.
        if (!string.IsNullOrWhiteSpace(cfg.MikroDb))
            script = script.Replace("{{MIKRO_DB}}", cfg.MikroDb, StringComparison.Ordinal);

        var batches = BatchlereBol(script);
        int ok = 0, hata = 0;
        var hatalar = new List<string>();

        // EvvavoIntelligenceDB must already exist, or opening this connection fails.
        await using var conn = new SqlConnection(cfg.BaglantiDizesi(EVVAVO_DB));
        await conn.OpenAsync();

        // Bütün view'lar en az bir kez denenir. Bir view'ın batch'i başarısız olsa bile
        // DİĞERLERİ çalışmayı sürdürür.
        foreach (var batch in batches)
        {
            // Only view batches raise ok, but a failure in any batch raises hata.
            bool isView = batch.Contains("CREATE OR ALTER VIEW", StringComparison.OrdinalIgnoreCase);
            try
            {
                await using var cmd = new SqlCommand(batch, conn) { CommandTimeout = 30 };
                await cmd.ExecuteNonQueryAsync();
                if (isView) ok++;
            }
            catch (Exception ex)
            {
                hata++;
                // Labels the error with the batch's first non-blank line; an 80-character line is
                // cut to 60 characters plus "…".
                var ilkSatir = (batch.Split('\n').FirstOrDefault(l => l.Trim().Length > 0)) ?? "";
                var kisa = ilkSatir.Length > 60 ? ilkSatir[..60] + "…" : ilkSatir;
                hatalar.Add($"{kisa.Trim()} → {ex.Message}");
            }
        }

        // Yetim (artık merkezde olmayan) view'ları düşür.
        try
        {
            var hedef = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (System.Text.RegularExpressions.Match mm in System.Text.RegularExpressions.Regex.Matches(
                script, @"CREATE\s+OR\s+ALTER\s+VIEW\s+(?:\[?dbo\]?\.)?\[?(vw_\w+)\]?",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                hedef.Add(mm.Groups[1].Value);

            // Orphan removal runs only if the script named at least one view, so an empty or
            // unmatched script drops nothing.
            if (hedef.Count > 0)
            {
                var mevcut = new List<string>();
                // The underscore is bracketed because a bare _ is a single-character wildcard in
                // LIKE.
                await using (var cmd = new SqlCommand(
                    "SELECT name FROM sys.views WHERE name LIKE 'vw[_]%'", conn))
                await using (var rd = await cmd.ExecuteReaderAsync())
                    while (await rd.ReadAsync()) mevcut.Add(rd.GetString(0));

                // Names match case-insensitively, and each drop failure is swallowed alone so the
                // remaining orphans are still tried.
                foreach (var v in mevcut)
                    if (!hedef.Contains(v))
                        try { await using var cmd = new SqlCommand($"DROP VIEW dbo.[{v.Replace("]", "]]")}]", conn); await cmd.ExecuteNonQueryAsync(); } catch { }
            }
        }
        catch { }

        return (ok, hata, hatalar);
    }

    public static async Task<(bool Ok, string Script, string Hata)> ViewsScriptiAlAsync(AgentConfig cfg)
    {
        // Tek bir geçici hata (ağ dalgalanması / merkez restart) tüm view-kurulumunu
        // kesmesin diye 2 deneme, aralarında kısa bekleme.
        string url = cfg.HttpUrl() + "/api/agent/views-script?lisans_key=" + Uri.EscapeDataString(cfg.LisansKey);
        string sonHata = "";
        // Only exceptions are retried; an HTTP error status or basarili=false returns at once.
        for (int deneme = 1; deneme <= 2; deneme++)
        {
            try
            {
                using var http = cfg.HttpOlustur(30);
                var resp = await http.GetAsync(url);
                if (!resp.IsSuccessStatusCode)
                    return (false, "", $"Sunucu hatası: HTTP {(int)resp.StatusCode}");

                var json = await resp.Content.ReadAsStringAsync();
                try
                {
                    using var doc = JsonDocument.Parse(json);
                    var root = doc.RootElement;
                    if (root.TryGetProperty("basarili", out var bas) && !bas.GetBoolean())
                    {
                        var mesaj = root.TryGetProperty("mesaj", out var m) ? m.GetString() ?? "Hata" : "Hata";
                        return (false, "", mesaj); // kalıcı (örn. lisans) — tekrar denenmez
                    }
                    if (root.TryGetProperty("views_script", out var vs))
                        return (true, vs.GetString() ?? "", "");
                }
                catch (JsonException) { }
                // Any body without a views_script field is passed through whole as the script
                // text.
                return (true, json, "");           // düz metin
            }
            catch (TaskCanceledException) { sonHata = "Merkeze ulaşılamadı (zaman aşımı). Merkez adresini/ağ erişimini kontrol edin."; }
            catch (HttpRequestException ex) { sonHata = "Views sunucusuna ulaşılamadı: " + ex.Message; }
            catch (Exception ex) { sonHata = "Views alınırken hata: " + ex.Message; }
            if (deneme == 1) await Task.Delay(1500); // 2. denemeden önce kısa bekleme
        }
        return (false, "", sonHata);
    }

    /// <summary>Script'i GO ile ayrılan batch'lere böler (öndeki -- yorum satırları kalır).</summary>
    private static List<string> BatchlereBol(string script)
    {
        var batches = new List<string>();
        var cur = new StringBuilder();
        foreach (var satir in script.Split('\n'))
        {
            var temiz = satir.TrimEnd('\r');
            // GO separates batches only when it stands alone on its line; "GO 5" or a trailing
            // comment stays in the batch.
            if (temiz.Trim().Equals("GO", StringComparison.OrdinalIgnoreCase))
            {
                var b = cur.ToString().Trim();
                // Consecutive GO lines yield no empty batches.
                if (b.Length > 0) batches.Add(b);
                cur.Clear();
            }
            else
            {
                cur.AppendLine(temiz);
            }
        }
        // Text after the last GO, or a script with no GO, still becomes a batch.
        var sonu = cur.ToString().Trim();
        if (sonu.Length > 0) batches.Add(sonu);
        return batches;
    }
}
