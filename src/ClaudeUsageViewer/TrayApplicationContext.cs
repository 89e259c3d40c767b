/*
 * Runs the tray side of the app: a native tray icon with a hover popup, a context menu and
 * optional details, usage and compact windows, all fed from the latest UsageSnapshot. A one-second
 * WinForms timer calls UpdatePresentation, which is the single place that pushes state into the
 * icon, tooltip, menu rows and open windows, and starts a refresh once _nextRefresh has passed.
 * BeginRefresh allows at most one RefreshAsync at a time; its result goes through AcceptSnapshot,
 * which feeds the reset tracker and may raise a notification. The _refreshing, _applyingSettings,
 * _configuring and _closing flags keep settings changes and shutdown from overlapping a refresh.
 * The Verify methods drive the same objects with synthetic snapshots and tray messages and throw
 * InvalidOperationException on any mismatch.
 */
using System.Drawing.Imaging;
using System.Globalization;
using ClaudeUsageViewer.Core;
namespace ClaudeUsageViewer;
internal sealed class TrayApplicationContext : ApplicationContext
{
    /// <summary>
    /// Selects DemoUsageSource and is passed on to presentation, notifications and forms so they
    /// can mark demo output.
    /// </summary>
    private readonly bool _demo;
    /// <summary>
    /// Hidden control created on the constructing thread; its handle is forced in the constructor
    /// rather than created lazily.
    /// </summary>
    private readonly Control _uiAnchor;
    private readonly NativeTrayIcon _tray;
    private readonly UsagePopupForm _popup;
    private readonly ContextMenuStrip _menu;
    private readonly ToolStripMenuItem _fiveHourSummary;
    private readonly ToolStripMenuItem _fiveHourReset;
    private readonly ToolStripMenuItem _weeklySummary;
    private readonly ToolStripMenuItem _weeklyReset;
    private readonly ToolStripMenuItem _refreshMenu;
    private readonly System.Windows.Forms.Timer _timer;
    /// <summary>
    /// Cancelled only in ExitThreadCore; each refresh's token is linked to it, so shutdown also
    /// cancels an in-flight read.
    /// </summary>
    private readonly CancellationTokenSource _shutdown = new();
    /// <summary>
    /// Keeps what earlier snapshots showed so AcceptSnapshot can detect resets; it is cleared
    /// whenever the source changes and around verification.
    /// </summary>
    private readonly UsageResetTracker _resetTracker = new();
    /// <summary>
    /// Either the injected sink or a tray balloon, chosen once in the constructor.
    /// </summary>
    private readonly Action<ResetNotification> _sendNotification;
    private AppSettings _settings;
    /// <summary>
    /// Message from AppSettings.Load, shown in the details window until settings are saved through
    /// the dialog.
    /// </summary>
    private string? _warning;
    private IUsageSource _source;
    private UsageSnapshot? _snapshot;
    private string? _error;
    private bool _refreshing;
    private bool _configuring;
    private bool _applyingSettings;
    private bool _closing;
    /// <summary>
    /// Consecutive failed refreshes, capped at 4, used as the exponent of the retry backoff.
    /// </summary>
    private int _failures;
    /// <summary>
    /// MinValue makes the first timer tick, about a second after start, begin a refresh.
    /// </summary>
    private DateTimeOffset _nextRefresh = DateTimeOffset.MinValue;
    /// <summary>
    /// Starts completed so ConfigureAsync and ExitThreadCore can await it even if no refresh has
    /// run.
    /// </summary>
    private Task _refreshTask = Task.CompletedTask;
    /// <summary>
    /// Non-null only while a refresh is running, which lets ConfigureAsync cancel just that read.
    /// </summary>
    private CancellationTokenSource? _refreshCancellation;
    private Icon? _icon;
    /// <summary>
    /// Glyph plus colour band of the current icon; the icon is rebuilt only when this key changes.
    /// </summary>
    private string? _iconKey;
    private DetailsForm? _details;
    private UsageForm? _usage;
    private readonly ClaudeCodeUsageLog _usageLog = new();
    private CompactUsageForm? _compactWindow;
    private SettingsForm? _settingsDialog;
    public TrayApplicationContext(
        bool demo,
        bool verification = false,
        Action<ResetNotification>? notificationSink = null)
    {
        _demo = demo;
        _uiAnchor = new Control();
        // Reading Handle forces the native window to be created now rather than on first use.
        _ = _uiAnchor.Handle;
        _settings = AppSettings.Load(out _warning);
        _source = CreateSource();
        _refreshMenu = new ToolStripMenuItem("今すぐ更新", null, (_, _) => BeginRefresh());
        _popup = new UsagePopupForm();
        _menu = new ContextMenuStrip();
        // Disabled items act as display-only rows whose text UpdatePresentation rewrites every
        // tick.
        _fiveHourSummary = new ToolStripMenuItem { Enabled = false };
        _fiveHourReset = new ToolStripMenuItem { Enabled = false };
        _weeklySummary = new ToolStripMenuItem { Enabled = false };
        _weeklyReset = new ToolStripMenuItem { Enabled = false };
        _menu.Items.AddRange(
        [
            _fiveHourSummary,
            _fiveHourReset,
            new ToolStripSeparator(),
            _weeklySummary,
            _weeklyReset,
            new ToolStripSeparator(),
            new ToolStripMenuItem("詳細を表示", null, (_, _) => ShowDetails()),
            new ToolStripMenuItem("コンパクト表示を開く", null, (_, _) => ShowCompactWindow()),
            _refreshMenu,
            new ToolStripMenuItem("設定…", null, async (_, _) => await ConfigureAsync()),
            new ToolStripSeparator(),
            new ToolStripMenuItem("終了", null, (_, _) => ExitThread())
        ]);

        // Created after the menu is built so the strip can be attached in the initializer.
        _tray = new NativeTrayIcon(demo, verification) { ContextMenuStrip = _menu, Visible = true };
        _sendNotification = notificationSink ?? (notification => _tray.ShowNotification(
            notification.Title,
            notification.Body));
        _tray.PopupOpening += (_, _) => ShowPopup();
        _tray.PopupClosing += (_, _) => _popup.Hide();
        // Opening the menu hides the hover popup; ShowPopup likewise refuses to open while the
        // menu is visible, so the two never overlap.
        _menu.Opening += (_, _) => _popup.Hide();
        _tray.MouseClick += (_, e) =>
        {
            if (e.Button == MouseButtons.Left)
            {
                ShowDetails();
            }
        };
        // First paint happens before any data arrives, so the icon shows "--" until the first
        // refresh.
        UpdatePresentation();

        _timer = new System.Windows.Forms.Timer { Interval = 1000 };
        _timer.Tick += (_, _) =>
        {
            if (_closing)
            {
                return;
            }

            UpdatePresentation();
            // Besides the PopupClosing event, the popup is hidden whenever the cursor is outside
            // the tray icon's bounds at a tick.
            if (_popup.Visible &&
                !_tray.GetBounds().Contains(Cursor.Position))
            {
                _popup.Hide();
            }
            // No new refresh starts while a source swap is in progress or one is already running.
            if (!_applyingSettings && !_refreshing && DateTimeOffset.UtcNow >= _nextRefresh)
            {
                BeginRefresh();
            }
        };
        _timer.Start();
    }

