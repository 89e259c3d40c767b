using ClaudeUsageViewer.Core;

namespace ClaudeUsageViewer.Tests;

public sealed class TrayTests : IDisposable
{
    private readonly string _output = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() => Directory.Delete(_output, true);

    [Fact]
    public void DemoTrayOpensPopupDetailsMenuAndCompactWindow() => UiThread.Run(() =>
    {
        var context = new TrayApplicationContext(true, true);
        try
        {
            // The first timer tick reads the demo source.
            UiThread.Pump(TimeSpan.FromSeconds(1.5));
            // Hover opens and closes the popup, a left click opens details, a right click the menu.
            context.VerifyTrayPresentation(_output);
            // The compact window opens once and closes without ending the program.
            context.VerifyCompactWindow(_output);
            Assert.Contains(Application.OpenForms.OfType<DetailsForm>(), form => form.Visible);
        }
        finally
        {
            context.ExitThread();
        }
        Assert.Empty(Application.OpenForms.OfType<DetailsForm>());
    });

    [Fact]
    public void ResetAfterABaselineSendsOneNotification() => UiThread.Run(() =>
    {
        var notifications = new List<ResetNotification>();
        var context = new TrayApplicationContext(true, true, notifications.Add);
        try
        {
            var now = DateTimeOffset.UtcNow;
            context.AcceptSnapshot(new UsageSnapshot("claude", new UsageWindow(60, now.AddMinutes(-1), now.AddHours(-1)), null, now), now);
            context.AcceptSnapshot(new UsageSnapshot("claude", new UsageWindow(10, now.AddHours(5), now), null, now), now);
        }
        finally
        {
            context.ExitThread();
        }
        Assert.Equal([new ResetNotification("Claude Usage Limits [DEMO]", "5時間枠がリセットされました。残り：90%")], notifications);
    });

    [Fact]
    public void ResetRulesBaselineRepeatsAndSwitches()
    {
        var tracker = new UsageResetTracker();
        var start = DateTimeOffset.UtcNow;
        UsageSnapshot Snapshot(DateTimeOffset fiveHourReset, DateTimeOffset weeklyReset) =>
            new("claude", new UsageWindow(30, fiveHourReset, start), new UsageWindow(45, weeklyReset, start), start);

        // The first snapshot is a baseline, even with reset times already past.
        Assert.Equal((null, null), tracker.Observe(Snapshot(start.AddMinutes(-2), start.AddMinutes(-1)), start));
        // A later reset time only counts once the known one has passed.
        Assert.Equal((70, 55), tracker.Observe(Snapshot(start.AddHours(5), start.AddDays(7)), start));
        Assert.Equal((null, null), tracker.Observe(Snapshot(start.AddHours(5), start.AddDays(7)), start));
        Assert.Equal((null, null), tracker.Observe(Snapshot(start.AddHours(6), start.AddDays(8)), start.AddHours(1)));
        tracker.Clear();
        Assert.Equal((null, null), tracker.Observe(Snapshot(start.AddHours(-1), start.AddDays(8)), start.AddHours(1)));

        var both = new AppSettings();
        Assert.Equal(
            new ResetNotification("Claude Usage Limits", "5時間枠がリセットされました。残り：70%\n1週間枠がリセットされました。残り：55%"),
            ResetNotification.Create((70, 55), both, false));
        Assert.Equal("1週間枠がリセットされました。残り：55%", ResetNotification.Create((70, 55), both with { NotifyFiveHourReset = false }, true)!.Body);
        Assert.Null(ResetNotification.Create((70, null), both with { NotifyFiveHourReset = false }, false));
        Assert.Null(ResetNotification.Create((null, null), both, false));
    }

    [Fact]
    public void PopupStaysInsideTheWorkArea()
    {
        var size = new Size(272, 124);
        var workArea = new Rectangle(0, 0, 1920, 1040);

        // Bottom taskbar: above the icon, right edges lined up.
        Assert.Equal(new Rectangle(new Point(1880 - 272, 1048 - 124 - 8), size), UsagePopupForm.PlacePopup(size, new Rectangle(1860, 1048, 20, 20), workArea));
        // Top taskbar: below the icon; left taskbar: moved right into the work area.
        Assert.Equal(new Point(1608, 28), UsagePopupForm.PlacePopup(size, new Rectangle(1860, 0, 20, 20), new Rectangle(0, 20, 1920, 1060)).Location);
        Assert.Equal(new Point(40, 992 - 124 - 8), UsagePopupForm.PlacePopup(size, new Rectangle(10, 992, 20, 20), new Rectangle(40, 0, 1880, 1080)).Location);
        // A monitor left of and above the primary one.
        var left = new Rectangle(-1600, -200, 1600, 900);
        Assert.True(left.Contains(UsagePopupForm.PlacePopup(size, new Rectangle(-10, 690, 20, 20), left)));
    }

    [Fact]
    public void IconTakesTheColourOfItsBand()
    {
        Color Background(int? remaining)
        {
            using var bitmap = IconRenderer.RenderBitmap(remaining?.ToString() ?? "--", remaining, 16);
            return bitmap.GetPixel(0, 0);
        }
        var palette = ThemePalette.Light;

        Assert.Equal(palette.QuotaColor(100).ToArgb(), Background(21).ToArgb());
        Assert.Equal(palette.QuotaColor(20).ToArgb(), Background(11).ToArgb());
        Assert.Equal(palette.QuotaColor(0).ToArgb(), Background(10).ToArgb());
        Assert.Equal(palette.QuotaColor(null).ToArgb(), Background(null).ToArgb());
        Assert.Equal(4, new[] { 21, 11, 10, (int?)null }.Select(remaining => Background(remaining)).Distinct().Count());
        using var icon = IconRenderer.Create("100", 100);
        Assert.True(icon.Width >= 16);
    }
}
