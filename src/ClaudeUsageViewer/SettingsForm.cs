using System.Globalization;

namespace ClaudeUsageViewer;

/// <summary>
/// Edits the settings. Save validates, writes the file and closes with OK; a mistake is shown on
/// the dialog, which stays open. Picking a theme previews it on the dialog at once.
/// </summary>
internal sealed class SettingsForm : ThemedForm
{
    private readonly string? _path;
    private readonly TextBox _profile = new() { Name = nameof(AppSettings.ClaudeProfileDirectory) };
    private readonly TextBox _organization = new() { Name = nameof(AppSettings.OrganizationId) };
    private readonly TextBox _interval = new() { Name = nameof(AppSettings.RefreshIntervalSeconds) };
    private readonly ThemeComboBox _theme = new() { Dock = DockStyle.Fill };
    private readonly CheckBox _notifyFiveHour = new() { Name = nameof(AppSettings.NotifyFiveHourReset), Text = "5時間枠のリセットを通知する", Dock = DockStyle.Fill };
    private readonly CheckBox _notifyWeekly = new() { Name = nameof(AppSettings.NotifyWeeklyReset), Text = "1週間枠のリセットを通知する", Dock = DockStyle.Fill };
    private readonly Label _error = new() { Dock = DockStyle.Fill, AutoEllipsis = true };

    public AppSettings Settings { get; private set; }

    public SettingsForm(AppSettings settings, string? path = null)
    {
        Settings = settings;
        _path = path;
        Text = "設定";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(560, 468);
        Font = new Font("Yu Gothic UI", 9f);

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(20, 12, 20, 12), ColumnCount = 1 };
        void AddRow(Control control, float height)
        {
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
            layout.Controls.Add(control);
        }
        void AddField(string caption, Control field)
        {
            AddRow(new Label { Text = caption, Dock = DockStyle.Fill, TextAlign = ContentAlignment.BottomLeft }, 28);
            AddRow(field, 40);
        }
        AddField("Claudeデスクトップのプロファイルフォルダー（空欄で既定の場所）", new ThemedInputBorder(_profile) { Dock = DockStyle.Top });
        AddField("組織ID（空欄でClaudeデスクトップが最後に開いた組織）", new ThemedInputBorder(_organization) { Dock = DockStyle.Top });
        AddField("更新間隔（秒、30〜300）", new ThemedInputBorder(_interval) { Dock = DockStyle.Top });
        AddField("テーマ", _theme);
        AddRow(_notifyFiveHour, 30);
        AddRow(_notifyWeekly, 30);
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        layout.Controls.Add(_error);

        var save = new Button { Name = "SaveSettings", Text = "保存", Size = new Size(100, 34) };
        save.Click += (_, _) => SaveSettings();
        var cancel = new Button { Text = "キャンセル", Size = new Size(100, 34), DialogResult = DialogResult.Cancel };
        // Right-to-left flow puts Cancel at the right edge with Save to its left.
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Margin = Padding.Empty };
        buttons.Controls.AddRange([cancel, save]);
        AddRow(buttons, 44);
        Controls.Add(layout);
        AcceptButton = save;
        CancelButton = cancel;

        _profile.Text = settings.ClaudeProfileDirectory;
        _organization.Text = settings.OrganizationId;
        _interval.Text = settings.RefreshIntervalSeconds.ToString(CultureInfo.InvariantCulture);
        _theme.Theme = settings.Theme;
        _notifyFiveHour.Checked = settings.NotifyFiveHourReset;
        _notifyWeekly.Checked = settings.NotifyWeeklyReset;
        _theme.SelectedIndexChanged += (_, _) => SetTheme(_theme.Theme);
        SetTheme(settings.Theme);
    }

    protected override void OnPaletteChanged() => _error.ForeColor = Palette.Red;

    private void SaveSettings()
    {
        var organization = _organization.Text.Trim();
        if (!AppSettings.IsValidOrganizationId(organization))
        {
            _error.Text = "組織IDは xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx の形で入力するか、空欄にしてください。";
            return;
        }
        if (!int.TryParse(_interval.Text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var interval)
            || !AppSettings.IsValidInterval(interval))
        {
            _error.Text = "更新間隔は30から300までの整数（秒）で入力してください。";
            return;
        }

        Settings = Settings with
        {
            ClaudeProfileDirectory = _profile.Text.Trim(),
            OrganizationId = organization,
            RefreshIntervalSeconds = interval,
            Theme = _theme.Theme,
            NotifyFiveHourReset = _notifyFiveHour.Checked,
            NotifyWeeklyReset = _notifyWeekly.Checked
        };
        Settings.Save(_path);
        DialogResult = DialogResult.OK;
    }
}