    /// <summary>
    /// Demo mode gets canned data; otherwise three sources sharing the organization id, the web and
    /// history ones also given the profile directory, are wrapped in a FallbackUsageSource.
    /// </summary>
    private IUsageSource CreateSource()
    {
        if (_demo)
        {
            return new DemoUsageSource();
        }

        var organizationId = _settings.OrganizationId;
        var profile = _settings.ClaudeProfileDirectory;
        return new FallbackUsageSource(
            new ClaudeCodeUsageSource(organizationId),
            new ClaudeWebUsageSource(profile, organizationId),
            new ClaudeUsageHistorySource(profile, organizationId));
    }

    /// <summary>
    /// The task is stored, not awaited, so ConfigureAsync and ExitThreadCore can wait for it to
    /// drain.
    /// </summary>
    private void BeginRefresh()
    {
        if (_closing || _applyingSettings || _refreshing)
        {
            return;
        }

        _refreshTask = RefreshAsync();
    }

    private async Task RefreshAsync()
    {
        // The flag is set and the UI repainted before the first await, so the refresh menu item is
        // disabled and the details view shows the busy state during the read.
        _refreshing = true;
        // Linked to _shutdown, so either ConfigureAsync or exit can cancel this read.
        _refreshCancellation = CancellationTokenSource.CreateLinkedTokenSource(_shutdown.Token);
        UpdatePresentation();
        try
        {
            var snapshot = await _source.ReadAsync(_refreshCancellation.Token);
            AcceptSnapshot(snapshot, DateTimeOffset.UtcNow);
            _error = null;
            _failures = 0;
        }
        catch (OperationCanceledException) when (_refreshCancellation.IsCancellationRequested)
        {
            return;
        }
        catch (Exception exception)
        {
            // Messages from UsageUnavailableException are shown as-is; any other failure gets a
            // generic Japanese hint about the desktop login and connection.
            _error = exception is UsageUnavailableException
                ? exception.Message
                : "利用状況を取得できません。Claudeデスクトップのログイン状態と接続を確認してください。";
            // Capping at 4 limits the backoff multiplier to 2^4 = 16.
            _failures = Math.Min(_failures + 1, 4);
        }
        finally
        {
            _refreshing = false;
            // Backoff: with a 60 s interval, 0 failures gives 60 s, 2 failures 240 s, 3 failures
            // 480 s clamped to 300 s; the 300 s cap also applies when no failure occurred.
            var delay = Math.Min(
                300,
                _settings.RefreshIntervalSeconds * Math.Pow(2, _failures));
            _nextRefresh = DateTimeOffset.UtcNow.AddSeconds(delay);
            if (_error is null)
            {
                // After a success the next refresh is pulled forward to the earliest future reset
                // of either window, e.g. a five-hour reset 20 s away beats a 60 s interval; null
                // reset times compare false and are skipped.
                foreach (var resetAt in
                    new[] { _snapshot?.FiveHour?.ResetsAt, _snapshot?.Weekly?.ResetsAt })
                {
                    if (resetAt > DateTimeOffset.UtcNow && resetAt < _nextRefresh)
                    {
                        _nextRefresh = resetAt.Value;
                    }
                }
            }
            // Disposed and cleared here so later Cancel calls never reach a disposed source.
            _refreshCancellation.Dispose();
            _refreshCancellation = null;
            // Skips repainting once shutdown has begun, since the UI objects are being disposed.
            if (!_closing)
            {
                UpdatePresentation();
            }
        }
    }

