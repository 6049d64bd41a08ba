using System.Drawing.Drawing2D;

namespace NorveRio.Pos.Desktop;

public sealed class AboutForm : Form
{
    private const int LogoSize = 72;

    private readonly Image? _logo;
    private readonly string _version;

    public AboutForm(string version)
    {
        _version = version;
        // Null when the logo is missing or unreadable. Painting then skips the image but keeps its
        // space.
        _logo = AppAssets.TryLoadLogo();

        Text = "About NorveRio POS";
        ClientSize = new Size(340, 280);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        BackColor = System.Drawing.Color.White;
        // Cuts flicker, since every repaint redraws all of the content.
        DoubleBuffered = true;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);

        var graphics = e.Graphics;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

        var width = ClientSize.Width;
        // Running top offset. Each block advances it by the height it used.
        var y = 46;

        if (_logo is not null)
        {
            // Centred across the width: with the 340-pixel client area, (340 - 72) / 2 = 134.
            graphics.DrawImage(_logo, (width - LogoSize) / 2, y, LogoSize, LogoSize);
        }
        // Advanced even without a logo, so the text stays where it is: 46 + 72 + 18 puts the title
        // at 136.
        y += LogoSize + 18;

        using var centred = new StringFormat { Alignment = StringAlignment.Center };

        // Font sizes here are in pixels, not points.
        using (var title = new Font("Segoe UI", 20F, System.Drawing.FontStyle.Bold, GraphicsUnit.Pixel))
        using (var ink = new SolidBrush(System.Drawing.Color.FromArgb(26, 26, 46)))
        {
            graphics.DrawString("NorveRio POS", title, ink, new RectangleF(0, y, width, 26), centred);
        }
        y += 26;

        using (var version = new Font("Segoe UI", 12F, System.Drawing.FontStyle.Regular, GraphicsUnit.Pixel))
        using (var muted = new SolidBrush(System.Drawing.Color.FromArgb(107, 114, 128)))
        {
            graphics.DrawString(_version, version, muted, new RectangleF(0, y, width, 18), centred);
        }

        using var small = new Font("Segoe UI", 11F, System.Drawing.FontStyle.Regular, GraphicsUnit.Pixel);
        using var faint = new SolidBrush(System.Drawing.Color.FromArgb(156, 163, 175));
        // Placed from the bottom edge, 44 pixels up, rather than from y.
        graphics.DrawString(
            $"© {DateTime.Now.Year} NorveRio Software AS",
            small,
            faint,
            new RectangleF(0, ClientSize.Height - 44, width, 16),
            centred);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _logo?.Dispose();
        }

        base.Dispose(disposing);
    }
}
