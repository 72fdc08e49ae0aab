/*
 * Draws a clickable news card: a rounded dark gradient body, an amber rail on the left, a fixed
 * header label, the date at the top right, a one-line title and, on tall enough cards, a wrapped
 * summary. The three text properties are read only while painting, so a caller that changes them
 * must call Invalidate to see the change. Hover and focus changes only trigger a repaint. Enter or
 * Space raise the same Click as the mouse. The control starts hidden, so the owner has to set
 * Visible once it has content.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace VelnoBex.Launcher.Controls;

public sealed class LatestNewsCard : Control
{
    /// <summary>
    /// Set on mouse enter and cleared on mouse leave. OnPaint uses it to pick the brighter
    /// gradient, the amber border and the white chevron.
    /// </summary>
    private bool _hovered;

    public string NewsTitle { get; set; } = string.Empty;
    public string NewsDate { get; set; } = string.Empty;
    public string Summary { get; set; } = string.Empty;

    public LatestNewsCard()
    {
        // Double buffering with all painting in WM_PAINT avoids flicker. Selectable plus TabStop
        // lets the card take keyboard focus. ResizeRedraw repaints the whole card on resize,
        // because every layout coordinate depends on Width and Height.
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
        AccessibleRole = AccessibleRole.Link;
        // Starts hidden, and nothing in this class shows it again.
        Visible = false;
    }

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);

        // The clip region is skipped for cards 24 pixels or smaller in either direction, where a
        // 12-pixel corner radius would not fit.
        if (Width > 24 && Height > 24)
        {
            using var path = CommandPanel.RoundedRectangle(new Rectangle(0, 0, Width, Height), 12);
            // The new region is assigned before the old one is disposed, so the control never
            // holds a disposed region.
            var oldRegion = Region;
            Region = new Region(path);
            oldRegion?.Dispose();
        }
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

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Keyboard activation goes through OnClick, so Click handlers run the same way as for a
        // mouse click. Handled stops further processing of these keys.
        if (e.KeyCode is Keys.Enter or Keys.Space)
        {
            OnClick(EventArgs.Empty);
            e.Handled = true;
        }

        base.OnKeyDown(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // One pixel less than the size, so the right and bottom border stroke falls inside the
        // client area.
        var bounds = new Rectangle(0, 0, Width - 1, Height - 1);
        using var path = CommandPanel.RoundedRectangle(bounds, 12);
        var top = _hovered ? Color.FromArgb(241, 15, 34, 49) : Color.FromArgb(228, 8, 22, 34);
        var bottom = _hovered ? Color.FromArgb(236, 22, 45, 59) : Color.FromArgb(220, 13, 31, 45);
        using var brush = new LinearGradientBrush(bounds, top, bottom, LinearGradientMode.Vertical);
        using var border = new Pen(
            _hovered ? Color.FromArgb(230, 229, 154, 58) : Color.FromArgb(125, 87, 124, 148),
            _hovered ? 1.5f : 1f);
        e.Graphics.FillPath(brush, path);
        e.Graphics.DrawPath(border, path);

        using var rail = new SolidBrush(Color.FromArgb(229, 154, 58));
        // The amber rail is 3 pixels wide and inset 14 pixels at top and bottom. On an 86-pixel
        // card it spans y 14 to 72.
        e.Graphics.FillRectangle(rail, 0, 14, 3, Height - 28);

        using var label = new Font("Bahnschrift SemiBold", 8.2f, FontStyle.Bold);
        using var title = new Font("Bahnschrift SemiBold", 10.3f, FontStyle.Bold);
        using var body = new Font("Bahnschrift", 8.6f, FontStyle.Regular);
        TextRenderer.DrawText(
            e.Graphics,
            "Última notícia",
            label,
            new Rectangle(16, 9, 135, 18),
            Color.FromArgb(244, 174, 78),
            TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
        // The date box runs from Width - 105 to Width - 23 and is right-aligned, so a longer date
        // grows leftward toward the header label.
        TextRenderer.DrawText(
            e.Graphics,
            NewsDate,
            label,
            new Rectangle(Width - 105, 9, 82, 18),
            Color.FromArgb(177, 196, 210),
            TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
        // The title stops 32 pixels short of the right edge, clear of the chevron at Width - 30.
        // It is cut with an ellipsis instead of wrapping.
        TextRenderer.DrawText(
            e.Graphics,
            NewsTitle,
            title,
            new Rectangle(16, 28, Width - 48, 22),
            Color.White,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
        // The summary starts at y 51 with height Height - 57, so at the 86-pixel threshold it gets
        // 29 pixels. Shorter cards show only the header and title.
        if (Height >= 86)
        {
            TextRenderer.DrawText(
                e.Graphics,
                Summary,
                body,
                new Rectangle(16, 51, Width - 48, Height - 57),
                Color.FromArgb(207, 221, 231),
                TextFormatFlags.Left | TextFormatFlags.Top | TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis);
        }

        using var chevron = new Font("Segoe UI", 15f);
        TextRenderer.DrawText(
            e.Graphics,
            "›",
            chevron,
            new Rectangle(Width - 30, 30, 18, 30),
            _hovered ? Color.White : Color.FromArgb(165, 190, 207),
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);

        // The dotted ring is drawn 4 pixels inside the border, and only when the system says focus
        // cues should be shown.
        if (Focused && ShowFocusCues)
        {
            var focusBounds = Rectangle.Inflate(bounds, -4, -4);
            using var focusPath = CommandPanel.RoundedRectangle(focusBounds, 9);
            using var focusPen = new Pen(Color.FromArgb(205, Color.White), 1f)
            {
                DashStyle = DashStyle.Dot
            };
            e.Graphics.DrawPath(focusPen, focusPath);
        }
    }
}
