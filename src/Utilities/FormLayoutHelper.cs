/*
 * Sizes WinForms controls for the display DPI. Values designed at 96 DPI are multiplied by the
 * desktop device context's DPI divided by 96, and results are rounded up. The button and panel
 * builders use that scaling for padding, margins and minimum width. ApplyDpiDefaults puts a form
 * on WinForms' own DPI auto-scaling.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SkywarnIlnLogger.Utilities;

internal static class FormLayoutHelper
{
    /// <summary>
    /// Scales a logical-pixel value (designed at 96 DPI) to the current monitor DPI.
    /// </summary>
    public static int ScalePixels(int logicalPixels)
    {
        // Zero and negative values are returned unchanged, without creating a Graphics.
        if (logicalPixels <= 0)
        {
            return logicalPixels;
        }

        // IntPtr.Zero gives a Graphics for the desktop device context. A new one is made and
        // disposed on each call, so ScalePadding makes four.
        using var graphics = Graphics.FromHwnd(IntPtr.Zero);
        var scale = graphics.DpiX / 96f;
        // Example: 8 at 144 DPI is 8 × 1.5 = 12; 5 at 120 DPI is 6.25, rounded up to 7.
        return (int)Math.Ceiling(logicalPixels * scale);
    }

    public static Size ScaleSize(Size logicalSize) =>
        new(ScalePixels(logicalSize.Width), ScalePixels(logicalSize.Height));

    public static Padding ScalePadding(Padding logicalPadding) => new(
        ScalePixels(logicalPadding.Left),
        ScalePixels(logicalPadding.Top),
        ScalePixels(logicalPadding.Right),
        ScalePixels(logicalPadding.Bottom));

    public static void ApplyDpiDefaults(Form form)
    {
        // With a 96 DPI base, WinForms scales the form by the current DPI divided by 96 when it
        // lays out.
        form.AutoScaleDimensions = new SizeF(96F, 96F);
        form.AutoScaleMode = AutoScaleMode.Dpi;
    }

    public static Button CreateActionButton(
        string text,
        int minimumWidth = 0,
        DialogResult dialogResult = DialogResult.None)
    {
        // A minimumWidth of zero or less sets no minimum. A height of 0 in MinimumSize leaves the
        // height unconstrained. The right margin spaces neighbouring buttons.
        return new Button
        {
            Text = text,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            MinimumSize = minimumWidth > 0 ? new Size(ScalePixels(minimumWidth), 0) : Size.Empty,
            Padding = ScalePadding(new Padding(8, 4, 8, 4)),
            FlatStyle = FlatStyle.System,
            DialogResult = dialogResult,
            Margin = ScalePadding(new Padding(0, 0, 8, 0))
        };
    }

    public static FlowLayoutPanel CreateRightAlignedButtonPanel(params Control[] controls)
    {
        // RightToLeft flow places the first control at the far right, so for (ok, cancel) OK is
        // rightmost. WrapContents false keeps every button on one row.
        var panel = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.RightToLeft,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = false,
            Margin = new Padding(0),
            Padding = new Padding(0)
        };
        panel.Controls.AddRange(controls);
        return panel;
    }
}
