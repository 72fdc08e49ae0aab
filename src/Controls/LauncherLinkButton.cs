/*
 * Paints a rounded link button with an icon, an optional label and a trailing arrow. It can
 * animate either a multi-frame icon image or a light that runs around its border. One Stopwatch,
 * started at construction, is the time base for both animations. A 33 ms timer only triggers
 * repaints, and it runs only while the control is visible and something animates. The IconImage
 * setter reads per-frame delays once, and OnPaint picks the current frame from elapsed time.
 * Without an image, a vector icon chosen by LinkIcon is drawn, and an empty Text gives a compact,
 * icon-only button.
 */
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace VelnoBex.Launcher.Controls;

public sealed class LauncherLinkButton : Control
{
    /// <summary>
    /// Its Tick only invalidates. All animation state is computed in OnPaint from _animationClock,
    /// so late ticks skip frames rather than slow the animation.
    /// </summary>
    private readonly System.Windows.Forms.Timer _animationTimer = new() { Interval = 33 };
    private readonly Stopwatch _animationClock = Stopwatch.StartNew();
    private bool _hovered;
    private bool _pressed;
    /// <summary>
    /// Per-frame display time in milliseconds. It is empty for null or non-animated images, and
    /// more than one entry turns the frame animation on.
    /// </summary>
    private int[] _frameDurations = Array.Empty<int>();
    /// <summary>
    /// The control keeps a reference but never disposes it, so the image stays owned by whoever
    /// assigned it.
    /// </summary>
    private Image? _iconImage;

    public Color AccentColor { get; init; } = Color.FromArgb(229, 154, 58);
    public LauncherLinkIcon LinkIcon { get; init; }
    public bool LightSweep { get; init; }
    public Image? IconImage
    {
        get => _iconImage;
        set
        {
            _iconImage = value;
            _frameDurations = Array.Empty<int>();
            // Only images that expose the time frame dimension get frame timings. Any other image,
            // or null, leaves the array empty.
            if (value?.FrameDimensionsList.Contains(FrameDimension.Time.Guid) == true)
            {
                var frameCount = value.GetFrameCount(FrameDimension.Time);
                // If the property is absent or too short, the frames without bytes fall back to
                // 100 ms below.
                var delays = value.GetPropertyItem(0x5100)?.Value ?? Array.Empty<byte>();
                // Each frame reads a 32-bit value at byte offset index * 4, multiplies it by 10
                // and clamps it to at least 20 ms. A stored 5 gives 50 ms, a stored 0 or 1 gives
                // 20 ms, and a frame with no bytes left gives 100 ms.
                _frameDurations = Enumerable.Range(0, frameCount)
                    .Select(index => delays.Length >= (index + 1) * 4
                        ? Math.Max(BitConverter.ToInt32(delays, index * 4) * 10, 20)
                        : 100)
                    .ToArray();
            }

            // Recomputed here because a new image can turn the frame animation on or off.
            UpdateAnimationTimer();
            Invalidate();
        }
    }

