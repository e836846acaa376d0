/*
 * Runs the program as a tray icon whose menu opens a single setup window, runs a view update, or
 * stops the background service and exits. The constructor builds the menu and icon, and opens
 * setup straight away when no saved configuration loads. Other threads reach the window through
 * DisaridanGoster, which posts to the UI thread via a hidden control whose handle the constructor
 * forces into existence. The update fetches a script, then installs it and reports each step to a
 * progress window, while a flag stops a second run from starting during the first.
 */
using System.Windows.Forms;

namespace PriroTro;

/// <summary>Sistem tepsisi: tek tıkla yapılandırma (WinForms) + Güncelle + arka plan servis.</summary>
public sealed class TrayContext : ApplicationContext
{
    // Handle'ı oluşturulmuş WinForms denetimi — dışarıdan gelen çağrıları UI thread'ine taşır
    private readonly Control _marshal = new();

    private readonly NotifyIcon _tray;
    private SetupForm? _form;
    private bool _guncelleniyor;

    public TrayContext()
    {
        // Reading Handle creates it on the constructing UI thread; without this IsHandleCreated
        // stays false and DisaridanGoster does nothing.
        _ = _marshal.Handle; // handle oluştur

        var menu = new ContextMenuStrip();
        menu.Items.Add("Yapılandır", null, (_, _) => Yapilandir());
        menu.Items.Add("Güncelle", null, async (_, _) => await VeriGuncelle());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Sonlandır", null, (_, _) => Sonlandir());

        _tray = new NotifyIcon
        {
            Icon = SimgeYukle(),
            Text = "Evvavo Intelligence Agent — çalışıyor",
            Visible = true,
            ContextMenuStrip = menu
        };
        _tray.DoubleClick += (_, _) => Yapilandir();

        // A null result means setup was never completed, so the setup window opens on first start.
        if (AgentConfig.Yukle() == null)
            Yapilandir(); // ilk çalışmada kurulum penceresi
    }

    private void Yapilandir()
    {
        // Keeps one setup window; a closed form is disposed, so a fresh one is built instead of
        // reusing it.
        if (_form == null || _form.IsDisposed)
        {
            _form = new SetupForm();
            _form.Show();
        }
        else
        {
            // A window that is still alive but minimized or hidden is restored before it is
            // activated.
            if (_form.WindowState == FormWindowState.Minimized)
                _form.WindowState = FormWindowState.Normal;
            if (!_form.Visible)
                _form.Show();
        }
        _form.Activate();
        _form.BringToFront();
    }

    /// <summary>Ajan ekranını UI thread'i üzerinden öne getirir.</summary>
    public void DisaridanGoster()
    {
        try
        {
            // BeginInvoke queues the call without blocking the caller; once Sonlandir has disposed
            // the control, the check fails and nothing is posted.
            if (_marshal.IsHandleCreated)
                _marshal.BeginInvoke(new Action(Yapilandir));
        }
        catch { /* ajan kapanıyor */ }
    }

    private async Task VeriGuncelle()
    {
        // Menu clicks run on the UI thread, so this plain flag is enough to ignore a second click
        // while an update is awaiting.
        if (_guncelleniyor) return;
        var cfg = AgentConfig.Yukle();
        if (cfg == null)
        {
            _tray.ShowBalloonTip(4000, "PriroTro", "Önce 'Yapılandır' ile kurulumu tamamlayın.", ToolTipIcon.Warning);
            Yapilandir();
            return;
        }
        // Set only after the configuration check, so a missing configuration never leaves the flag
        // stuck.
        _guncelleniyor = true;

        var modal = new ProgressModal("Views Güncelleniyor");
        modal.StartPosition = FormStartPosition.CenterScreen;
        modal.Show();
        // Each early return and any exception still pass through finally, which clears the flag.
        try
        {
            modal.Log("── Views güncelleniyor ──");
            var (ok, script, err) = await ViewService.ViewsScriptiAlAsync(cfg);
            if (!ok) { modal.Log($"  ✗ {err}"); modal.Tamam(false); return; }
            if (string.IsNullOrWhiteSpace(script)) { modal.Log("  ⚠ Boş script geldi."); modal.Tamam(false); return; }

            var (yeni, hata, hatalar) = await ViewService.ViewleriKurAsync(cfg, script);
            // Partial results count as failure: with yeni 5 and hata 2, the modal logs "5 view
            // güncellendi, 2 hata:", then one line per error, and closes as unsuccessful.
            if (hata > 0)
            {
                modal.Log($"  ⚠ {yeni} view güncellendi, {hata} hata:");
                foreach (var h in hatalar) modal.Log("     " + h);
                modal.Tamam(false);
            }
            else
            {
                modal.Log($"  ✓ {yeni} view güncellendi.");
                modal.Tamam(true);
            }
        }
        catch (Exception ex)
        {
            modal.Log($"  ✗ {ex.Message}");
            modal.Tamam(false);
        }
        finally { _guncelleniyor = false; }
    }

