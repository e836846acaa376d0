/*
 * Shows a fixed-size settings window whose controls are placed at absolute positions by the Bolum,
 * Alan, Secim and Dugme helpers, starting from the saved AgentConfig or a default one. Every
 * action first reads the current field values into a fresh config through Topla, so tests and the
 * install never depend on what is saved. The install runs its steps in a fixed order: SQL test,
 * secret, activation, database and views, save, service reinstall, then the central connection
 * check. Each step is logged to a ProgressModal. The service status label is refreshed by a
 * 5-second timer and after each action, and a flag keeps these queries from overlapping.
 */
using System.Drawing.Drawing2D;
using System.Security.Cryptography;

namespace PriroTro;

/// <summary>Kurulum penceresi: merkez, lisans ve SQL Server ayarları; test, kurulum ve servis yönetimi.</summary>
public class SetupForm : Form
{
    private static readonly Color Bg      = Color.FromArgb(245, 246, 252);
    private static readonly Color Brand   = Color.FromArgb(91, 84, 232);
    private static readonly Color Brand2  = Color.FromArgb(139, 124, 240);
    private static readonly Color Yazi    = Color.FromArgb(30, 32, 52);
    private static readonly Color Soluk   = Color.FromArgb(110, 115, 145);
    private static readonly Color OkGreen = Color.FromArgb(34, 197, 94);
    private static readonly Color Kirmizi = Color.FromArgb(220, 50, 50);
    private static readonly Color HataBg  = Color.FromArgb(254, 226, 226);

    /// <summary>
    /// Last loaded or saved configuration. Topla copies AgentSecret and FirmaAdi from it, and
    /// KaydetVeKur replaces it only after Kaydet has returned.
    /// </summary>
    private AgentConfig _cfg;
    private readonly Label _firmaLbl, _mesajLbl, _servisLbl;
    private readonly TextBox _merkez, _lisans, _eposta, _lan, _sunucu, _port, _kullanici, _sifre, _mikroDb;
    private readonly CheckBox _sertifika, _sifreleme;
    private readonly Button _kurBtn;
    /// <summary>
    /// Not part of Controls, so Dispose releases it explicitly. It is started from Shown rather
    /// than here, so polling begins only once the window is visible.
    /// </summary>
    private readonly System.Windows.Forms.Timer _servisZamanlayici = new() { Interval = 5000 };
    /// <summary>
    /// Guard against overlapping status queries: a tick can fire while the previous Task.Run is
    /// still awaited. A refresh asked for while one is running is dropped, not queued, so the label
    /// catches up at the next tick, at most 5 s later.
    /// </summary>
    private bool _durumSorgulaniyor;

