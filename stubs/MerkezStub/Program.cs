// Merkez için yer tutucu (stand-in): HER ZAMAN reddeden bir lisans sunucusu.
// Hiçbir anahtar, ayar veya argüman onu kabul ettiremez.
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

int port = args.Length > 0 ? int.Parse(args[0]) : 1453;
string pem = args.Length > 1 ? args[1] : "merkez.pem";
const string Red = "Lisans geçersiz: merkez (yer tutucu) her lisansı reddeder.";

// "localhost" için kendinden imzalı sertifika (Mono'nun güven deposuna cert-sync ile girer).
// OU her başlangıçta farklı: aynı konu adı (subject) cert-sync'te eskisini silerken yenisini de siler.
using var rsa = RSA.Create(2048);
var istek = new CertificateRequest($"CN=localhost, OU={Guid.NewGuid():N}", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
var san = new SubjectAlternativeNameBuilder();
san.AddDnsName("localhost");
istek.CertificateExtensions.Add(san.Build());
istek.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
istek.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
using var sert = istek.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
File.WriteAllText(pem, sert.ExportCertificatePem() + "\n");
Console.WriteLine($"Sertifika yazıldı: {Path.GetFullPath(pem)}");

var builder = WebApplication.CreateBuilder();
builder.WebHost.ConfigureKestrel(k => k.ListenLocalhost(port, o => o.UseHttps(sert)));
var app = builder.Build();
app.UseWebSockets();

var ret = () => Results.Json(new { basarili = false, mesaj = Red });
app.MapPost("/api/agent/lisans-kontrol", ret);
app.MapPost("/api/agent/aktivasyon", ret);
app.MapGet("/api/agent/views-script", ret);

app.Map("/ws/agent", async (HttpContext ctx) =>
{
    if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
    using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
    var tampon = new byte[8192];
    WebSocketReceiveResult r;
    do r = await ws.ReceiveAsync(tampon, ctx.RequestAborted); // ilk mesaj (auth) okunur, içeriği önemsiz
    while (!r.EndOfMessage && r.MessageType != WebSocketMessageType.Close);
    if (r.MessageType == WebSocketMessageType.Close) return;
    var yanit = JsonSerializer.SerializeToUtf8Bytes(new { tip = "auth_red", mesaj = Red });
    await ws.SendAsync(yanit, WebSocketMessageType.Text, true, ctx.RequestAborted);
    await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "reddedildi", ctx.RequestAborted);
});

app.Run();