    /// <summary>
    /// The tracker sees every snapshot, so a reset is consumed even when the notification is
    /// suppressed during shutdown or a source swap.
    /// </summary>
    internal void AcceptSnapshot(UsageSnapshot snapshot, DateTimeOffset now)
    {
        _snapshot = snapshot;
        var notification = ResetNotification.Create(
            _resetTracker.Observe(snapshot, now),
            _settings,
            _demo);
        if (notification is not null && !_closing && !_applyingSettings)
        {
            _sendNotification(notification);
        }
    }

    private void UpdatePresentation()
    {
        var now = DateTimeOffset.UtcNow;
        var presentation = TrayPresentation.Create(
            _snapshot,
            _error is not null,
            _demo,
            now);
        var remaining = presentation.FiveHourRemaining;
        var glyph = remaining?.ToString(CultureInfo.InvariantCulture) ?? "--";
        // Band thresholds: 15 remaining gives "15:medium", 5 gives "5:low"; a null remaining
        // yields "--:normal" because lifted comparisons with null are false.
        var iconKey = $"{glyph}:{(remaining <= 10 ? "low" : remaining <= 20 ? "medium" : "normal")}";
        if (iconKey != _iconKey)
        {
            // The new icon is assigned before the old one is disposed, so the tray never holds a
            // disposed icon.
            var created = IconRenderer.Create(glyph, remaining);
            _tray.Icon = created;
            _icon?.Dispose();
            _icon = created;
            _iconKey = iconKey;
        }

        _fiveHourSummary.Text = presentation.FiveHourSummary;
        _fiveHourReset.Text = presentation.FiveHourReset;
        _weeklySummary.Text = presentation.WeeklySummary;
        _weeklyReset.Text = presentation.WeeklyReset;
        _tray.Text = presentation.ToolTip;
        _popup.SetPresentation(presentation, _settings.Theme);
        if (_compactWindow is { IsDisposed: false })
        {
            _compactWindow.SetPresentation(presentation, _settings.Theme);
        }
        // Disabled while a refresh or source swap is running, matching the guard in BeginRefresh.
        _refreshMenu.Enabled = !_refreshing && !_applyingSettings;
        if (_details is not null && !_details.IsDisposed)
        {
            _details.UpdateUsage(_snapshot, _error, _warning, _refreshing, now);
        }
    }