    public SetupForm()
    {
        // When Yukle gives null, only the central address is set; every other field keeps
        // AgentConfig's initializer defaults.
        _cfg = AgentConfig.Yukle() ?? new AgentConfig { MerkezAdres = Constants.MERKEZ_VARSAYILAN_ADRES };

        Text            = "PriroTro — Yapılandırma";
        ClientSize      = new Size(700, 560);
        StartPosition   = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox     = false;
        BackColor       = Bg;
        Font            = new Font("Segoe UI", 9.5f);

        // ── Başlık bandı ─────────────────────────────────────────────────────
        var header = new Panel { Left = 0, Top = 0, Width = 700, Height = 72 };
        // The gradient is repainted on every Paint at a 20° angle, and the brush is disposed after
        // each fill.
        header.Paint += (_, e) =>
        {
            using var br = new LinearGradientBrush(header.ClientRectangle, Brand, Brand2, 20f);
            e.Graphics.FillRectangle(br, header.ClientRectangle);
        };
        header.Controls.Add(new Label
        {
            Text = "Evvavo Intelligence Agent", Left = 22, Top = 14, Width = 650, Height = 26,
            ForeColor = Color.White, Font = new Font("Segoe UI", 13, FontStyle.Bold), BackColor = Color.Transparent
        });
        // Its text is set by FirmaGoster, both now and after a successful install.
        _firmaLbl = new Label
        {
            Left = 24, Top = 42, Width = 650, Height = 20, ForeColor = Color.FromArgb(220, 218, 252),
            Font = new Font("Segoe UI", 9), BackColor = Color.Transparent
        };
        header.Controls.Add(_firmaLbl);
        Controls.Add(header);

        // ── Merkez (sol) ve SQL Server (sağ) alanları ─────────────────────────
        Bolum("Merkez", 20, 86);
        // Each control's Name is the config property it edits. Alan puts the caption at y and the
        // box at y + 20.
        _merkez    = Alan(nameof(AgentConfig.MerkezAdres), "Merkez adresi", _cfg.MerkezAdres, 20, 116);
        _sertifika = Secim(nameof(AgentConfig.SertifikaDogrula), "Merkez sertifikasını doğrula", _cfg.SertifikaDogrula, 20, 168);
        _lisans    = Alan(nameof(AgentConfig.LisansKey), "Lisans anahtarı", _cfg.LisansKey, 20, 196);
        _eposta    = Alan(nameof(AgentConfig.Eposta), "E-posta", _cfg.Eposta, 20, 248);
        _lan       = Alan(nameof(AgentConfig.LanUrl), "LAN adresi", _cfg.LanUrl, 20, 300);

        Bolum("SQL Server", 360, 86);
        _sunucu    = Alan(nameof(AgentConfig.SqlSunucu), "Sunucu", _cfg.SqlSunucu, 360, 116, 220);
        // The port is edited as text, and Topla parses it back, falling back to 1433 when it is
        // not a number.
        _port      = Alan(nameof(AgentConfig.SqlPort), "Port", _cfg.SqlPort.ToString(), 590, 116, 90);
        _kullanici = Alan(nameof(AgentConfig.SqlKullanici), "Kullanıcı (boş: Windows kimlik doğrulaması)", _cfg.SqlKullanici, 360, 168);
        _sifre     = Alan(nameof(AgentConfig.SqlSifre), "Şifre", _cfg.SqlSifre, 360, 220);
        // Topla takes the password untrimmed, unlike the other fields, so surrounding spaces stay
        // part of it.
        _sifre.UseSystemPasswordChar = true;
        _sifreleme = Secim(nameof(AgentConfig.SqlSifreleme), "Şifreli bağlantı", _cfg.SqlSifreleme, 360, 272);
        _mikroDb   = Alan(nameof(AgentConfig.MikroDb), "Mikro veritabanı", _cfg.MikroDb, 360, 300);

        // ── İşlemler ─────────────────────────────────────────────────────────
        Dugme("SQL'i test et", 20, 360, 150, false).Click += async (_, _) => await SqlTest();
        Dugme("Lisansı kontrol et", 180, 360, 150, false).Click += async (_, _) => await LisansKontrol();
        // Kept in a field so KaydetVeKur can disable it while an install is running.
        _kurBtn = Dugme("Kaydet ve kur", 530, 360, 150, true);
        _kurBtn.Click += async (_, _) => await KaydetVeKur();
        _mesajLbl = new Label { Left = 20, Top = 400, Width = 660, Height = 40, ForeColor = Soluk };
        Controls.Add(_mesajLbl);

        // ── Servis ───────────────────────────────────────────────────────────
        Controls.Add(new Panel { Left = 20, Top = 450, Width = 660, Height = 1, BackColor = Color.FromArgb(220, 222, 238) });
        Bolum("Servis", 20, 462);
        _servisLbl = new Label { Left = 20, Top = 520, Width = 200, Height = 22, ForeColor = Soluk };
        Controls.Add(_servisLbl);
        Dugme("Başlat", 290, 514, 120, false).Click += async (_, _) => await ServisIslem(ServisYonetimi.Baslat);
        Dugme("Durdur", 420, 514, 120, false).Click += async (_, _) => await ServisIslem(ServisYonetimi.Durdur);
        Dugme("Yeniden başlat", 550, 514, 130, false).Click += async (_, _) => await ServisIslem(ServisYonetimi.YenidenBaslat);

        FirmaGoster();
        _servisZamanlayici.Tick += async (_, _) => await DurumYenile();
        // Refreshes once right away so the label is not empty for the first 5 seconds.
        Shown += async (_, _) => { _servisZamanlayici.Start(); await DurumYenile(); };
    }

    /// <summary>Alanlardaki değerleri (kayıtlı gizli anahtar ve firma korunarak) yeni bir yapılandırmaya toplar.</summary>
    private AgentConfig Topla() => new()
    {
        MerkezAdres = _merkez.Text.Trim(), SertifikaDogrula = _sertifika.Checked,
        LisansKey = _lisans.Text.Trim(), Eposta = _eposta.Text.Trim(), LanUrl = _lan.Text.Trim(),
        SqlSunucu = _sunucu.Text.Trim(), SqlPort = int.TryParse(_port.Text.Trim(), out var p) ? p : 1433,
        SqlKullanici = _kullanici.Text.Trim(), SqlSifre = _sifre.Text, SqlSifreleme = _sifreleme.Checked,
        MikroDb = _mikroDb.Text.Trim(), AgentSecret = _cfg.AgentSecret, FirmaAdi = _cfg.FirmaAdi,
    };

