/*
 * Paints a non-interactive orange warning badge: a gradient rounded shape with a light border and
 * a white exclamation mark centered over it. It reports itself to accessibility tools as a graphic
 * with a fixed name, and has no focus or input handling of its own.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace VelnoBex.Launcher.Controls;

public sealed class WarningGlyph : Control
{
    public WarningGlyph()
    {
        SetStyle(
            ControlStyles.OptimizedDoubleBuffer
                | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.SupportsTransparentBackColor
                | ControlStyles.UserPaint,
            true);
        BackColor = Color.Transparent;
        AccessibleRole = AccessibleRole.Graphic;
        AccessibleName = "Aviso";
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // Inset 2 pixels so the anti-aliased border stays inside the control. Half the inset width
        // is passed as the corner value, so a 32-pixel control gives 14.
        var bounds = Rectangle.Inflate(ClientRectangle, -2, -2);
        using var path = CommandPanel.RoundedRectangle(bounds, bounds.Width / 2);
        using var brush = new LinearGradientBrush(
            bounds,
            Color.FromArgb(250, 174, 55),
            Color.FromArgb(224, 112, 28),
            LinearGradientMode.Vertical);
        using var border = new Pen(Color.FromArgb(255, 222, 160), 1f);
        e.Graphics.FillPath(brush, path);
        e.Graphics.DrawPath(border, path);

        using var font = new Font("Bahnschrift SemiBold", 15f, FontStyle.Bold);
        // The mark is centered on the full client area rather than the inset bounds; both share
        // the same center.
        TextRenderer.DrawText(
            e.Graphics,
            "!",
            font,
            ClientRectangle,
            Color.White,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
    }
}
