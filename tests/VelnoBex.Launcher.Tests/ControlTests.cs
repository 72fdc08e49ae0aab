/*
 * Checks the launcher's custom controls by calling their protected handlers by name through
 * TestSite.Raise, creating each control on the window thread. Enter and Space must each raise
 * Click, except on the warning glyph, and a disabled option button must raise none. Gaining or
 * losing focus must repaint, and painting into a bitmap must leave visible pixels at the centre.
 */
using System.Drawing;
using System.Drawing.Imaging;
using VelnoBex.Launcher.Controls;

namespace VelnoBex.Launcher.Tests;

public sealed class ControlTests
{
    // Factories, so that no control is made while tests are discovered.
    public static TheoryData<Func<Control>> Controls() =>
    [
        () => new LauncherCaptionButton { Text = "✕", IsCloseButton = true },
        () => new LauncherLinkButton { Text = "Coins", LinkIcon = LauncherLinkIcon.Coins, LightSweep = true },
        () => new LauncherOptionButton { Text = "Jogar", IsPrimary = true },
        () => new LauncherOptionButton { Text = "Reparar", OptionIcon = LauncherOptionIcon.Repair },
        () => new LatestNewsCard { NewsTitle = "Título", NewsDate = "14/12/2026", Summary = "Resumo" },
        () => new WarningGlyph(),
    ];

    /// <summary>
    /// Each control expects two clicks, one for Enter and one for Space. The warning glyph is in
    /// the same list but must raise none.
    /// </summary>
    [Theory]
    [MemberData(nameof(Controls))]
    public void EnterAndSpaceRaiseClick(Func<Control> create)
    {
        var control = TestSite.OnWindowThread(create);
        var clicks = 0;
        control.Click += (_, _) => clicks++;
        TestSite.Raise(control, "OnKeyDown", new KeyEventArgs(Keys.Enter));
        TestSite.Raise(control, "OnKeyDown", new KeyEventArgs(Keys.Space));
        Assert.Equal(control is WarningGlyph ? 0 : 2, clicks);
    }

    /// <summary>
    /// Assert.Fail inside the handler fails the test if the disabled button raises Click at all.
    /// </summary>
    [Fact]
    public void DisabledOptionButtonRaisesNoClick()
    {
        var button = TestSite.OnWindowThread(() => new LauncherOptionButton { Enabled = false });
        button.Click += (_, _) => Assert.Fail("clicked");
        TestSite.Raise(button, "OnKeyDown", new KeyEventArgs(Keys.Enter));
    }

    public static TheoryData<Func<Control>> FocusOutlined() =>
    [
        () => new LauncherOptionButton { Text = "Jogar" },
        () => new LauncherLinkButton { Text = "Site" },
        () => new LatestNewsCard { Visible = true },
    ];

    [Theory]
    [MemberData(nameof(FocusOutlined))]
    public void FocusChangeRepaintsTheOutline(Func<Control> create)
    {
        // Counted on the window thread around each call, so that queued window messages add nothing.
        var repaints = TestSite.OnWindowThread(() =>
        {
            var control = create();
            control.Size = new Size(200, 100);
            // The handle has to exist before focus handlers run, so the Invalidated events are
            // counted on a real window.
            control.CreateControl();
            var counts = new List<int>();
            var count = 0;
            control.Invalidated += (_, _) => count++;
            foreach (var method in new[] { "OnGotFocus", "OnLostFocus" })
            {
                count = 0;
                TestSite.Raise(control, method, EventArgs.Empty);
                counts.Add(count);
            }

            return counts;
        });

        // Both counts, the one after gaining focus and the one after losing it, must be nonzero.
        Assert.All(repaints, count => Assert.NotEqual(0, count));
    }

    [Theory]
    [MemberData(nameof(Controls))]
    public void PaintsARoundedShapeIntoABitmap(Func<Control> create)
    {
        var control = TestSite.OnWindowThread(create);
        control.Size = new Size(200, 100);
        // A new 32-bit ARGB bitmap starts fully transparent, so any nonzero alpha comes from the
        // control's painting.
        using var bitmap = new Bitmap(200, 100, PixelFormat.Format32bppArgb);
        using (var graphics = Graphics.FromImage(bitmap))
        {
            TestSite.Raise(control, "OnPaint", new PaintEventArgs(graphics, new Rectangle(0, 0, 200, 100)));
        }

        // The caption button fills only when hovered, so it paints just its text.
        Assert.NotEqual(0, bitmap.GetPixel(100, 50).A + bitmap.GetPixel(96, 48).A + bitmap.GetPixel(104, 52).A);
        // RoundedRectangle's first arc starts inset from the top-left, so pixel (0, 0) falls
        // outside a rounded outline and must keep alpha 0.
        if (control is not LauncherCaptionButton)
        {
            Assert.Equal(0, bitmap.GetPixel(0, 0).A);
        }
    }
}