    /// <summary>
    /// Tests the unsaved field values; the service's message is shown green, and any exception's
    /// message red.
    /// </summary>
    private async Task SqlTest()
    {
        Mesaj("SQL Server'a bağlanılıyor…", Soluk);
        try { Mesaj("✓ " + await MssqlService.BaglantiTestiAsync(Topla()), OkGreen); }
        catch (Exception ex) { Mesaj("✗ " + ex.Message, Kirmizi); }
    }

    private async Task LisansKontrol()
    {
        var cfg = Topla();
        Mesaj("Lisans kontrol ediliyor…", Soluk);
        // Nothing is saved here; the outcome comes back as a flag and a text.
        var (ok, mesaj) = await AgentKayit.LisansKontrolAsync(cfg.HttpUrl(), cfg.SertifikaDogrula, cfg.LisansKey);
        Mesaj((ok ? "✓ " : "✗ ") + mesaj, ok ? OkGreen : Kirmizi);
    }

    private async Task KaydetVeKur()
    {
        // All three boxes are coloured before the check, so every empty one turns red, not just
        // the first. For example, with the license filled but server and database empty, both turn
        // red and focus goes to the server box.
        var zorunlu = new[] { _lisans, _sunucu, _mikroDb };
        foreach (var t in zorunlu) t.BackColor = t.Text.Trim().Length == 0 ? HataBg : Color.White;
        var eksik = zorunlu.FirstOrDefault(t => t.Text.Trim().Length == 0);
        if (eksik != null)
        {
            Mesaj("✗ Lisans anahtarı, SQL sunucusu ve Mikro veritabanı boş bırakılamaz.", Kirmizi);
            eksik.Focus();
            return;
        }

        // Snapshot taken once; edits made while the install runs are not included.
        var cfg = Topla();
        _kurBtn.Enabled = false;
        var modal = new ProgressModal("Kurulum");
        modal.Show(this);
        try
        {
            modal.Log("── SQL Server bağlantısı ──");
            // An exception here, or in any later step, jumps to the catch, which logs its message
            // and closes the modal as failed.
            modal.Log("  ✓ " + await MssqlService.BaglantiTestiAsync(cfg));

            // A secret is generated only when none is stored, so reinstalls keep the existing one.
            // The 32 random bytes become "0A-FF-…" through BitConverter, and removing the hyphens
            // leaves 64 uppercase hex characters.
            if (string.IsNullOrEmpty(cfg.AgentSecret))
            {
                var b = new byte[32];
                using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
                cfg.AgentSecret = BitConverter.ToString(b).Replace("-", "");
            }

            modal.Log("── Aktivasyon ──");
            var (ok, mesaj, firma, script) = await AgentKayit.AktifasyonAsync(cfg);
            // On failure nothing is saved, so a newly generated secret is lost and the next
            // attempt makes another; the finally block still runs.
            if (!ok) { modal.Log("  ✗ " + mesaj); modal.Tamam(false); return; }
            modal.Log("  ✓ " + mesaj);

            modal.Log("── Veritabanı ve view'lar ──");
            await ViewService.VeriTabaniOlusturAsync(cfg);
            modal.Log("  ✓ EvvavoIntelligenceDB hazır.");
            bool sorunsuz = true;
            // Views are installed only when activation returned a non-blank script. View errors do
            // not stop the install, but they mark the result as not clean.
            if (!string.IsNullOrWhiteSpace(script))
            {
                var (yeni, hata, hatalar) = await ViewService.ViewleriKurAsync(cfg, script!);
                modal.Log(hata > 0 ? $"  ⚠ {yeni} view kuruldu, {hata} hata:" : $"  ✓ {yeni} view kuruldu.");
                foreach (var h in hatalar) modal.Log("     " + h);
                sorunsuz = hata == 0;
            }
            // A blank firm name from activation keeps the previous one.
            if (!string.IsNullOrWhiteSpace(firma)) cfg.FirmaAdi = firma!;

            modal.Log("── Kayıt ve servis ──");
            // _cfg and the header are updated only after Kaydet returns, so a failing save leaves
            // the form showing the old state.
            cfg.Kaydet();
            _cfg = cfg;
            FirmaGoster();
            modal.Log("  ✓ Yapılandırma kaydedildi.");
            // The blocking service work runs off the UI thread to keep the window responsive.
            await Task.Run(ServisYonetimi.YenidenKur);
            modal.Log("  ✓ Servis kuruldu ve başlatıldı.");

            modal.Log("── Merkez bağlantısı ──");
            var (bagli, bMesaj) = await AgentConnector.TestBaglantiAsync(cfg);
            modal.Log((bagli ? "  ✓ " : "  ✗ ") + bMesaj);
            // Success needs both error-free views and a working central connection.
            modal.Tamam(sorunsuz && bagli);
        }
        catch (Exception ex)
        {
            modal.Log("  ✗ " + ex.Message);
            modal.Tamam(false);
        }
        finally
        {
            _kurBtn.Enabled = true;
            await DurumYenile();
        }
    }

