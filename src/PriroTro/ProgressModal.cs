/*
 * Borderless, rounded modal window that shows progress as a timestamped, colour-coded log. It also
 * has a status line and a Close button that stays disabled until the work finishes. Background
 * work calls Log with each step and finally calls Tamam. Both methods marshal themselves onto the
 * UI thread and return quietly once the window is gone. The _tamamlandi flag set by Tamam is
 * shared with ProcessCmdKey, so Escape closes the window only after completion. GorselUygula clips
 * the window to a rounded rectangle on Load and again on Shown.
 */
using System.Drawing.Drawing2D;

namespace PriroTro;

/// <summary>İlerlemeyi renkli bir günlükle gösteren modal pencere.</summary>
public class ProgressModal : Form
{
    private static readonly Color Bg      = Color.FromArgb(245, 246, 252);
    private static readonly Color Brand   = Color.FromArgb(91, 84, 232);
    private static readonly Color Brand2  = Color.FromArgb(139, 124, 240);
    private static readonly Color LogBg   = Color.FromArgb(30, 32, 52);
    private static readonly Color LogFg   = Color.FromArgb(200, 205, 230);
    private static readonly Color OkGreen = Color.FromArgb(34, 197, 94);

    private readonly RichTextBox _log;
    private readonly Label _baslikLbl;
    private readonly Label _durumLbl;
    private readonly Button _kapatBtn;
    /// <summary>
    /// This flag stays false until Tamam runs on the UI thread, and it is never reset afterwards.
    /// </summary>
    private bool _tamamlandi;

    public ProgressModal(string baslik)
    {
        // With no border the outer Width and Height equal the 540×420 client size, which the
        // rounded region in GorselUygula relies on.
        FormBorderStyle = FormBorderStyle.None;
        StartPosition   = FormStartPosition.CenterParent;
        ClientSize      = new Size(540, 420);
        BackColor       = Bg;
        ShowInTaskbar   = false;
        TopMost         = true;

        // The region is applied on Load and again in OnShown, so the window is already rounded by
        // the time it is shown.
        Load += (_, _) => GorselUygula();

        // ── Başlık bandı ─────────────────────────────────────────────────────
        var header = new Panel { Left = 0, Top = 0, Width = 540, Height = 72 };
        // The gradient is painted on each Paint event, and the labels use a transparent back
        // colour so it shows through behind them.
        header.Paint += (_, e) =>
        {
            var g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
            using var br = new LinearGradientBrush(header.ClientRectangle, Brand, Brand2, 20f);
            g.FillRectangle(br, header.ClientRectangle);
        };
        _baslikLbl = new Label
        {
            Text = baslik, Left = 22, Top = 14, Width = 496, Height = 26, AutoSize = false,
            ForeColor = Color.White, Font = new Font("Segoe UI", 13, FontStyle.Bold), BackColor = Color.Transparent
        };
        header.Controls.Add(_baslikLbl);
        _durumLbl = new Label
        {
            Text = "İşlemler başlatılıyor…", Left = 24, Top = 42, Width = 492, Height = 20, AutoSize = false,
            ForeColor = Color.FromArgb(220, 218, 252), Font = new Font("Segoe UI", 9), BackColor = Color.Transparent
        };
        header.Controls.Add(_durumLbl);
        Controls.Add(header);

        // ── Log görünümü ──────────────────────────────────────────────────────
        _log = new RichTextBox
        {
            Left = 16, Top = 84, Width = 508, Height = 276,
            BackColor = LogBg, ForeColor = LogFg,
            Font = new Font("Consolas", 9),
            ReadOnly = true, BorderStyle = BorderStyle.None,
            ScrollBars = RichTextBoxScrollBars.Vertical
        };
        Controls.Add(_log);

        // ── Ayraç + Kapat butonu ─────────────────────────────────────────────
        Controls.Add(new Panel { Left = 16, Top = 372, Width = 508, Height = 1, BackColor = Color.FromArgb(220, 222, 238) });
        // Close stays disabled until Tamam enables it. Together with the Escape check, this stops
        // the user from dismissing the window mid-operation.
        _kapatBtn = new Button
        {
            Text = "Kapat", Left = 200, Top = 382, Width = 140, Height = 30,
            FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand,
            BackColor = Brand, ForeColor = Color.White,
            Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
            Enabled = false
        };
        _kapatBtn.FlatAppearance.BorderSize = 0;
        _kapatBtn.Click += (_, _) => Close();
        Controls.Add(_kapatBtn);
    }

