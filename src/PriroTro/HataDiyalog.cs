/*
 * Builds and shows a modal error window with a read-only, copyable report of an exception. Metin
 * turns a title and an exception into plain text. It starts with a header of time, machine,
 * assembly version and OS, then walks the InnerException chain. Goster is the only public way to
 * open the window, because the constructor is private. Callers usually pass Metin's output as the
 * detail text. The constructor lays out fixed-position controls, and the copy button's handler
 * reads that same detail string.
 */
using System.Text;

namespace PriroTro;

/// <summary>
/// Yakalanan istisnaları kullanıcıya görsel ve kopyalanabilir bir pencerede gösterir.
/// Kullanıcı tam hatayı görür ve "Kopyala" ile geliştiriciye iletebilir.
/// Kendi başına patlamasın diye gösterim try/catch içinde.
/// </summary>
public class HataDiyalog : Form
{
    /// <summary>İstisnanın tam (iç hatalar dahil) metnini üretir.</summary>
    public static string Metin(string baslik, Exception? ex)
    {
        // The header always comes first, so even a null exception gives a report that identifies
        // the machine, OS and build.
        var b = new StringBuilder();
        b.AppendLine($"[{baslik}]");
        b.AppendLine($"Zaman  : {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        b.AppendLine($"Makine : {Environment.MachineName}");
        b.AppendLine($"Sürüm  : {System.Reflection.Assembly.GetExecutingAssembly().GetName().Version}");
        b.AppendLine($"OS     : {Environment.OSVersion}  (64-bit: {Environment.Is64BitOperatingSystem})");
        b.AppendLine();

        Exception? cur = ex;
        int seviye = 0;
        while (cur != null)
        {
            // Level 0 is labelled as the main error and deeper levels are numbered. For example,
            // an exception wrapping one inner exception prints "HATA: …" and then "İç hata #1: …".
            b.AppendLine($"{(seviye == 0 ? "HATA" : $"İç hata #{seviye}")}: {cur.GetType().FullName}");
            b.AppendLine($"Mesaj : {cur.Message}");
            // An exception that was created but never thrown has no stack trace, so its block
            // carries only the type and message.
            if (!string.IsNullOrWhiteSpace(cur.StackTrace)) b.AppendLine(cur.StackTrace);
            b.AppendLine();
            // Only the single InnerException link is followed, so the loop ends when the deepest
            // exception has no inner one.
            cur = cur.InnerException;
            seviye++;
        }
        // With a null exception the loop body never runs, so this marker is the only body text.
        if (ex == null) b.AppendLine("(istisna nesnesi yok)");
        return b.ToString();
    }

    /// <summary>Hatayı kopyalanabilir bir pencerede göster (modal).</summary>
    public static void Goster(string baslik, string detay)
    {
        try
        {
            // The using disposes the form and its controls as soon as the modal loop returns.
            using var f = new HataDiyalog(baslik, detay);
            f.ShowDialog();
        }
        catch
        {
            // gösterim bile patladıysa sessizce geç
        }
    }

    // ── Kurucu ──────────────────────────────────────────────────────────────
    private HataDiyalog(string baslik, string detay)
    {
        Text = "PriroTro — Hata";
        ClientSize = new Size(640, 470);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        BackColor = Color.White;
        Font = new Font("Segoe UI", 9.5f);
        // TopMost keeps the error above other windows even when no owner form is passed to
        // ShowDialog.
        TopMost = true;
        // A failure while setting the icon is ignored so that it cannot stop the dialog from being
        // built.
        try { Icon = SystemIcons.Error; } catch { }

        var lblBaslik = new Label
        {
            Text = "⚠  " + baslik,
            Left = 16, Top = 14, Width = 608, Height = 28,
            Font = new Font("Segoe UI Semibold", 13f, FontStyle.Bold),
            ForeColor = Color.FromArgb(200, 40, 40)
        };
        Controls.Add(lblBaslik);

        var lblAcik = new Label
        {
            Text = "Aşağıdaki ayrıntıyı 'Kopyala' ile alıp geliştiriciye iletebilirsiniz.",
            Left = 18, Top = 44, Width = 608, Height = 20,
            ForeColor = Color.FromArgb(110, 115, 145),
            Font = new Font("Segoe UI", 9f)
        };
        Controls.Add(lblAcik);

        // The box is read-only but still selectable, so the user can copy part of the report by
        // hand as well as with the button.
        var txt = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            WordWrap = false,
            Left = 16, Top = 72, Width = 608, Height = 332,
            BackColor = Color.FromArgb(248, 249, 252),
            ForeColor = Color.FromArgb(30, 32, 52),
            Font = new Font("Consolas", 9f),
            Text = detay,
            BorderStyle = BorderStyle.FixedSingle
        };
        Controls.Add(txt);

        var lblYol = new Label
        {
            Text = "Ayrıca: %ProgramData%\\PriroTro\\hata.log",
            Left = 18, Top = 420, Width = 360, Height = 20,
            ForeColor = Color.FromArgb(150, 156, 178),
            Font = new Font("Segoe UI", 8f)
        };
        Controls.Add(lblYol);

        var btnKopyala = new Button
        {
            Text = "Kopyala",
            Left = 392, Top = 414, Width = 120, Height = 34,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(91, 84, 232),
            ForeColor = Color.White,
            Font = new Font("Segoe UI Semibold", 9.5f, FontStyle.Bold),
            Cursor = Cursors.Hand
        };
        btnKopyala.FlatAppearance.BorderSize = 0;
        // The lambda captures detay itself rather than the text box, so the full report is copied
        // even if the user has selected only part of it.
        btnKopyala.Click += (_, _) =>
        {
            try
            {
                // Clipboard.SetText throws on an empty string or when the calling thread is not
                // STA, and the catch turns either case into the "Kopyalanamadı" button text.
                Clipboard.SetText(detay);
                btnKopyala.Text = "Kopyalandı ✓";
            }
            catch { btnKopyala.Text = "Kopyalanamadı"; }
        };
        Controls.Add(btnKopyala);

        var btnKapat = new Button
        {
            Text = "Kapat",
            Left = 520, Top = 414, Width = 104, Height = 34,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(238, 240, 248),
            ForeColor = Color.FromArgb(54, 58, 84),
            Font = new Font("Segoe UI Semibold", 9.5f, FontStyle.Bold),
            Cursor = Cursors.Hand
        };
        btnKapat.FlatAppearance.BorderSize = 0;
        // Close ends the ShowDialog call in Goster, which then disposes the form.
        btnKapat.Click += (_, _) => Close();
        Controls.Add(btnKapat);
    }
}