    /// <summary>
    /// Recreates the form if the user closed it, wiring its events once per instance, then repaints
    /// so it opens with current data.
    /// </summary>
    internal void ShowDetails()
    {
        if (_closing)
        {
            return;
        }

        _popup.Hide();
        if (_details is null || _details.IsDisposed)
        {
            _details = new DetailsForm(_demo, _settings.Theme);
            _details.RefreshRequested += (_, _) => BeginRefresh();
            _details.SettingsRequested += async (_, _) => await ConfigureAsync();
            _details.UsageRequested += (_, _) => ShowUsage();
        }
        UpdatePresentation();
        _details.Show();
        _details.Activate();
    }

    /// <summary>
    /// A new form is shown straight away; an existing one is restored from minimized and reloaded
    /// with LoadAsync, whose task is not awaited.
    /// </summary>
    internal void ShowUsage()
    {
        if (_closing)
        {
            return;
        }

        _popup.Hide();
        if (_usage is null || _usage.IsDisposed)
        {
            _usage = _demo
                ? new UsageForm(
                    _ => UsageForm.DemoReport(DateOnly.FromDateTime(DateTime.Now)),
                    _settings.Theme,
                    demo: true)
                : new UsageForm(
                    token => _usageLog.Read(
                        DateOnly.FromDateTime(DateTime.Now),
                        TimeZoneInfo.Local,
                        token),
                    _settings.Theme);
            _usage.Show();
        }
        else
        {
            if (_usage.WindowState == FormWindowState.Minimized)
            {
                _usage.WindowState = FormWindowState.Normal;
            }
            _usage.LoadAsync();
        }
        _usage.Activate();
    }

    /// <summary>
    /// Opened from the tray's hover event; the popup is refreshed before it is placed next to the
    /// icon.
    /// </summary>
    private void ShowPopup()
    {
        if (_closing || _menu.Visible)
        {
            return;
        }

        UpdatePresentation();
        _popup.ShowAt(_tray.GetBounds());
    }

    /// <summary>
    /// Single instance: a window that is already visible is only activated, so ShowAt does not move
    /// it.
    /// </summary>
    internal void ShowCompactWindow()
    {
        if (_closing)
        {
            return;
        }

        _popup.Hide();
        if (_compactWindow is null || _compactWindow.IsDisposed)
        {
            _compactWindow = new CompactUsageForm();
        }
        UpdatePresentation();
        if (!_compactWindow.Visible)
        {
            _compactWindow.ShowAt(_tray.GetBounds());
        }
        _compactWindow.Activate();
    }

    /// <summary>
    /// Checks that repeated opens share one window, that live updates and hover-close leave it in
    /// place, that closing it disposes it without ending the app, and that a reopen is a new window
    /// with TopMost off.
    /// </summary>
    internal void VerifyCompactWindow(string outputDirectory)
    {
        ShowCompactWindow();
        var firstWindow = _compactWindow;
        ShowCompactWindow();
        if (!ReferenceEquals(firstWindow, _compactWindow))
        {
            throw new InvalidOperationException("Duplicate compact windows were created.");
        }
        firstWindow!.VerifyLayout();
        firstWindow.VerifyInteraction(outputDirectory);
        var location = firstWindow.Location + new Size(-30, -20);
        firstWindow.Location = location;
        var now = DateTimeOffset.UtcNow;
        firstWindow.SetPresentation(TrayPresentation.Create(new UsageSnapshot(
            "claude",
            new UsageWindow(0, now.AddHours(1), now),
            new UsageWindow(91, now.AddDays(1), now),
            now,
            null,
            null,
            null,
            null), false, true, now), ThemeMode.Dark);
        if (firstWindow.Location != location)
        {
            throw new InvalidOperationException("Live updates moved the compact window.");
        }

        _tray.DispatchNotification(NativeTrayIcon.NinPopupClose);
        if (!firstWindow.Visible)
        {
            throw new InvalidOperationException("Hover-close incorrectly hid the compact window.");
        }

        firstWindow.VerifyCloseCommand();
        if (!firstWindow.IsDisposed || _closing)
        {
            throw new InvalidOperationException("Closing the compact window stopped the app.");
        }
        ShowCompactWindow();
        if (_compactWindow is null || _compactWindow.TopMost || ReferenceEquals(firstWindow, _compactWindow))
        {
            throw new InvalidOperationException("Reopening the compact window did not reset topmost to OFF.");
        }
        _compactWindow.Close();
    }

