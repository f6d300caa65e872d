using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using SkywarnIlnLogger.Utilities;

namespace SkywarnIlnLogger;

/// <summary>
/// Borderless, always-on-top splash showing the embedded splash image
/// with a version stamp at bottom-right.
/// </summary>
internal sealed class SplashForm : Form
{
    private readonly string _versionText;

    public SplashForm()
    {
        FormLayoutHelper.ApplyDpiDefaults(this);
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(900, 600);
        ShowInTaskbar = false;
        TopMost = true;
        DoubleBuffered = true;

        var asm = Assembly.GetExecutingAssembly();
        // Falls back from the informational version to the assembly version, then to "1.0.0".
        var infoVersion = asm
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? asm.GetName().Version?.ToString() ?? "1.0.0";
        // Keeps only the part before '+', so "1.4.2+abc123" shows as "Version 1.4.2".
        _versionText = "Version " + infoVersion.Split('+')[0];

        // The name must match the embedded resource's full manifest name. If it is absent, the
        // stream is null and the splash shows with no image. The stream stays open for as long as
        // the image it backs.
        var stream = asm.GetManifestResourceStream("SkywarnIlnLogger.SkywarnConsoleSplash.png");
        if (stream is not null)
        {
            BackgroundImage = Image.FromStream(stream);
            BackgroundImageLayout = ImageLayout.Stretch;
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);

        using var stampFont = new Font("Segoe UI", 13f, FontStyle.Regular, GraphicsUnit.Point);
        using var stampBrush = new SolidBrush(Color.FromArgb(210, 210, 210));
        var stampSize = e.Graphics.MeasureString(_versionText, stampFont);
        // Measured from the text size so the stamp stays 28 px from the right edge and 22 px from
        // the bottom whatever the version length.
        float stampX = ClientSize.Width - stampSize.Width - 28;
        float stampY = ClientSize.Height - stampSize.Height - 22;
        e.Graphics.DrawString(_versionText, stampFont, stampBrush, stampX, stampY);
    }
}
