/*
 * Shows a borderless, topmost window with a gradient background and two labels, then closes
 * itself. The 1.8-second timer starts when the form is first shown, and its first tick closes the
 * window.
 */
using System.Drawing.Drawing2D;

namespace PriroTro;

/// <summary>Açılış ekranı: ajanın adını kısa bir süre gösterip kendiliğinden kapanır.</summary>
public class SplashForm : Form
{
    private static readonly Color Brand  = Color.FromArgb(91, 84, 232);
    private static readonly Color Brand2 = Color.FromArgb(139, 124, 240);

    private readonly System.Windows.Forms.Timer _zamanlayici = new() { Interval = 1800 };

    public SplashForm()
    {
        FormBorderStyle = FormBorderStyle.None;
        StartPosition   = FormStartPosition.CenterScreen;
        ClientSize      = new Size(420, 180);
        ShowInTaskbar   = false;
        TopMost         = true;

        Paint += (_, e) =>
        {
            using var br = new LinearGradientBrush(ClientRectangle, Brand, Brand2, 20f);
            e.Graphics.FillRectangle(br, ClientRectangle);
        };
        Controls.Add(new Label
        {
            Text = "Evvavo Intelligence Agent", Left = 24, Top = 52, Width = 372, Height = 34, AutoSize = false,
            ForeColor = Color.White, Font = new Font("Segoe UI", 17, FontStyle.Bold), BackColor = Color.Transparent
        });
        Controls.Add(new Label
        {
            Text = "PriroTro başlatılıyor…", Left = 26, Top = 94, Width = 370, Height = 22, AutoSize = false,
            ForeColor = Color.FromArgb(220, 218, 252), Font = new Font("Segoe UI", 10), BackColor = Color.Transparent
        });

        // Stopping before Close keeps a later tick from calling Close again while the form is
        // shutting down.
        _zamanlayici.Tick += (_, _) => { _zamanlayici.Stop(); Close(); };
        Shown += (_, _) => _zamanlayici.Start();
    }

    protected override void Dispose(bool disposing)
    {
        // The timer is not a child control, so it is released here along with the form.
        if (disposing) _zamanlayici.Dispose();
        base.Dispose(disposing);
    }
}
