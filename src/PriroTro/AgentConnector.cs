/*
 * Keeps the agent's WebSocket link to the central server. CalistirAsync reconnects in a loop, and
 * BaglanAsync authenticates, starts a 30-second ping and dispatches "sql" and "komut" messages to
 * handlers. Each handler replies with a "yanit" carrying the request's istek_id. Handlers run
 * unawaited, so GonderAsync serialises every send through one semaphore. AlAsync reassembles
 * frames into one JSON element and turns a Close frame into an exception, which ends the
 * connection. TestBaglantiAsync performs the same handshake once as a check.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace PriroTro;

public class AgentConnector
{
    private readonly AgentConfig _cfg;
    private readonly Action<string> _log;
    private readonly SemaphoreSlim _sendLock = new(1, 1);

    // `log` null ise konsola yazar.
    public AgentConnector(AgentConfig cfg, Action<string>? log = null)
    {
        _cfg = cfg;
        _log = log ?? (m => Console.WriteLine($"{DateTime.Now:HH:mm:ss} {m}"));
    }

    // Bağlantı testi: WebSocket kurulur, kimlik gönderilir ve merkezin yanıtı
    // alınınca bağlantı hemen kapatılır (kalıcı değil).
    public static async Task<(bool ok, string mesaj)> TestBaglantiAsync(AgentConfig cfg, int timeoutSn = 12)
    {
        try
        {
            using var ws = new ClientWebSocket();
            WsAyarla(ws, cfg);
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSn));
            // A single token bounds connect, send and receive together, so the whole test fails
            // after timeoutSn seconds (12 by default).
            await ws.ConnectAsync(new Uri(cfg.WsUrl()), cts.Token);
            var authBytes = JsonSerializer.SerializeToUtf8Bytes(new
            {
                tip = "auth",
                key = cfg.LisansKey,
                secret = cfg.AgentSecret,
                lan_url = cfg.LanUrl
            });
            // Sent directly rather than through GonderAsync, because this static method is the
            // only sender on its own socket.
            await ws.SendAsync(authBytes, WebSocketMessageType.Text, true, cts.Token);
            var yanit = await AlAsync(ws, cts.Token);
            // Success needs tip to be exactly "auth_tamam"; a reply with no tip counts as failure
            // here.
            bool ok = yanit.TryGetProperty("tip", out var tip) && tip.GetString() == "auth_tamam";
            try
            {
                await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "test",
                    CancellationToken.None);
            }
            catch { }
            return ok ? (true, "Merkez bağlantısı doğrulandı.")
                      : (false, "Merkez kimlik doğrulamadı.");
        }
        catch (Exception ex)
        {
            return (false, "Merkeze bağlanılamadı: " + ex.Message);
        }
    }

    public async Task CalistirAsync(CancellationToken ct)
    {
        // When BaglanAsync returns normally, the loop reconnects at once. Any exception other than
        // cancellation waits 10 seconds first, and retries go on until ct is cancelled.
        while (!ct.IsCancellationRequested)
        {
            try { await BaglanAsync(ct); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                _log($"Bağlantı kesildi: {ex.Message} — 10s sonra yeniden denenecek.");
                try { await Task.Delay(10000, ct); } catch { break; }
            }
        }
    }

    private async Task BaglanAsync(CancellationToken ct)
    {
        using var ws = new ClientWebSocket();
        WsAyarla(ws, _cfg);
        await ws.ConnectAsync(new Uri(_cfg.WsUrl()), ct);

        await GonderAsync(ws, new
        {
            tip = "auth",
            key = _cfg.LisansKey,
            secret = _cfg.AgentSecret,
            lan_url = _cfg.LanUrl
        }, ct);
        var yanit = await AlAsync(ws, ct);
        // Only an explicitly different tip rejects the login; a reply with no tip field is treated
        // as authenticated.
        if (yanit.TryGetProperty("tip", out var t) && t.GetString() != "auth_tamam")
            throw new Exception("Merkez kimlik doğrulamayı reddetti.");
        _log("✓ Merkeze bağlandı.");

        // The linked source lets the finally block stop the heartbeat on any exit from the receive
        // loop, while host shutdown still cancels it through ct.
        using var hbCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var hb = HeartbeatAsync(ws, hbCts.Token);
        try
        {
            while (ws.State == WebSocketState.Open && !ct.IsCancellationRequested)
            {
                // A close frame or network error thrown here reaches CalistirAsync only after the
                // finally block has cancelled and awaited the heartbeat.
                var msg = await AlAsync(ws, ct);
                string tip = msg.TryGetProperty("tip", out var tt) ? tt.GetString()! : "";
                if (tip == "pong") continue;
                // Handlers start without being awaited, so a slow query doesn't hold up receiving;
                // replies are matched by istek_id, not by order. Other tips are ignored.
                if (tip == "sql")
                    _ = SqlIsleAsync(ws, msg, ct);
                else if (tip == "komut")
                    _ = KomutIsleAsync(ws, msg, ct);
            }
        }
        finally
        {
            hbCts.Cancel();
            try { await hb; } catch { }
        }
    }

    private async Task SqlIsleAsync(ClientWebSocket ws, JsonElement msg, CancellationToken ct)
    {
        string istekId = msg.TryGetProperty("istek_id", out var i) ? i.GetString()! : "";
        string sql = msg.TryGetProperty("sql", out var s) ? s.GetString() ?? "" : "";
        try
        {
            var sonuc = await MssqlService.SorguCalistirAsync(_cfg, sql);
            // sure_ms is rounded to one decimal, e.g. 12.346 is sent as 12.3.
            await GonderAsync(ws, new
            {
                tip = "yanit",
                istek_id = istekId,
                data = new
                {
                    basarili = sonuc.Basarili,
                    satirlar = sonuc.Satirlar,
                    satir_sayisi = sonuc.SatirSayisi,
                    sure_ms = Math.Round(sonuc.SureMs, 1),
                    hata = sonuc.Hata
                }
            }, ct);
        }
        catch (Exception ex)
        {
            // A thrown exception still produces a "yanit" for the same istek_id, with a shorter
            // data object holding only basarili false and the message.
            await GonderAsync(ws, new
            {
                tip = "yanit",
                istek_id = istekId,
                data = new { basarili = false, hata = ex.Message }
            }, ct);
        }
    }

    /// <summary>Merkezin gönderdiği komutlar — yanıt SQL yanıtlarındakiyle aynı kanaldan döner.</summary>
    private async Task KomutIsleAsync(ClientWebSocket ws, JsonElement msg, CancellationToken ct)
    {
        string istekId = msg.TryGetProperty("istek_id", out var i) ? i.GetString()! : "";
        string komut = msg.TryGetProperty("komut", out var k) ? k.GetString() ?? "" : "";
        // Only "view_guncelle" is recognised. The view script is fetched first; if none is found,
        // its error is returned, otherwise the views are installed and counts reported.
        if (komut == "view_guncelle")
        {
            var (bulundu, script, hata) = await ViewService.ViewsScriptiAlAsync(_cfg);
            if (!bulundu)
            {
                await GonderAsync(ws, new
                {
                    tip = "yanit", istek_id = istekId,
                    data = new { basarili = false, hata = hata }
                }, ct);
                return;
            }
            var (toplam, basarisiz, detay) = await ViewService.ViewleriKurAsync(_cfg, script);
            // Success means zero failed items; toplam, basarisiz and detay are passed through
            // unchanged.
            await GonderAsync(ws, new
            {
                tip = "yanit", istek_id = istekId,
                data = new
                {
                    basarili = (basarisiz == 0),
                    toplam, basarisiz, detay
                }
            }, ct);
            return;
        }
        // Any other command name gets a failure reply naming it rather than being dropped
        // silently.
        await GonderAsync(ws, new
        {
            tip = "yanit", istek_id = istekId,
            data = new { basarili = false, hata = "Bilinmeyen komut: " + komut }
        }, ct);
    }

    private async Task HeartbeatAsync(ClientWebSocket ws, CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested && ws.State == WebSocketState.Open)
            {
                // The delay comes first, so the first ping goes out 30 seconds after
                // authentication; the receive loop skips the server's "pong".
                await Task.Delay(30000, ct);
                await GonderAsync(ws, new { tip = "ping" }, ct);
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>Özel sertifikayla (self-signed) test kurulumlarına izin ver.</summary>
    private static void WsAyarla(ClientWebSocket ws, AgentConfig cfg)
    {
        if (!cfg.SertifikaDogrula)
            ws.Options.RemoteCertificateValidationCallback = (_, _, _, _) => true;
    }

    private async Task GonderAsync(ClientWebSocket ws, object data, CancellationToken ct)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(data);
        // The wait honours ct, so a cancelled send never takes the lock. Releasing in finally
        // keeps a failed send from blocking all later ones.
        await _sendLock.WaitAsync(ct);
        try { await ws.SendAsync(bytes, WebSocketMessageType.Text, true, ct); }
        finally { _sendLock.Release(); }
    }

    private static async Task<JsonElement> AlAsync(ClientWebSocket ws, CancellationToken ct)
    {
        using var ms = new MemoryStream();
        // 32 KB is only the frame buffer; fragments accumulate in the stream until EndOfMessage,
        // so larger messages are still read whole.
        var buf = new byte[32 * 1024];
        WebSocketReceiveResult r;
        do
        {
            r = await ws.ReceiveAsync(buf, ct);
            if (r.MessageType == WebSocketMessageType.Close)
                throw new Exception("Merkez bağlantıyı kapattı.");
            ms.Write(buf, 0, r.Count);
        } while (!r.EndOfMessage);
        return JsonSerializer.Deserialize<JsonElement>(ms.ToArray());
    }
}
