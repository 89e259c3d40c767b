/*
 * Main details window with one panel for the five-hour quota and one for the weekly quota, a
 * last-fetch time, a status line and a row of buttons. The buttons only raise events; the owner
 * refreshes, opens settings or opens usage, and then pushes results back through UpdateUsage.
 * UpdateUsage keeps its arguments so OnPaletteChanged can draw the same state again in new
 * colours. QuotaPanel turns one quota into text, and QuotaBar draws its fill.
 */
using ClaudeUsageViewer.Core;

namespace ClaudeUsageViewer;

internal sealed class DetailsForm : ThemedForm
{
    private readonly QuotaPanel _fiveHour;
    private readonly QuotaPanel _weekly;
    private readonly Label _fetched;
    private readonly Label _status;
    private readonly Button _refresh;
    private readonly Icon _appIcon;
    /// <summary>
    /// The last arguments given to UpdateUsage, kept so a theme change can redraw without the
    /// owner.
    /// </summary>
    private UsageSnapshot? _snapshot;
    private string? _error;
    private string? _warning;
    private bool _refreshing;

    /// <summary>
    /// Raised by the buttons; nothing here handles them.
    /// </summary>
    public event EventHandler? RefreshRequested;
    public event EventHandler? SettingsRequested;
    public event EventHandler? UsageRequested;

