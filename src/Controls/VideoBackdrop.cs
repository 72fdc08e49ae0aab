/*
 * Plays a muted looping video with WPF's MediaPlayer and turns it into a GDI+ bitmap for a
 * WinForms surface. A WinForms timer started by Open fires about every 42 ms on the UI thread.
 * Each tick draws the current video frame into a WPF render target, copies its pixels into one
 * reused bitmap exposed through Frame, and calls the invalidate callback. A media failure, an
 * opening timeout or a rendering error switches permanently to fallback, after which Frame stays
 * null.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DrawingBitmap = System.Drawing.Bitmap;
using PixelFormat = System.Drawing.Imaging.PixelFormat;

namespace VelnoBex.Launcher.Controls;

internal sealed class VideoBackdrop : IDisposable
{
    private readonly MediaPlayer _player = new() { IsMuted = true };
    private readonly RenderTargetBitmap _target;
    private readonly DrawingVisual _visual = new();
    private readonly DrawingBitmap _frame;
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 42 };
    private readonly Action _invalidate;
    private int _openingTicks;
    private bool _opened;
    private bool _hasFrame;
    private bool _failed;

    public VideoBackdrop(Size size, Action invalidate)
    {
        _invalidate = invalidate;
        _frame = new DrawingBitmap(size.Width, size.Height, PixelFormat.Format32bppPArgb);
        _target = new RenderTargetBitmap(size.Width, size.Height, 96, 96, PixelFormats.Pbgra32);
        // Only media with a video stream counts as opened; audio-only media never renders and ends
        // in fallback after the timeout.
        _player.MediaOpened += (_, _) => _opened = _player.HasVideo;
        // Restarts from zero to loop the video, but not once fallback has begun.
        _player.MediaEnded += (_, _) => { if (!_failed) { _player.Position = TimeSpan.Zero; _player.Play(); } };
        _player.MediaFailed += (_, _) => UseFallback();
        _timer.Tick += (_, _) => RenderFrame();
    }

    /// <summary>
    /// Returns the same bitmap instance each time, overwritten on every tick.
    /// </summary>
    public Image? Frame => _hasFrame ? _frame : null;

    public void Open(Uri source)
    {
        _player.Open(source);
        _player.Play();
        _timer.Start();
    }

    private void RenderFrame()
    {
        // Waits until the media has opened and playback has moved past zero before drawing the
        // first frame. 120 ticks at 42 ms is about 5 seconds.
        if (!_opened || (!_hasFrame && _player.Position == TimeSpan.Zero))
        {
            if (++_openingTicks >= 120) UseFallback();
            return;
        }

        try
        {
            // Cover scaling fills the frame and crops the overflow. For an 800x600 frame and
            // 1920x1080 video, scale is max(0.417, 0.556) = 0.556, giving 1067x600 drawn at x =
            // -133, so the sides are cut.
            var scale = Math.Max(_frame.Width / (double)_player.NaturalVideoWidth, _frame.Height / (double)_player.NaturalVideoHeight);
            var width = _player.NaturalVideoWidth * scale;
            var height = _player.NaturalVideoHeight * scale;
            using (var context = _visual.RenderOpen()) context.DrawVideo(_player, new System.Windows.Rect((_frame.Width - width) / 2, (_frame.Height - height) / 2, width, height));
            // Clearing keeps the previous frame from showing through transparent areas of the new
            // one.
            _target.Clear();
            _target.Render(_visual);
            // Pbgra32 and Format32bppPArgb share a premultiplied BGRA byte layout, so a raw copy
            // works. Int32Rect.Empty copies the whole target into a buffer of stride times height
            // bytes.
            var data = _frame.LockBits(new Rectangle(Point.Empty, _frame.Size), ImageLockMode.WriteOnly, PixelFormat.Format32bppPArgb);
            try { _target.CopyPixels(System.Windows.Int32Rect.Empty, data.Scan0, data.Stride * data.Height, data.Stride); }
            finally { _frame.UnlockBits(data); }
            _hasFrame = true;
            _invalidate();
        }
        catch (Exception exception) when (exception is InvalidOperationException or ArgumentException or System.Runtime.InteropServices.ExternalException) { UseFallback(); }
    }

    private void UseFallback()
    {
        // The _failed guard makes repeated calls, from MediaFailed and from rendering, harmless.
        if (_failed) return;
        _failed = true;
        _timer.Stop();
        _hasFrame = false;
        _player.Close();
        // Invalidating lets the host repaint without the now-null Frame.
        _invalidate();
    }

    public void Dispose()
    {
        _timer.Dispose();
        _player.Close();
        _frame.Dispose();
    }
}
