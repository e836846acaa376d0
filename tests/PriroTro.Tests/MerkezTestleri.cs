/*
 * Calls the agent's four server clients (license check, activation, views script, WebSocket auth)
 * against localhost:1453, which rejects every license, and against a port with no listener. The
 * last test runs the connector loop until it logs one rejection, then cancels it.
 */
namespace PriroTro.Tests;

/// <summary>Merkez yer tutucusu (her lisansı reddeder) ve merkeze ulaşılamaması: J3, J4, J7'nin merkez tarafı.</summary>
public class MerkezTestleri
{
    [Fact]
    public async Task MerkezLisansiAktivasyonuViewsScriptiniVeWssKimligiReddeder()
    {
        var cfg = Ortak.Cfg();
        var (lOk, lMesaj) = await AgentKayit.LisansKontrolAsync(cfg.HttpUrl(), cfg.SertifikaDogrula, cfg.LisansKey);
        var (aOk, aMesaj, firma, script) = await AgentKayit.AktifasyonAsync(cfg);
        var (vOk, _, vHata) = await ViewService.ViewsScriptiAlAsync(cfg);
        var (wOk, wMesaj) = await AgentConnector.TestBaglantiAsync(cfg);

        // No call may succeed. The HTTP calls pass on the server's rejection text, while the
        // WebSocket test reports its own message.
        Assert.False(lOk || aOk || vOk || wOk);
        Assert.All(new[] { lMesaj, aMesaj, vHata }, m => Assert.StartsWith("Lisans geçersiz", m));
        Assert.Null(firma ?? script);
        Assert.Equal("Merkez kimlik doğrulamadı.", wMesaj);
    }

    [Fact]
    public async Task MerkezeUlasilamayinca_UlasilamadiMesajlari()
    {
        var cfg = Ortak.Cfg();
        // Nothing listens on port 1, so each client must report its own unreachable prefix.
        cfg.MerkezAdres = "localhost:1";
        Assert.StartsWith("Merkeze bağlanılamadı: ", (await AgentKayit.LisansKontrolAsync(cfg.HttpUrl(), true, "x")).mesaj);
        Assert.StartsWith("Aktivasyon sunucusuna ulaşılamadı: ", (await AgentKayit.AktifasyonAsync(cfg)).mesaj);
        Assert.StartsWith("Views sunucusuna ulaşılamadı: ", (await ViewService.ViewsScriptiAlAsync(cfg)).Hata);
        Assert.StartsWith("Merkeze bağlanılamadı: ", (await AgentConnector.TestBaglantiAsync(cfg)).mesaj);
    }

    [Fact]
    public async Task Calistir_RetGunluguYazar_IptalEdilinceBiter()
    {
        var gunluk = new System.Collections.Concurrent.ConcurrentQueue<string>();
        using var cts = new CancellationTokenSource();
        var calisma = new AgentConnector(Ortak.Cfg(), gunluk.Enqueue).CalistirAsync(cts.Token);
        // The line is read as soon as it arrives, before the 10 s retry can add another. After
        // Cancel the run must end within 5 s.
        Assert.True(Ortak.Bekle(() => !gunluk.IsEmpty, 20));
        Assert.Equal("Bağlantı kesildi: Merkez kimlik doğrulamayı reddetti. — 10s sonra yeniden denenecek.", gunluk.Single());
        cts.Cancel();
        Assert.Same(calisma, await Task.WhenAny(calisma, Task.Delay(5000)));
    }
}