    public DetailsForm(bool demo, ThemeMode theme = ThemeMode.System)
    {
        _fiveHour = new QuotaPanel("5時間枠");
        _weekly = new QuotaPanel("1週間枠");
        _fetched = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
        _status = new Label { Dock = DockStyle.Fill, AutoEllipsis = true };
        _refresh = new Button { Text = "今すぐ更新", Size = new Size(116, 36) };

        // Uses the executable's own icon, and falls back to a generated one when there is no
        // process path or no icon can be extracted; disposed with the form.
        _appIcon = Environment.ProcessPath is { } executable
            ? Icon.ExtractAssociatedIcon(executable) ?? IconRenderer.Create("C", null)
            : IconRenderer.Create("C", null);
        Text = demo ? "Claude Usage Viewer — デモ" : "Claude Usage Viewer";
        Icon = _appIcon;
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(740, 490);
        MinimumSize = new Size(740, 490);
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Yu Gothic UI", 10f);

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(24),
            ColumnCount = 1,
            RowCount = 5
        };
        // Rows from top to bottom: heading, the two quota panels, fetch time, status (takes any
        // spare height), and buttons.
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 36f));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 272f));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 36f));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44f));
        layout.Controls.Add(new Label
        {
            Text = demo ? "利用枠の残り  /  デモ表示" : "利用枠の残り",
            Dock = DockStyle.Fill,
            Font = new Font(Font, FontStyle.Bold)
        }, 0, 0);

        var quotas = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            Margin = Padding.Empty
        };
        quotas.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
        quotas.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
        _fiveHour.Margin = new Padding(0, 0, 8, 0);
        _weekly.Margin = new Padding(8, 0, 0, 0);
        quotas.Controls.Add(_fiveHour, 0, 0);
        quotas.Controls.Add(_weekly, 1, 0);
        layout.Controls.Add(quotas, 0, 1);
        layout.Controls.Add(_fetched, 0, 2);
        _status.Padding = new Padding(0, 4, 0, 0);
        layout.Controls.Add(_status, 0, 3);

        // Flows right to left, so the first control added (close) sits at the right edge.
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Margin = Padding.Empty };
        var close = new Button { Text = "閉じる", Size = new Size(100, 36) };
        close.Click += (_, _) => Close();
        var settings = new Button { Text = "設定", Size = new Size(100, 36) };
        settings.Click += (_, _) => SettingsRequested?.Invoke(this, EventArgs.Empty);
        _refresh.Click += (_, _) => RefreshRequested?.Invoke(this, EventArgs.Empty);
        var usage = new Button { Text = "使用量確認", Size = new Size(116, 36) };
        usage.Click += (_, _) => UsageRequested?.Invoke(this, EventArgs.Empty);
        buttons.Controls.AddRange([close, settings, _refresh, usage]);
        layout.Controls.Add(buttons, 0, 4);
        Controls.Add(layout);
        // Enter triggers a refresh and Escape closes the window.
        AcceptButton = _refresh;
        CancelButton = close;
        SetTheme(theme);
    }

    /// <summary>
    /// A whole-fetch error overrides each window's own error, so both panels show it. The now
    /// argument drives freshness and the countdowns.
    /// </summary>
    public void UpdateUsage(UsageSnapshot? snapshot, string? error, string? warning, bool refreshing, DateTimeOffset now)
    {
        _snapshot = snapshot;
        _error = error;
        _warning = warning;
        _refreshing = refreshing;
        _fiveHour.UpdateUsage(snapshot?.FiveHour, error ?? snapshot?.FiveHourError, Palette, now);
        _weekly.UpdateUsage(snapshot?.Weekly, error ?? snapshot?.WeeklyError, Palette, now);
        // The recorded time is preferred over the fetch time whenever the snapshot carries one;
        // both are shown in local time.
        _fetched.Text = snapshot is null ? "最終取得：未取得" : snapshot.RecordedAt is { } recorded ? $"最終取得：{recorded.ToLocalTime():MM/dd HH:mm:ss}（Claudeデスクトップの記録時刻）" : $"最終取得：{snapshot.FetchedAt.ToLocalTime():MM/dd HH:mm:ss}";
        _fetched.ForeColor = Palette.Muted;
        // Priority: error, then refreshing, then the fallback note (only when both a recorded time
        // and a fallback reason exist), then the default hint.
        var statusText = error is not null
            ? error
            : refreshing ? "利用状況を更新しています…"
            : snapshot?.RecordedAt is not null && snapshot.FallbackReason is { } fallback ? "Claudeデスクトップの記録を表示しています。" + fallback
            : "通知領域のアイコンには5時間枠の残りを表示します。";
        // The warning goes on its own line after the status text, whatever that text is.
        _status.Text = warning is null ? statusText : statusText + Environment.NewLine + warning;
        _status.ForeColor = error is not null ? Palette.Red : Palette.Muted;
        // Disabled while refreshing, so neither a click nor Enter raises another refresh request.
        _refresh.Enabled = !refreshing;
    }

    /// <summary>
    /// Uses the current time, so countdowns and freshness are worked out again along with the
    /// colours.
    /// </summary>
    protected override void OnPaletteChanged() => UpdateUsage(_snapshot, _error, _warning, _refreshing, DateTimeOffset.UtcNow);

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        if (disposing)
        {
            _appIcon.Dispose();
        }
    }

    private sealed class QuotaPanel : TableLayoutPanel
    {
        private readonly Label _percent = new();
        private readonly Label _reset = new();
        private readonly Label _countdown = new();
        private readonly Label _note = new();
        private readonly QuotaBar _bar = new();

        public QuotaPanel(string title)
        {
            Dock = DockStyle.Fill;
            Tag = "surface";
            Padding = new Padding(16, 12, 16, 10);
            ColumnCount = 1;
            RowCount = 6;
            // Heights are title 28, percent 84, bar 14, reset 32 and countdown 28; the note row
            // takes the rest.
            foreach (var height in new[] { 28, 84, 14, 32, 28 })
            {
                RowStyles.Add(new RowStyle(SizeType.Absolute, height));
            }
            RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            Controls.Add(new Label
            {
                Text = title,
                Dock = DockStyle.Fill,
                Font = new Font("Yu Gothic UI", 11f, FontStyle.Bold)
            }, 0, 0);
            _percent.Dock = DockStyle.Fill;
            _percent.Font = new Font("Segoe UI", 44f, FontStyle.Bold);
            _percent.TextAlign = ContentAlignment.MiddleLeft;
            Controls.Add(_percent, 0, 1);
            _bar.Dock = DockStyle.Fill;
            Controls.Add(_bar, 0, 2);
            foreach (var label in new[] { _reset, _countdown, _note })
            {
                label.Dock = DockStyle.Fill;
                label.TextAlign = ContentAlignment.MiddleLeft;
                label.AutoEllipsis = true;
            }
            // The note alone is top-aligned after the shared setup above.
            _note.TextAlign = ContentAlignment.TopLeft;
            Controls.Add(_reset, 0, 3);
            Controls.Add(_countdown, 0, 4);
            Controls.Add(_note, 0, 5);
        }

        public void UpdateUsage(UsageWindow? window, string? error, ThemePalette palette, DateTimeOffset now)
        {
            // Data is shown only when there is no error and the window is still fresh at now;
            // otherwise the percent shows "--" and the bar is empty.
            var fresh = error is null && window?.IsFresh(now) == true ? window : null;
            _percent.Text = fresh is null ? "-- %" : $"{fresh.RemainingPercent} %";
            _percent.ForeColor = palette.QuotaColor(fresh?.RemainingPercent);
            _bar.UpdateValue(fresh?.RemainingPercent, palette);
            _reset.Text = fresh?.ResetsAt is { } reset ? $"リセット：{reset.ToLocalTime():MM/dd HH:mm}" : "リセット：不明";
            _countdown.Text = fresh?.ResetsAt is { } resetTime ? "あと " + FormatRemaining(resetTime - now) : "";
            _countdown.ForeColor = palette.Muted;
            // Note priority: the error, then no data yet, then data that has expired, then the
            // normal explanation.
            _note.Text = error ?? (window is null ? "この利用枠のデータは未取得です。" : fresh is null ? "期限切れのため再取得が必要です。" : "使用可能な残り割合です。");
            _note.ForeColor = error is null ? palette.Muted : palette.Red;
        }

        /// <summary>
        /// For 1 day 5 hours 30 minutes this gives 1 day 5 hours; for 2 hours 45 minutes, 2 hours
        /// 45 minutes. Under an hour it rounds up, so 30 seconds gives 1 minute, and a time that
        /// has already passed also shows 1 minute because of Math.Max.
        /// </summary>
        private static string FormatRemaining(TimeSpan remaining)
        {
            if (remaining.TotalDays >= 1)
            {
                return $"{(int)remaining.TotalDays}日{remaining.Hours}時間";
            }
            if (remaining.TotalHours >= 1)
            {
                return $"{(int)remaining.TotalHours}時間{remaining.Minutes}分";
            }
            return $"{Math.Max(1, (int)Math.Ceiling(remaining.TotalMinutes))}分";
        }
    }

    private sealed class QuotaBar : Control
    {
        private int? _remaining;
        /// <summary>
        /// Light colours are used until the first UpdateValue call.
        /// </summary>
        private ThemePalette _palette = ThemePalette.Light;

        public QuotaBar()
        {
            DoubleBuffered = true;
            SetStyle(ControlStyles.UserPaint, true);
        }

        public void UpdateValue(int? remaining, ThemePalette palette)
        {
            _remaining = remaining;
            _palette = palette;
            // Gives screen readers the value, since the bar draws no text.
            AccessibleDescription = remaining is null ? "取得できません" : $"残り{remaining}%";
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.Clear(_palette.Track);
            using var brush = new SolidBrush(_palette.QuotaColor(_remaining));
            // Multiplies before dividing so the integer result is not cut to zero: a width of 300
            // at 37% fills 300 * 37 / 100 = 111 pixels, and null fills nothing.
            e.Graphics.FillRectangle(brush, 0, 0, ClientSize.Width * (_remaining ?? 0) / 100, ClientSize.Height);
        }
    }
}