    internal void VerifyTrayPresentation(string outputDirectory)
    {
        // Expects the demo snapshot to be displayed already: 75% and 60% remaining match
        // DemoUsageSource's 25 and 40 used.
        var lines = _tray.Text.Split('\n');
        if (lines is not [
                "Claude Usage Limits [DEMO]",
                var fiveHour,
                var weekly
            ] ||
            !fiveHour.StartsWith("5h:  75% | Reset: ", StringComparison.Ordinal) ||
            !weekly.StartsWith("1w:  60% | Reset: ", StringComparison.Ordinal) ||
            _weeklySummary.Text?.Contains("1週間枠：残り 60%", StringComparison.Ordinal) != true ||
            _weeklyReset.Text?.StartsWith("リセット：", StringComparison.Ordinal) != true)
        {
            throw new InvalidOperationException("Weekly tooltip/menu values were not updated.");
        }

        File.WriteAllText(Path.Combine(outputDirectory, "tray-tooltip.txt"), _tray.Text);
        if (!_tray.Registered)
        {
            throw new InvalidOperationException("Native notification icon was not registered.");
        }

        // The hover popup must appear without changing the active form.
        var foreground = Form.ActiveForm;
        _tray.DispatchNotification(NativeTrayIcon.NinPopupOpen);
        if (!_popup.Visible || !ReferenceEquals(Form.ActiveForm, foreground))
        {
            throw new InvalidOperationException("Hover popup was not shown without activation.");
        }
        _popup.VerifyLayout();
        _tray.DispatchNotification(NativeTrayIcon.NinPopupClose);
        if (_popup.Visible)
        {
            throw new InvalidOperationException("Hover popup did not close.");
        }
        _tray.DispatchNotification(NativeTrayIcon.WmLButtonUp);
        if (_details?.Visible != true)
        {
            throw new InvalidOperationException("Left-click did not open details.");
        }
        _tray.DispatchNotification(NativeTrayIcon.WmContextMenu);
        if (!_menu.Visible)
        {
            throw new InvalidOperationException("Right-click did not open the context menu.");
        }
        // Forces a paint so DrawToBitmap captures the current menu items.
        _menu.Update();
        using (var bitmap = new Bitmap(_menu.Width, _menu.Height))
        {
            _menu.DrawToBitmap(bitmap, new Rectangle(Point.Empty, _menu.Size));
            bitmap.Save(Path.Combine(outputDirectory, "tray-menu.png"), ImageFormat.Png);
            _menu.Close();
        }
    }