    /// <summary>
    /// Lines may come from any thread. The disposal checks come before InvokeRequired, because
    /// asking a disposed control to invoke would throw.
    /// </summary>
    public void Log(string satir)
    {
        // Kapatıldıktan sonra gelen (geç) geri çağrıları sessizce yut.
        if (IsDisposed || Disposing || _log.IsDisposed) return;
        try
        {
            // The call re-enters itself on the UI thread through BeginInvoke. The marshalled call
            // repeats the disposal checks, which covers a window that closes while the call is
            // queued.
            if (_log.InvokeRequired) { _log.BeginInvoke(new Action(() => Log(satir))); return; }
            var renk = LogFg;
            // The markers are tested in order, so the first match wins. For example, a line
            // containing both ✓ and ✗ is drawn green.
            if (satir.Contains("✓")) renk = OkGreen;
            else if (satir.Contains("✗")) renk = Color.FromArgb(248, 113, 113);
            else if (satir.Contains("⚠")) renk = Color.FromArgb(251, 191, 36);
            else if (satir.StartsWith("──")) renk = Color.FromArgb(139, 142, 175);

            // The caret is moved to the end before the colour is set, because SelectionColor
            // applies to the text appended at the selection point.
            _log.SelectionStart = _log.TextLength; _log.SelectionLength = 0;
            _log.SelectionColor = renk;
            _log.AppendText($"{DateTime.Now:HH:mm:ss}  {satir}\r\n");
            _log.ScrollToCaret();
            // The status label shows the latest line without its leading indentation.
            if (!_durumLbl.IsDisposed) _durumLbl.Text = satir.TrimStart();
        }
        catch (ObjectDisposedException) { }
        catch (InvalidOperationException) { }
    }

    /// <summary>
    /// Like Log, this is safe to call from a worker thread; the flag and button state are only
    /// changed on the UI thread.
    /// </summary>
    public void Tamam(bool basarili = true)
    {
        if (IsDisposed || Disposing || _kapatBtn.IsDisposed) return;
        try
        {
            if (_kapatBtn.InvokeRequired) { _kapatBtn.BeginInvoke(new Action(() => Tamam(basarili))); return; }
            _tamamlandi = true;
            _kapatBtn.Enabled = true;
            // The button turns green on success and red when basarili is false; either way it
            // becomes clickable.
            _kapatBtn.BackColor = basarili ? OkGreen : Color.FromArgb(220, 50, 50);
            _durumLbl.Text = basarili ? "✓ Tamamlandı." : "İşlem tamamlandı (bazı hatalar var).";
            _durumLbl.ForeColor = basarili ? Color.FromArgb(167, 243, 208) : Color.FromArgb(252, 165, 165);
        }
        catch (ObjectDisposedException) { }
        catch (InvalidOperationException) { }
    }

    private void GorselUygula()
    {
        // The check skips a window that has no size yet, because a zero-size path would give an
        // empty region.
        if (Width <= 0 || Height <= 0) return;
        // The corner radius is 14 pixels, so each arc is drawn in a 28×28 box: top-left from 180°,
        // top-right from 270°, bottom-right from 0° and bottom-left from 90°.
        int d = 14 * 2;
        using (var path = new GraphicsPath())
        {
            path.AddArc(0, 0, d, d, 180, 90);
            path.AddArc(Width - d, 0, d, d, 270, 90);
            path.AddArc(Width - d, Height - d, d, d, 0, 90);
            path.AddArc(0, Height - d, d, d, 90, 90);
            path.CloseAllFigures();
            Region = new Region(path);
        }
    }
    protected override void OnShown(EventArgs e) { base.OnShown(e); GorselUygula(); }
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Escape is handled only after Tamam, so during the operation the key falls through to
        // normal processing.
        if (keyData == Keys.Escape && _tamamlandi) { Close(); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }
}
