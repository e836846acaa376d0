/*
 * Two HTTP POST calls to the central server that turn the JSON reply, or any failure, into an ok
 * flag and a user-facing message instead of throwing. LisansKontrolAsync takes the base address
 * and certificate setting directly and builds its own 12-second client. AktifasyonAsync reads
 * everything from an AgentConfig and uses a 25-second client from HttpOlustur. On success it also
 * returns the firma and views_script fields.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;

namespace PriroTro;

// Merkezi HTTP ile yokla, lisans kontrolünün sonucunu metin olarak döndür.
public static class AgentKayit
{
    public static async Task<(bool ok, string mesaj)> LisansKontrolAsync(
        string httpBase, bool sertifikaDogrula, string lisansKey)
    {
        try
        {
            var handler = new HttpClientHandler();
            if (!sertifikaDogrula)
                handler.ServerCertificateCustomValidationCallback = (_, _, _, _) => true;
            using var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(12) };
            var resp = await http.PostAsJsonAsync(
                httpBase + "/api/agent/lisans-kontrol",
                new { lisans_key = lisansKey,
                      app_versiyon = "8220023e99383f6619783ed91b0207defa5d8af4e4843834" });
            // The body is parsed whatever the HTTP status code, so an error status with a JSON
            // basarili/mesaj body still yields the server's message.
            using var doc = await resp.Content.ReadFromJsonAsync<JsonDocument>();
            var root = doc!.RootElement;
            // ok requires a basarili field that is JSON true. A missing field means failure, and a
            // non-boolean value throws into the general catch.
            bool ok = root.TryGetProperty("basarili", out var b) && b.GetBoolean();
            string mesaj = root.TryGetProperty("mesaj", out var m) ? m.GetString() ?? "" : "";
            // On success the server's message is returned even if empty; on failure an empty
            // message is replaced with a default text.
            return (ok, ok ? mesaj : (mesaj.Length > 0 ? mesaj : "Lisans doğrulanamadı."));
        }
        catch (TaskCanceledException)
        {
            // HttpClient reports its timeout as TaskCanceledException, so this branch covers the
            // 12-second limit.
            return (false, "Merkeze ulaşılamadı (zaman aşımı). Merkez adresini ve ağ erişimini kontrol edin.");
        }
        catch (HttpRequestException ex)
        {
            return (false, "Merkeze bağlanılamadı: " + ex.Message);
        }
        catch (Exception ex)
        {
            return (false, "Kontrol hatası: " + ex.Message);
        }
    }

    // İlk kurulum aktivasyonu: başarıda sunucunun firma bilgisi (firma) + kurulum
    // için üretilen script (views_script) birlikte döner.
    public static async Task<(bool ok, string mesaj, string? firma, string? viewsScript)> AktifasyonAsync(
        AgentConfig cfg)
    {
        try
        {
            using var http = cfg.HttpOlustur(25);
            var resp = await http.PostAsJsonAsync(cfg.HttpUrl() + "/api/agent/aktivasyon",
                new { lisans_key = cfg.LisansKey,
                      hostname = Environment.MachineName,
                      app_versiyon = "8220023e99383f6619783ed91b0207defa5d8af4e4843834",
                      agent_secret = cfg.AgentSecret });
            using var doc = await resp.Content.ReadFromJsonAsync<JsonDocument>();
            var root = doc!.RootElement;
            bool ok = root.TryGetProperty("basarili", out var b) && b.GetBoolean();
            string mesaj = root.TryGetProperty("mesaj", out var m) ? m.GetString() ?? "" : "";
            string? firma = root.TryGetProperty("firma", out var f) ? f.GetString() : null;
            string? script = root.TryGetProperty("views_script", out var sc) ? sc.GetString() : null;
            // A failed activation drops firma and views_script even if the server sent them.
            if (!ok)
                return (false, mesaj.Length > 0 ? mesaj : "Lisans doğrulanamadı.", null, null);
            return (true, mesaj.Length > 0 ? mesaj : "Aktivasyon başarılı.", firma, script);
        }
        catch (TaskCanceledException)
        {
            return (false, "Aktivasyon zaman aşımına uğradı. Merkez adresini/ağı kontrol edin.", null, null);
        }
        catch (HttpRequestException ex)
        {
            return (false, "Aktivasyon sunucusuna ulaşılamadı: " + ex.Message, null, null);
        }
        catch (Exception ex)
        {
            return (false, "Aktivasyon hatası: " + ex.Message, null, null);
        }
    }
}
