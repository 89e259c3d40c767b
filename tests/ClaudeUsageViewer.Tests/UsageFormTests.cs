using ClaudeUsageViewer.Core;

namespace ClaudeUsageViewer.Tests;

public sealed class UsageFormTests
{
    private static void Wait(Task task)
    {
        while (!task.IsCompleted)
        {
            UiThread.Pump(TimeSpan.FromMilliseconds(50));
        }
        task.GetAwaiter().GetResult();
    }

    [Fact]
    public void UsageWindowChartsTheReportAndReloads() => UiThread.Run(() =>
    {
        var today = DateOnly.FromDateTime(DateTime.Now);
        var loads = 0;
        using var usage = new UsageForm(_ => { loads++; return UsageForm.DemoReport(today); }, ThemeMode.Light, demo: true, loadOnShow: false);
        usage.Show();
        Wait(usage.LoadAsync());

        var charts = SettingsTests.Descendants(usage).OfType<UsageChart>().ToList();
        Assert.Equal(["入力トークン", "入力キャッシュ（ヒット）", "入力キャッシュ（ミス）", "出力トークン"], charts[0].Data.Select(series => series.Name));
        Assert.Contains(charts[0].Data, series => series.Values.Sum() > 0);
        var status = SettingsTests.Descendants(usage).OfType<Label>().Single(label => label.Text.Contains("メッセージ"));
        Assert.Contains("合計 $", status.Text);

        SettingsTests.Descendants(usage).OfType<Button>().Single(button => button.Text == "出力トークン").PerformClick();
        Assert.Equal("出力トークン", charts[0].Data.Single().Name);
        SettingsTests.Descendants(usage).OfType<Button>().Single(button => button.Text == "再集計").PerformClick();
        UiThread.Pump(TimeSpan.FromSeconds(0.5));
        Assert.Equal(2, loads);
    });

    [Fact]
    public void UsageWindowShowsWhyLogsCannotBeRead() => UiThread.Run(() =>
    {
        using var usage = new UsageForm(_ => throw new UsageUnavailableException("ログがありません。"), ThemeMode.Dark, loadOnShow: false);
        usage.Show();
        Wait(usage.LoadAsync());

        Assert.Contains(SettingsTests.Descendants(usage).OfType<Label>(), label => label.Text == "ログがありません。");
    });
}
