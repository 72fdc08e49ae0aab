using System.Drawing;
using System.Drawing.Drawing2D;

namespace VelnoBex.Launcher.Controls;

/// <summary>
/// Panel that holds the launcher's command buttons, and the rounded outline every control paints.
/// </summary>
public sealed class CommandPanel : Panel
{
    /// <summary>
    /// A closed path whose corners are quarter circles of the given radius.
    /// </summary>
    public static GraphicsPath RoundedRectangle(Rectangle bounds, int radius)
    {
        var diameter = radius * 2;
        var path = new GraphicsPath();
        path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
        path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270, 90);
        path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90);
        path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90, 90);
        path.CloseFigure();
        return path;
    }
}
