/*
 * Paints a window caption button as its Text centered in white. While hovered it also fills the
 * whole rectangle: with a red tint when IsCloseButton is set, and a dark neutral one otherwise.
 * Enter or Space raise Click like a mouse click.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace VelnoBex.Launcher.Controls;

public sealed class LauncherCaptionButton : Control
{
    /// <summary>
    /// Toggled by mouse enter and leave. It is the only state OnPaint reacts to.
    /// </summary>
    private bool _hovered;

    /// <summary>
    /// Init-only, so the close style is fixed when the button is created.
    /// </summary>
    public bool IsCloseButton { get; init; }

    public LauncherCaptionButton()
    {
        // There is no Selectable or ResizeRedraw style here, and OnPaint draws no pressed or focus
        // state.
        SetStyle(
            ControlStyles.OptimizedDoubleBuffer
                | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.SupportsTransparentBackColor
                | ControlStyles.StandardClick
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
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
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
        if (_hovered)
        {
            using var brush = new SolidBrush(IsCloseButton ? Color.FromArgb(215, 172, 45, 50) : Color.FromArgb(185, 28, 43, 56));
            e.Graphics.FillRectangle(brush, ClientRectangle);
        }

        // Uses the control's own Font and Text, so the glyph shown is whatever the caller assigns.
        TextRenderer.DrawText(
            e.Graphics,
            Text,
            Font,
            ClientRectangle,
            Color.White,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }
}
