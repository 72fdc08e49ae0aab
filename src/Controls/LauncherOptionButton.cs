/*
 * Paints a rounded push button with a vertical gradient, plus an optional vector icon and a label.
 * The gradient colors depend on whether the button is primary and on its pressed and hovered
 * state. Mouse, keyboard and focus events only update that state and repaint. When disabled, mouse
 * presses and Enter or Space are ignored, the label dims and the focus ring is hidden. With no
 * icon the label is centered; with one, the label starts after the icon and is cut with an
 * ellipsis.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace VelnoBex.Launcher.Controls;

public sealed class LauncherOptionButton : Control
{
    private bool _hovered;
    private bool _pressed;

    /// <summary>
    /// Used for a secondary button's border and icon. A primary button draws its icon in white and
    /// never uses this color.
    /// </summary>
    public Color AccentColor { get; init; } = Color.FromArgb(229, 154, 58);
    public LauncherOptionIcon OptionIcon { get; init; }
    /// <summary>
    /// Init-only. It selects the orange gradient and fixed light border instead of the dark
    /// gradient.
    /// </summary>
    public bool IsPrimary { get; init; }

    public LauncherOptionButton()
    {
        SetStyle(
            ControlStyles.OptimizedDoubleBuffer
                | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.SupportsTransparentBackColor
                | ControlStyles.Selectable
                | ControlStyles.StandardClick
                | ControlStyles.ResizeRedraw
                | ControlStyles.UserPaint,
            true);
        BackColor = Color.Transparent;
        Cursor = Cursors.Hand;
        TabStop = true;
        AccessibleRole = AccessibleRole.PushButton;
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        _hovered = true;
        Invalidate();
        base.OnMouseEnter(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        _hovered = false;
        // Dropping the press on leave keeps the darker pressed gradient from sticking if the mouse
        // is released elsewhere.
        _pressed = false;
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnGotFocus(EventArgs e)
    {
        Invalidate();
        base.OnGotFocus(e);
    }

    protected override void OnLostFocus(EventArgs e)
    {
        Invalidate();
        base.OnLostFocus(e);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        // A disabled button never enters the pressed state or takes focus from a click.
        if (e.Button == MouseButtons.Left && Enabled)
        {
            _pressed = true;
            Focus();
            Invalidate();
        }

        base.OnMouseDown(e);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        _pressed = false;
        Invalidate();
        base.OnMouseUp(e);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // The pattern applies to KeyCode alone, so this reads as Enabled and either Enter or
        // Space.
        if (Enabled && e.KeyCode is Keys.Enter or Keys.Space)
        {
            OnClick(EventArgs.Empty);
            e.Handled = true;
        }

        base.OnKeyDown(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        var bounds = new Rectangle(0, 0, Width - 1, Height - 1);
        using var path = CommandPanel.RoundedRectangle(bounds, 10);
        // Chosen by IsPrimary first, then pressed over hovered over idle. A pressed primary button
        // gets the darkest top color.
        var topFill = IsPrimary
            ? _pressed
                ? Color.FromArgb(178, 86, 22)
                : _hovered
                    ? Color.FromArgb(240, 143, 43)
                    : Color.FromArgb(218, 112, 30)
            : _pressed
                ? Color.FromArgb(39, 61, 77)
                : _hovered
                    ? Color.FromArgb(29, 50, 66)
                    : Color.FromArgb(15, 31, 44);
        var bottomFill = IsPrimary
            ? _pressed
                ? Color.FromArgb(214, 125, 37)
                : _hovered
                    ? Color.FromArgb(255, 196, 96)
                    : Color.FromArgb(238, 154, 58)
            : _pressed
                ? Color.FromArgb(29, 49, 64)
                : _hovered
                    ? Color.FromArgb(20, 40, 55)
                    : Color.FromArgb(11, 24, 36);
        // A primary button's border is the same in every state. A secondary one switches to the
        // accent color when hovered or focused.
        var border = IsPrimary
            ? Color.FromArgb(245, 211, 148)
            : _hovered || Focused
                ? Color.FromArgb(220, AccentColor)
                : Color.FromArgb(120, 83, 112, 132);

        using var brush = new LinearGradientBrush(bounds, topFill, bottomFill, LinearGradientMode.Vertical);
        // The border is 1.4 pixels wide while hovered, whether or not the button is primary.
        using var pen = new Pen(border, _hovered ? 1.4f : 1f);
        e.Graphics.FillPath(brush, path);
        e.Graphics.DrawPath(pen, path);

        // Without an icon the label box starts at x 12 and is Width - 24 wide. With an icon it
        // starts at 44, right of the 20-pixel icon at x 15.
        var contentX = 12;
        if (OptionIcon != LauncherOptionIcon.None)
        {
            // Vertically centered: on a 40-pixel button the icon box runs from y 10 to 30.
            var iconBounds = new Rectangle(15, (Height - 20) / 2, 20, 20);
            DrawOptionIcon(e.Graphics, iconBounds, IsPrimary ? Color.White : AccentColor);
            contentX = 44;
        }

        TextRenderer.DrawText(
            e.Graphics,
            Text,
            Font,
            new Rectangle(contentX, 0, Width - contentX - 12, Height),
            Enabled ? Color.White : Color.FromArgb(160, 180, 194),
            OptionIcon == LauncherOptionIcon.None
                ? TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine
                : TextFormatFlags.Left
                    | TextFormatFlags.VerticalCenter
                    | TextFormatFlags.SingleLine
                    | TextFormatFlags.EndEllipsis);

        // The focus ring sits 4 pixels inside the border and is hidden when the button is
        // disabled, even if it holds focus.
        if (Focused && Enabled)
        {
            var focusBounds = Rectangle.Inflate(bounds, -4, -4);
            using var focusPath = CommandPanel.RoundedRectangle(focusBounds, 7);
            using var focusPen = new Pen(Color.FromArgb(205, Color.White), 1f)
            {
                DashStyle = DashStyle.Dot
            };
            e.Graphics.DrawPath(focusPen, focusPath);
        }
    }

    /// <summary>
    /// Draws the OptionIcon glyph in a 20-pixel box with round caps and joins. None, and any value
    /// without a case, draw nothing.
    /// </summary>
    private void DrawOptionIcon(Graphics graphics, Rectangle bounds, Color color)
    {
        using var pen = new Pen(color, 1.7f)
        {
            StartCap = LineCap.Round,
            EndCap = LineCap.Round,
            LineJoin = LineJoin.Round
        };

        switch (OptionIcon)
        {
            case LauncherOptionIcon.Folder:
                using (var path = new GraphicsPath())
                {
                    path.AddPolygon(new[]
                    {
                        new Point(bounds.Left + 1, bounds.Top + 5),
                        new Point(bounds.Left + 8, bounds.Top + 5),
                        new Point(bounds.Left + 11, bounds.Top + 8),
                        new Point(bounds.Right - 1, bounds.Top + 8),
                        new Point(bounds.Right - 2, bounds.Bottom - 2),
                        new Point(bounds.Left + 2, bounds.Bottom - 2)
                    });
                    graphics.DrawPath(pen, path);
                }

                break;
            case LauncherOptionIcon.Repair:
                // A 280-degree arc starting at 35 degrees leaves a gap on the right side. The two
                // short lines form a corner at the top right, and the last line runs diagonally to
                // the bottom-right corner.
                graphics.DrawArc(pen, bounds.Left + 2, bounds.Top + 2, 12, 12, 35, 280);
                graphics.DrawLine(pen, bounds.Left + 12, bounds.Top + 2, bounds.Left + 16, bounds.Top + 2);
                graphics.DrawLine(pen, bounds.Left + 16, bounds.Top + 2, bounds.Left + 16, bounds.Top + 6);
                graphics.DrawLine(pen, bounds.Left + 11, bounds.Top + 13, bounds.Right - 2, bounds.Bottom - 2);
                break;
        }
    }
}