    private void Sonlandir()
    {
        if (System.Windows.Forms.MessageBox.Show(
                "PriroTro ve arka planda çalışan servis durdurulsun mu?",
                "Sonlandır", System.Windows.Forms.MessageBoxButtons.YesNo,
                System.Windows.Forms.MessageBoxIcon.Question) != System.Windows.Forms.DialogResult.Yes)
            return;
        // A failure to stop the service is ignored so the tray can still shut down.
        try { ServisYonetimi.Durdur(); } catch { }
        _tray.Visible = false;
        _tray.Dispose();
        _marshal.Dispose();
        var f = _form;
        if (f != null && !f.IsDisposed) f.Close();
        // Ends the message loop driven by this context, which closes the application.
        ExitThread();
    }

    /// <summary>Beyaz köşeleri yuvarlatılmış kare üzerinde siyah "AI" logosu.
    /// Çizim başarısız olursa sistemin uygulama simgesine düşülür.</summary>
    private static System.Drawing.Icon SimgeYukle()
    {
        try
        {
            using var bmp = new System.Drawing.Bitmap(32, 32);
            using (var g = System.Drawing.Graphics.FromImage(bmp))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                g.Clear(System.Drawing.Color.Transparent);

                // Logonun kendi zemini beyaz — üzerine siyah "AI" yazıyoruz
                using (var arka = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(255, 255, 255, 255)))
                using (var yol = new System.Drawing.Drawing2D.GraphicsPath())
                {
                    // Radius d is 5 and margin m is 1, so side e is 30; the right and bottom arcs
                    // start at 1+30-10 = 21, and the rounded square spans pixels 1 to 31.
                    const int d = 5, m = 1, e = 32 - 2 * m;
                    yol.AddArc(m, m, d * 2, d * 2, 180, 90);
                    yol.AddArc(m + e - d * 2, m, d * 2, d * 2, 270, 90);
                    yol.AddArc(m + e - d * 2, m + e - d * 2, d * 2, d * 2, 0, 90);
                    yol.AddArc(m, m + e - d * 2, d * 2, d * 2, 90, 90);
                    yol.CloseAllFigures();
                    g.FillPath(arka, yol);
                }
                using var yaziTipi = new System.Drawing.Font("Segoe UI", 16, System.Drawing.FontStyle.Bold,
                                                             System.Drawing.GraphicsUnit.Pixel);
                // Alpha 235 leaves the black text slightly translucent over the white square.
                using var siyahFircasi = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(235, 0, 0, 0));
                using var bicim = new System.Drawing.StringFormat
                {
                    Alignment = System.Drawing.StringAlignment.Center,
                    LineAlignment = System.Drawing.StringAlignment.Center
                };
                // The text box is shifted up one pixel from the bitmap edge, and both axes are
                // centered.
                g.DrawString("AI", yaziTipi, siyahFircasi, new System.Drawing.RectangleF(0, -1, 32, 32), bicim);
            }
            // Any drawing error falls through to the catch and returns the standard application
            // icon instead.
            return System.Drawing.Icon.FromHandle(bmp.GetHicon());
        }
        catch { return System.Drawing.SystemIcons.Application; }
    }
}