    /// <summary>
    /// Sets the label first so the click shows feedback, runs the blocking action on a worker
    /// thread, then refreshes the status.
    /// </summary>
    private async Task ServisIslem(Action islem)
    {
        _servisLbl.Text = "Servis: işleniyor…";
        await Task.Run(islem);
        await DurumYenile();
    }

    private async Task DurumYenile()
    {
        if (_durumSorgulaniyor || IsDisposed) return;
        _durumSorgulaniyor = true;
        try
        {
            var (calisiyor, sure) = await Task.Run(ServisYonetimi.DurumBilgisi);
            // The window may have closed while the query ran, so the check is repeated before
            // touching the label.
            if (IsDisposed) return;
            // Hours are total hours, not a day component: an uptime of 1 day 2 h 5 min gives
            // TotalHours 26.08, shown as "26 sa 5 dk".
            _servisLbl.Text = !calisiyor ? "Servis: durdu"
                : sure is TimeSpan s ? $"Servis: çalışıyor ({(int)s.TotalHours} sa {s.Minutes} dk)" : "Servis: çalışıyor";
            _servisLbl.ForeColor = calisiyor ? OkGreen : Kirmizi;
        }
        finally { _durumSorgulaniyor = false; }
    }

    /// <summary>
    /// An empty firm name shows the generic subtitle instead.
    /// </summary>
    private void FirmaGoster() =>
        _firmaLbl.Text = _cfg.FirmaAdi.Length > 0 ? _cfg.FirmaAdi : "Merkez ve SQL Server bağlantı ayarları";

    private void Mesaj(string metin, Color renk) { _mesajLbl.Text = metin; _mesajLbl.ForeColor = renk; }

    private void Bolum(string baslik, int x, int y) => Controls.Add(new Label
    {
        Text = baslik, Left = x, Top = y, Width = 320, Height = 24,
        ForeColor = Brand, Font = new Font("Segoe UI", 11, FontStyle.Bold)
    });

    /// <summary>
    /// The caption sits 20 px above the box, and the width defaults to 320.
    /// </summary>
    private TextBox Alan(string ad, string etiket, string deger, int x, int y, int genislik = 320)
    {
        Controls.Add(new Label { Text = etiket, Left = x, Top = y, Width = genislik, Height = 20, ForeColor = Soluk });
        var t = new TextBox { Name = ad, Text = deger, Left = x, Top = y + 20, Width = genislik, ForeColor = Yazi };
        Controls.Add(t);
        return t;
    }

    private CheckBox Secim(string ad, string etiket, bool deger, int x, int y)
    {
        var c = new CheckBox { Name = ad, Text = etiket, Checked = deger, Left = x, Top = y, Width = 320, ForeColor = Yazi };
        Controls.Add(c);
        return c;
    }

    /// <summary>
    /// ana selects the brand-coloured primary style; all other buttons use a light grey style.
    /// </summary>
    private Button Dugme(string metin, int x, int y, int genislik, bool ana)
    {
        var b = new Button
        {
            Text = metin, Left = x, Top = y, Width = genislik, Height = 32,
            FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand,
            BackColor = ana ? Brand : Color.FromArgb(238, 240, 248),
            ForeColor = ana ? Color.White : Color.FromArgb(54, 58, 84),
            Font = new Font("Segoe UI", 9.5f, FontStyle.Bold)
        };
        b.FlatAppearance.BorderSize = 0;
        Controls.Add(b);
        return b;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _servisZamanlayici.Dispose();
        base.Dispose(disposing);
    }
}