    /// <summary>
    /// Uses the caller's notifications list as the record of what was sent, and saves the settings
    /// and snapshot for restoring in finally.
    /// </summary>
    internal void VerifyResetNotifications(
        List<ResetNotification> notifications,
        string outputDirectory)
    {
        var savedSettings = _settings;
        var savedSnapshot = _snapshot;
        notifications.Clear();
        _resetTracker.Clear();
        try
        {
            _settings = _settings with
            {
                NotifyFiveHourReset = true,
                NotifyWeeklyReset = true
            };
            var start = DateTimeOffset.UtcNow;
            var originalReset = start.AddMinutes(-2);
            var originalWeeklyReset = start.AddMinutes(-1);
            // The first snapshot only sets a baseline; even with reset times in the past, no
            // notification may be sent.
            AcceptSnapshot(
                new UsageSnapshot(
                    "claude",
                    new UsageWindow(90, originalWeeklyReset, originalReset),
                    new UsageWindow(80, originalWeeklyReset, originalReset),
                    originalReset,
                    null,
                    null,
                    null,
                    null),
                originalReset);
            if (notifications.Count is not 0)
            {
                throw new InvalidOperationException("Startup sent a reset notification.");
            }
            var reset = new UsageSnapshot(
                "claude",
                new UsageWindow(1, start.AddHours(5), start),
                new UsageWindow(0, start.AddDays(7), start),
                start,
                null,
                null,
                null,
                null);
            // Both windows reset at once must produce one combined notification; remaining is 100
            // minus used, so 1 and 0 give 99% and 100%.
            AcceptSnapshot(reset, start);
            if (notifications is not [
                    {
                        Title: "Claude Usage Limits [DEMO]",
                        Body:
                            "5時間枠がリセットされました。残り：99%\n1週間枠がリセットされました。残り：100%"
                    }
                ])
            {
                throw new InvalidOperationException("Simultaneous resets were not combined with actual remaining values.");
            }
            // Feeding the same snapshot again must not repeat the notification.
            AcceptSnapshot(reset, start);
            if (notifications.Count is not 1)
            {
                throw new InvalidOperationException("A reset notification was duplicated.");
            }
            _settings = _settings with
            {
                NotifyFiveHourReset = false,
                NotifyWeeklyReset = false
            };
            start = start.AddDays(8);
            reset = new UsageSnapshot(
                "claude",
                new UsageWindow(2, start.AddHours(5), start),
                new UsageWindow(3, start.AddDays(7), start),
                start,
                null,
                null,
                null,
                null);
            // A reset seen while both notification settings are off is consumed, so re-enabling
            // and re-feeding the same snapshot must not send it late.
            AcceptSnapshot(reset, start);
            _settings = _settings with
            {
                NotifyFiveHourReset = true,
                NotifyWeeklyReset = true
            };
            AcceptSnapshot(reset, start);
            if (notifications.Count is not 1)
            {
                throw new InvalidOperationException("OFF notifications were sent or replayed on re-enable.");
            }

            // Each pass enables just one window, so only its line appears: 2 used gives 98%, 3
            // used gives 97%, for three notifications in total.
            foreach (var fiveHourOnly in new[] { true, false })
            {
                _settings = _settings with
                {
                    NotifyFiveHourReset = fiveHourOnly,
                    NotifyWeeklyReset = !fiveHourOnly
                };
                start = start.AddDays(8);
                reset = new UsageSnapshot(
                    "claude",
                    new UsageWindow(2, start.AddHours(5), start),
                    new UsageWindow(3, start.AddDays(7), start),
                    start,
                    null,
                    null,
                    null,
                    null);
                AcceptSnapshot(reset, start);
                var expectedBody = fiveHourOnly
                    ? "5時間枠がリセットされました。残り：98%"
                    : "1週間枠がリセットされました。残り：97%";
                if (notifications[^1].Body != expectedBody)
                {
                    throw new InvalidOperationException("Individual reset notification setting was ignored.");
                }
            }
            if (notifications.Count is not 3)
            {
                throw new InvalidOperationException("Unexpected reset notification count.");
            }
            File.WriteAllText(
                Path.Combine(outputDirectory, "reset-notification-messages.txt"),
                string.Join("\n\n", notifications.Select(item => item.Title + "\n" + item.Body)));
            // Sends a real shell notification; success only means Windows accepted it.
            if (!_tray.ShowNotification(
                    "Claude Usage Limits [TEST]",
                    "リセット通知の表示テストです（サンプル値）。\n5時間枠：残り99%／1週間枠：残り100%"))
            {
                throw new InvalidOperationException("Windows did not accept the test notification.");
            }
            File.WriteAllText(
                Path.Combine(outputDirectory, "notification-shell.txt"),
                "PASS Shell_NotifyIcon accepted the sample notification. Visibility and sound depend on Windows settings; acceptance does not prove display.");
        }
        finally
        {
            _settings = savedSettings;
            _snapshot = savedSnapshot;
            // The tracker is cleared and then shown the saved snapshot again, so its state once
            // more reflects the snapshot on display rather than the synthetic ones.
            _resetTracker.Clear();
            if (savedSnapshot is not null)
            {
                _resetTracker.Observe(savedSnapshot, DateTimeOffset.UtcNow);
            }
        }
    }

