/*
 * Holds the agent's settings, stores them in config.dat under the common application data folder,
 * and derives the central server's WebSocket and HTTPS addresses and the SQL Server connection
 * string. Kaydet serialises the whole object to JSON and, on Windows, wraps it with machine-scope
 * DPAPI. Yukle reverses that and returns null on any failure. EtkinAdres is the single source of
 * the host[:port] that WsUrl and HttpUrl build on.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.SqlClient;

namespace PriroTro;

public class AgentConfig
{
    private const string EVVAVO_DB = "EvvavoIntelligenceDB";

    // Merkez adı + port ("api.example.com:1453"). Doluysa WS/HTTP adresi buradan türetilir.
    public string MerkezAdres { get; set; } = "";

    /// <summary>Test (özel sertifika) için merkez TLS sertifikası zincirini atla.
    /// Üretimde daima açık kalmalıdır.</summary>
    public bool SertifikaDogrula { get; set; } = true;
    public string LisansKey { get; set; } = "";
    public string AgentSecret { get; set; } = "";
    public string SqlSunucu { get; set; } = "";
    public int SqlPort { get; set; } = 1433;
    public string SqlKullanici { get; set; } = "";
    public string SqlSifre { get; set; } = "";
    public bool SqlSifreleme { get; set; } = false;
    public string MikroDb { get; set; } = "";
    public string LanUrl { get; set; } = "";
    public string Eposta { get; set; } = "";
    public string FirmaAdi { get; set; } = "";
    [JsonInclude]
    public string MerkezUrl { get; set; } = "";

    /// <summary>Etkin merkez adı — yeni MerkezAdres alanı doluysa o, değilse eski
    /// MerkezUrl'den türetilir (eski kayıtlar için geriye dönük uyumluluk).</summary>
    public string EtkinAdres()
    {
        string a = (MerkezAdres ?? "").Trim();
        if (a.Length == 0)
        {
            // Eski kayıtlar: MerkezUrl'den al
            if (!string.IsNullOrWhiteSpace(MerkezUrl) &&
                Uri.TryCreate(MerkezUrl, UriKind.Absolute, out var uri))
            {
                // Portu koru: özel port kurulumlarında host'a ":port" eklenir.
                return uri.IsDefaultPort ? uri.Host : $"{uri.Host}:{uri.Port}";
            }
            return "api.merkez.example:1453";
        }
        return a
            .Replace("wss://", "").Replace("https://", "")
            .Replace("ws://", "").Replace("http://", "")
            .TrimEnd('/');
    }

    public string WsUrl() => "wss://" + EtkinAdres() + "/ws/agent";

    public string HttpUrl() => "https://" + EtkinAdres();

    /// <summary>
    /// The timeout is given in seconds. With SertifikaDogrula false the handler accepts any server
    /// certificate. The caller owns and disposes the returned client.
    /// </summary>
    public HttpClient HttpOlustur(int timeoutSn)
    {
        var handler = new HttpClientHandler();
        if (!SertifikaDogrula)
            handler.ServerCertificateCustomValidationCallback = (_, _, _, _) => true;
        return new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(timeoutSn) };
    }

    private static string Dizin()
    {
        string yol = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PriroTro");
        Directory.CreateDirectory(yol);
        return yol;
    }

    private static string DosyaYolu() => Path.Combine(Dizin(), "config.dat");

    public static AgentConfig? Yukle()
    {
        // Config yükleme (DPAPI decrypt)
        string yol = DosyaYolu();
        // A missing file means the agent isn't configured yet; callers get null, as they do for an
        // unreadable or undecryptable file.
        if (!File.Exists(yol)) return null;
        try
        {
            byte[] data = File.ReadAllBytes(yol);
            byte[] acikVeri = data;
            if (OperatingSystem.IsWindows())
                acikVeri = ProtectedData.Unprotect(data, null, DataProtectionScope.LocalMachine);
            var json = System.Text.Encoding.UTF8.GetString(acikVeri);
            return JsonSerializer.Deserialize<AgentConfig>(json);
        }
        catch { return null; }
    }

    public void Kaydet()
    {
        MerkezUrl = WsUrl();
        var json = JsonSerializer.SerializeToUtf8Bytes(this);
        // LocalMachine scope lets any process on this machine decrypt the file, so the service
        // process can read what the tray app saved.
        byte[] yazilacak = OperatingSystem.IsWindows()
            ? ProtectedData.Protect(json, null, DataProtectionScope.LocalMachine)
            : json;
        File.WriteAllBytes(DosyaYolu(), yazilacak);
    }

    public string BaglantiDizesi(string initialCatalog = EVVAVO_DB)
    {
        // Port 1433 is left out of DataSource; any other port is appended as "server,port", e.g.
        // SqlPort 1500 gives "srv,1500". Without SqlSifreleme, encryption is optional and the
        // server certificate is trusted; with it, encryption is mandatory and the certificate is
        // validated.
        var builder = new SqlConnectionStringBuilder
        {
            DataSource = SqlPort != 1433 ? $"{SqlSunucu},{SqlPort}" : SqlSunucu,
            InitialCatalog = initialCatalog,
            UserID = SqlKullanici,
            Password = SqlSifre,
            Encrypt = SqlSifreleme
                ? SqlConnectionEncryptOption.Mandatory
                : SqlConnectionEncryptOption.Optional,
            TrustServerCertificate = !SqlSifreleme,
            ConnectTimeout = 15,
        };
        // Kullanıcı adı boşsa Windows kimlik doğrulaması kullanılır.
        if (string.IsNullOrWhiteSpace(SqlKullanici))
            builder.IntegratedSecurity = true;
        return builder.ConnectionString;
    }
}