    public LauncherLinkButton()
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
        AccessibleRole = AccessibleRole.Link;
        _animationTimer.Tick += (_, _) => Invalidate();
    }

    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        UpdateAnimationTimer();
    }

    private void UpdateAnimationTimer()
    {
        // Hidden buttons and static ones don't tick. LightSweep alone is enough to keep the timer
        // running while visible.
        _animationTimer.Enabled = Visible && (LightSweep || _frameDurations.Length > 1);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Only the timer is released here; the icon image is left to its owner.
            _animationTimer.Dispose();
        }

        base.Dispose(disposing);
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
        // Clearing the press on leave keeps the pressed tint from sticking when the mouse is
        // released outside the button.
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
        // Only the left button presses. Taking focus here makes the accent border and focus ring
        // follow the click.
        if (e.Button == MouseButtons.Left)
        {
            _pressed = true;
            Focus();
            Invalidate();
        }

        base.OnMouseDown(e);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        // Cleared on any button release, so a left-button press always ends on the next mouse up.
        _pressed = false;
        Invalidate();
        base.OnMouseUp(e);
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

    protected override void OnTextChanged(EventArgs e)
    {
        // Repaints because both the label and whether the button is compact come from Text.
        base.OnTextChanged(e);
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        var bounds = new Rectangle(0, 0, Width - 1, Height - 1);
        using var path = CommandPanel.RoundedRectangle(bounds, 10);
        // Pressed wins over hovered, and both use the accent color at different alpha (120 and
        // 72). The idle state is a fixed dark fill.
        var fill = _pressed
            ? Color.FromArgb(120, AccentColor)
            : _hovered
                ? Color.FromArgb(72, AccentColor)
                : Color.FromArgb(145, 18, 34, 47);
        var border = _hovered || Focused
            ? Color.FromArgb(225, AccentColor)
            : Color.FromArgb(90, 132, 153, 170);

        using var brush = new SolidBrush(fill);
        using var pen = new Pen(border, _hovered ? 1.4f : 1f);
        e.Graphics.FillPath(brush, path);
        e.Graphics.DrawPath(pen, path);
        // The sweep is painted over the fill and border but under the icon and label.
        if (LightSweep)
        {
            DrawLightSweep(e.Graphics, bounds);
        }

        // With empty Text the icon is centered, and the label, arrow and focus ring are skipped.
        // On a 40 by 40 button the 23-pixel icon sits at (8, 8).
        var compact = string.IsNullOrEmpty(Text);
        var iconBounds = compact
            ? new Rectangle((Width - 23) / 2, (Height - 23) / 2, 23, 23)
            : new Rectangle(12, 10, 23, 23);
        if (IconImage is not null)
        {
            if (_frameDurations.Length > 1)
            {
                // Finds the position within one loop of all frames. With durations 100, 50 and 100
                // the loop is 250 ms, so at 1170 ms elapsed loopElapsed is 170.
                var loopElapsed = Math.Max(_animationClock.ElapsedMilliseconds % _frameDurations.Sum(), 0L);
                var activeFrame = 0;
                // Walks forward, subtracting each frame's time. 170 passes frame 0 leaving 70, 70
                // passes frame 1 leaving 20, and frame 2 is chosen. The last frame is never
                // passed, so leftover time can't run past the end.
                while (activeFrame < _frameDurations.Length - 1 && loopElapsed >= _frameDurations[activeFrame])
                {
                    loopElapsed -= _frameDurations[activeFrame++];
                }

                IconImage.SelectActiveFrame(FrameDimension.Time, activeFrame);
            }

            // Fits the image into the 23 by 23 icon box while keeping its aspect ratio. A 46 by 32
            // image scales by min(0.5, 0.72) = 0.5 to 23 by 16, and is offset 3.5 pixels down to
            // center it.
            var imageScale = Math.Min((float)iconBounds.Width / IconImage.Width, (float)iconBounds.Height / IconImage.Height);
            var imageWidth = IconImage.Width * imageScale;
            var imageHeight = IconImage.Height * imageScale;
            e.Graphics.DrawImage(
                IconImage,
                iconBounds.X + ((iconBounds.Width - imageWidth) / 2f),
                iconBounds.Y + ((iconBounds.Height - imageHeight) / 2f),
                imageWidth,
                imageHeight);
        }
        else
        {
            DrawIcon(e.Graphics, iconBounds, _hovered ? Color.White : AccentColor);
        }

        // The label starts at x 43, just past the icon, and stops 25 pixels short of the right
        // edge to leave room for the arrow at Width - 28.
        var labelBounds = new Rectangle(43, 0, Width - 68, Height);
        if (compact)
        {
            return;
        }

        TextRenderer.DrawText(
            e.Graphics,
            Text,
            Font,
            labelBounds,
            _hovered ? Color.White : Color.FromArgb(224, 232, 238),
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);

        using var arrowFont = new Font("Segoe UI", 14f);
        TextRenderer.DrawText(
            e.Graphics,
            "›",
            arrowFont,
            new Rectangle(Width - 28, 0, 18, Height),
            _hovered ? Color.White : Color.FromArgb(130, 158, 178, 193),
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);

        // Drawn whenever the button has focus, 3 pixels inside the border. Compact buttons return
        // earlier and never reach it.
        if (Focused)
        {
            var focusBounds = Rectangle.Inflate(bounds, -3, -3);
            using var focusPath = CommandPanel.RoundedRectangle(focusBounds, 8);
            using var focusPen = new Pen(Color.FromArgb(205, Color.White), 1f)
            {
                DashStyle = DashStyle.Dot
            };
            e.Graphics.DrawPath(focusPen, focusPath);
        }
    }

    /// <summary>
    /// Draws the LinkIcon glyph with round-capped strokes laid out for the 23-pixel icon box.
    /// Values without a case draw nothing.
    /// </summary>
    private void DrawIcon(Graphics graphics, Rectangle bounds, Color color)
    {
        using var pen = new Pen(color, 1.8f)
        {
            StartCap = LineCap.Round,
            EndCap = LineCap.Round
        };
        using var fill = new SolidBrush(color);

        switch (LinkIcon)
        {
            case LauncherLinkIcon.Coins:
                graphics.DrawEllipse(pen, bounds.X + 3, bounds.Y + 2, 17, 17);
                graphics.DrawEllipse(pen, bounds.X + 6, bounds.Y + 5, 11, 11);
                graphics.DrawLine(pen, bounds.X + 8, bounds.Bottom - 2, bounds.X + 17, bounds.Bottom - 2);
                break;
            case LauncherLinkIcon.Discord:
                using (var path = new GraphicsPath())
                {
                    path.AddBezier(bounds.X + 3, bounds.Y + 17, bounds.X + 4, bounds.Y + 7, bounds.X + 7, bounds.Y + 5, bounds.X + 11, bounds.Y + 5);
                    path.AddBezier(bounds.X + 11, bounds.Y + 5, bounds.X + 14, bounds.Y + 4, bounds.X + 18, bounds.Y + 5, bounds.X + 20, bounds.Y + 17);
                    path.AddBezier(bounds.X + 20, bounds.Y + 17, bounds.X + 16, bounds.Y + 20, bounds.X + 7, bounds.Y + 20, bounds.X + 3, bounds.Y + 17);
                    graphics.DrawPath(pen, path);
                }
                graphics.FillEllipse(fill, bounds.X + 8, bounds.Y + 11, 3, 4);
                graphics.FillEllipse(fill, bounds.X + 14, bounds.Y + 11, 3, 4);
                break;
            case LauncherLinkIcon.News:
                graphics.DrawArc(pen, bounds.X + 6, bounds.Y + 3, 12, 12, 190, 160);
                graphics.DrawLine(pen, bounds.X + 6, bounds.Y + 10, bounds.X + 4, bounds.Y + 18);
                graphics.DrawLine(pen, bounds.X + 18, bounds.Y + 10, bounds.X + 20, bounds.Y + 18);
                graphics.DrawLine(pen, bounds.X + 4, bounds.Y + 18, bounds.X + 20, bounds.Y + 18);
                graphics.DrawArc(pen, bounds.X + 9, bounds.Y + 17, 6, 4, 0, 180);
                break;
        }
    }

    private void DrawLightSweep(Graphics graphics, Rectangle bounds)
    {
        using var path = CommandPanel.RoundedRectangle(Rectangle.Inflate(bounds, -1, -1), 9);
        // Flattening turns the curved corners into short straight segments. Both loops below can
        // then measure and walk the outline as straight lines.
        path.Flatten(null, 0.5f);
        var points = path.PathPoints;
        var perimeter = 0f;
        // The index wrap-around adds the closing edge from the last point back to the first, so
        // perimeter is the full loop length.
        for (var index = 0; index < points.Length; index++)
        {
            var next = points[(index + 1) % points.Length];
            perimeter += (float)Math.Sqrt(
                Math.Pow(next.X - points[index].X, 2f) +
                Math.Pow(next.Y - points[index].Y, 2f));
        }

        // The head of the light goes once around the outline every 3.6 seconds. On a 400-pixel
        // perimeter, 900 ms elapsed puts it 100 pixels along the path.
        var progress = (_animationClock.ElapsedMilliseconds % 3600L) / 3600f * perimeter;
        var distance = 0f;
        for (var index = 0; index < points.Length; index++)
        {
            var start = points[index];
            var end = points[(index + 1) % points.Length];
            var length = (float)Math.Sqrt(
                Math.Pow(end.X - start.X, 2f) +
                Math.Pow(end.Y - start.Y, 2f));
            // Each edge is cut into pieces of at most 3 pixels, so brightness can fade along long
            // straight sides. A 10-pixel edge becomes 4 pieces of 2.5.
            var segments = Math.Max(1, (int)Math.Ceiling(length / 3f));

            for (var segment = 0; segment < segments; segment++)
            {
                var segmentCenter = distance + (length * (segment + 0.5f) / segments);
                // This is how far the piece trails the head, wrapped into 0 to perimeter; adding
                // perimeter keeps the value positive before the modulo. With the head at 100 on a
                // 400 perimeter, a piece centered at 60 has delta 40, and one at 150 has delta 350
                // and is skipped.
                var delta = (progress - segmentCenter + perimeter) % perimeter;
                if (delta > 80f)
                {
                    continue;
                }

                // Brightness falls linearly over the 80-pixel tail. A delta of 40 gives 0.5, so
                // the glow alpha is 32 and the core alpha is 127.
                var intensity = 1f - delta / 80f;
                var from = new PointF(
                    start.X + ((end.X - start.X) * segment / segments),
                    start.Y + ((end.Y - start.Y) * segment / segments));
                var to = new PointF(
                    start.X + ((end.X - start.X) * (segment + 1) / segments),
                    start.Y + ((end.Y - start.Y) * (segment + 1) / segments));
                // A wide translucent accent stroke under a thin warm core forms the glow. Both
                // pens are made per piece because their alpha changes.
                using var glow = new Pen(Color.FromArgb((int)(65 * intensity), AccentColor), 5f);
                using var core = new Pen(Color.FromArgb((int)(255 * intensity), 255, 225, 163), 1.6f);
                graphics.DrawLine(glow, from, to);
                graphics.DrawLine(core, from, to);
            }

            // Accumulates the start distance of the next edge, measured the same way as progress.
            distance += length;
        }
    }
}