    /// <summary>
    /// _configuring keeps a second dialog from opening while one is shown or a swap is pending.
    /// </summary>
    private async Task ConfigureAsync()
    {
        if (_closing || _configuring)
        {
            return;
        }

        _popup.Hide();
        _configuring = true;
        UpdatePresentation();
        try
        {
            using var dialog = new SettingsForm(_settings);
            _settingsDialog = dialog;
            var owner = _details is not null && !_details.IsDisposed && _details.Visible
                ? _details
                : null;
            // The app may start closing while the modal dialog is up, so _closing is checked again
            // once it returns.
            if (dialog.ShowDialog(owner) != DialogResult.OK || _closing)
            {
                return;
            }

            // Only a change of profile directory or organization id, compared case-insensitively,
            // requires a new source; theme and interval changes are applied in place.
            var sourceChanged = !string.Equals(
                    _settings.ClaudeProfileDirectory,
                    dialog.Settings.ClaudeProfileDirectory,
                    StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(
                    _settings.OrganizationId,
                    dialog.Settings.OrganizationId,
                    StringComparison.OrdinalIgnoreCase);
            if (_settings.RefreshIntervalSeconds != dialog.Settings.RefreshIntervalSeconds)
            {
                // A new interval restarts the schedule from now, without the failure backoff.
                _nextRefresh = DateTimeOffset.UtcNow.AddSeconds(dialog.Settings.RefreshIntervalSeconds);
            }
            _settings = dialog.Settings;
            _warning = null;
            if (_details is not null && !_details.IsDisposed)
            {
                _details.SetTheme(_settings.Theme);
            }
            if (_usage is not null && !_usage.IsDisposed)
            {
                _usage.SetTheme(_settings.Theme);
            }
            if (!sourceChanged)
            {
                return;
            }

            // Blocks timer refreshes and notifications, cancels the running read and waits for it;
            // RefreshAsync handles its own exceptions, so the await returns once it finishes.
            _applyingSettings = true;
            _refreshCancellation?.Cancel();
            await _refreshTask;
            // Exit can run during either await and disposes the source itself, so _closing is
            // checked after each one.
            if (_closing)
            {
                return;
            }
            await _source.DisposeAsync();
            if (_closing)
            {
                return;
            }
            _source = CreateSource();
            // State from the old source is dropped; MinValue makes the next tick refresh with the
            // new source.
            _resetTracker.Clear();
            _snapshot = null;
            _error = null;
            _warning = null;
            _failures = 0;
            _nextRefresh = DateTimeOffset.MinValue;
        }
        finally
        {
            _settingsDialog = null;
            _configuring = false;
            // Flags are reset on every path, including the early returns, so refreshes resume.
            _applyingSettings = false;
            if (!_closing)
            {
                UpdatePresentation();
            }
        }
    }

    /// <summary>
    /// The _closing flag guards against re-entry; the timer stops first so no new refresh starts,
    /// and closing the settings dialog ends its modal loop so ConfigureAsync sees _closing and
    /// returns.
    /// </summary>
    protected override async void ExitThreadCore()
    {
        if (_closing)
        {
            return;
        }

        _closing = true;
        _timer.Stop();
        _settingsDialog?.Close();
        _tray.Visible = false;
        // Cancelling _shutdown also cancels the linked token of any in-flight refresh.
        _shutdown.Cancel();
        try
        {
            await _refreshTask;
            await _source.DisposeAsync();
        }
        finally
        {
            _details?.Close();
            _usage?.Close();
            _compactWindow?.Close();
            _tray.Dispose();
            _popup.Dispose();
            _icon?.Dispose();
            _menu.Dispose();
            _timer.Dispose();
            _shutdown.Dispose();
            _uiAnchor.Dispose();
            // Reached only after the awaits, so the message loop keeps running while the refresh
            // drains and the source is disposed.
            base.ExitThreadCore();
        }
    }

    /// <summary>
    /// Canned source: the reset time is fixed two hours after construction, and every read reports
    /// 25 used for five hours and 40 for the week with fresh timestamps.
    /// </summary>
    private sealed class DemoUsageSource : IUsageSource
    {
        private readonly DateTimeOffset _reset = DateTimeOffset.UtcNow.AddHours(2);
        public Task<UsageSnapshot> ReadAsync(CancellationToken cancellationToken) =>
            Task.FromResult(new UsageSnapshot(
                "claude",
                new UsageWindow(25, _reset, DateTimeOffset.UtcNow),
                new UsageWindow(40, _reset.AddDays(5), DateTimeOffset.UtcNow),
                DateTimeOffset.UtcNow,
                null,
                null,
                null,
                null));
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}
