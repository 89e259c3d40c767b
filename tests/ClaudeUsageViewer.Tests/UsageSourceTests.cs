using System.Net;
using System.Net.Sockets;
using System.Text;
using ClaudeStubs;
using ClaudeUsageViewer.Core;

namespace ClaudeUsageViewer.Tests;

/// <summary>
/// The sources as TrayApplicationContext.CreateSource joins them, against a listener on this
/// machine and logins written with the profile maker.
/// </summary>
public sealed class UsageSourceTests : IDisposable
{
    private const string Organization = "11111111-1111-4111-8111-111111111111";
    private const string Usage = """{"five_hour":{"utilization":25.0,"resets_at":"2099-01-01T00:00:00.5+00:00"},"seven_day":{"utilization":40.4,"resets_at":"2099-01-05T00:00:00+00:00"}}""";
    private readonly string _root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
    private readonly HttpListener _listener = new();
    private readonly Dictionary<string, string?> _saved = [];
    private readonly List<string> _requests = [];
    private (int Status, string Body) _answer = (200, Usage);

    public UsageSourceTests()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var address = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
        probe.Stop();
        _listener.Prefixes.Add(address + "/");
        _listener.Start();
        _ = Task.Run(Serve);
        foreach (var (name, value) in new[] { ("CLAUDE_CONFIG_DIR", Config), ("ANTHROPIC_BASE_URL", address), ("CLAUDE_AI_BASE_URL", address) })
        {
            _saved[name] = Environment.GetEnvironmentVariable(name);
            Environment.SetEnvironmentVariable(name, value);
        }
    }

    private string Config => Path.Combine(_root, "claude");
    private string Desktop => Path.Combine(_root, "desktop");

    public void Dispose()
    {
        foreach (var (name, value) in _saved)
        {
            Environment.SetEnvironmentVariable(name, value);
        }
        _listener.Close();
        Directory.Delete(_root, true);
    }

    private async Task Serve()
    {
        while (_listener.IsListening)
        {
            var context = await _listener.GetContextAsync();
            var request = context.Request;
            lock (_requests)
            {
                _requests.Add(string.Join(" ", new[] { request.Url.AbsolutePath, request.Headers["Authorization"], request.Headers["anthropic-beta"], request.Headers["Cookie"] }.Where(part => part is not null)));
            }
            var body = Encoding.UTF8.GetBytes(_answer.Body);
            context.Response.StatusCode = _answer.Status;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }

    private FallbackUsageSource Source(string organizationId = "") => new(
        new ClaudeCodeUsageSource(organizationId),
        new ClaudeWebUsageSource(Desktop, organizationId),
        new ClaudeUsageHistorySource(Desktop, organizationId));

    private void WriteHistory(params string[] lines)
    {
        Directory.CreateDirectory(Desktop);
        File.WriteAllLines(Path.Combine(Desktop, "usage-history.jsonl"), lines);
    }

    [Fact]
    public async Task ClaudeCodeLoginReadsLiveUsage()
    {
        ProfileMaker.WriteClaudeCode(Config, "code-token", Organization, DateTimeOffset.UtcNow.AddHours(1));

        var snapshot = await Source(Organization).ReadAsync(CancellationToken.None);

        Assert.Equal(["/api/oauth/usage Bearer code-token oauth-2025-04-20"], _requests);
        Assert.Equal((25, 40, null), (snapshot.FiveHour!.UsedPercent, snapshot.Weekly!.UsedPercent, snapshot.FallbackReason));
        Assert.Equal(new DateTimeOffset(2099, 1, 1, 0, 0, 0, 500, TimeSpan.Zero), snapshot.FiveHour.ResetsAt);
    }

    [Fact]
    public async Task DesktopLoginReadsLiveUsageWithoutClaudeCode()
    {
        ProfileMaker.WriteDesktop(Desktop, "web-session", Organization);

        var snapshot = await Source().ReadAsync(CancellationToken.None);

        Assert.Equal([$"/api/organizations/{Organization}/usage sessionKey=web-session"], _requests);
        Assert.Equal((75, 60), (snapshot.FiveHour!.RemainingPercent, snapshot.Weekly!.RemainingPercent));
        Assert.Null(snapshot.RecordedAt);
    }

    [Fact]
    public async Task DesktopRecordServesWhenBothLoginsFail()
    {
        ProfileMaker.WriteClaudeCode(Config, "code-token", Organization, DateTimeOffset.UtcNow.AddHours(1));
        ProfileMaker.WriteDesktop(Desktop, "web-session", Organization);
        WriteHistory(
            $$"""{"recorded_at":"2026-12-15T10:00:00Z","organization_id":"{{Organization}}","five_hour":{"utilization":10},"seven_day":{"utilization":20} }""",
            $$"""{"recorded_at":"2026-12-15T11:00:00Z","organization_id":"{{Organization}}","five_hour":{"utilization":30},"seven_day":{"utilization":50} }""",
            "not a record",
            """{"recorded_at":"2026-12-15T12:00:00Z","organization_id":"22222222-2222-4222-8222-222222222222","five_hour":{"utilization":90}}""");
        _answer = (401, "{}");

        var snapshot = await Source(Organization).ReadAsync(CancellationToken.None);

        Assert.Equal(2, _requests.Count);
        Assert.Equal((30, 50), (snapshot.FiveHour!.UsedPercent, snapshot.Weekly!.UsedPercent));
        Assert.Equal(DateTimeOffset.Parse("2026-12-15T11:00:00Z"), snapshot.RecordedAt);
        Assert.StartsWith("Claude Codeのログインが無効です。", snapshot.FallbackReason);
    }

    [Fact]
    public async Task LoginsThatCannotServeSayWhy()
    {
        async Task<string> Failure(IUsageSource source) =>
            (await Assert.ThrowsAsync<UsageUnavailableException>(() => source.ReadAsync(CancellationToken.None))).Message;

        ProfileMaker.WriteClaudeCode(Config, "code-token", Organization, DateTimeOffset.UtcNow.AddMinutes(-1));
        Assert.Contains("有効期限", await Failure(new ClaudeCodeUsageSource("")));
        ProfileMaker.WriteClaudeCode(Config, "code-token", Organization, DateTimeOffset.UtcNow.AddHours(1));
        Assert.Contains("別の組織", await Failure(new ClaudeCodeUsageSource("22222222-2222-4222-8222-222222222222")));
        Assert.Empty(_requests);

        _answer = (401, "{}");
        Assert.Contains("ログインが無効", await Failure(new ClaudeCodeUsageSource(Organization)));

        _answer = (200, """{"five_hour":{"utilization":5,"resets_at":null},"seven_day":null}""");
        var snapshot = await new ClaudeCodeUsageSource("").ReadAsync(CancellationToken.None);
        Assert.Equal((95, null, null), (snapshot.FiveHour!.RemainingPercent, snapshot.FiveHour.ResetsAt, snapshot.Weekly));
        Assert.Equal("このアカウントから1週間枠が返されませんでした。", snapshot.WeeklyError);
        Assert.Null(snapshot.FiveHourError);
    }

    [Fact]
    public async Task FallbackThrowsTheFirstFailureAndNeverSwallowsCancellation()
    {
        var failure = await Assert.ThrowsAsync<UsageUnavailableException>(() => Source().ReadAsync(CancellationToken.None));
        Assert.StartsWith("Claude Codeにログインしていません。", failure.Message);

        ProfileMaker.WriteClaudeCode(Config, "code-token", Organization, DateTimeOffset.UtcNow.AddHours(1));
        WriteHistory($$"""{"recorded_at":"2026-12-15T11:00:00Z","organization_id":"{{Organization}}","five_hour":{"utilization":30} }""");
        using var cancellation = new CancellationTokenSource();
        cancellation.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Source().ReadAsync(cancellation.Token));
    }

    [Fact]
    public void TrayRefreshesFromTheLiveSourceAndShowsItsFailure() => UiThread.Run(() =>
    {
        ProfileMaker.WriteClaudeCode(Config, "code-token", Organization, DateTimeOffset.UtcNow.AddHours(1));
        var context = new TrayApplicationContext(false);
        try
        {
            context.ShowDetails();
            var details = Application.OpenForms.OfType<DetailsForm>().Single();
            IEnumerable<string> Texts() => SettingsTests.Descendants(details).OfType<Label>().Select(label => label.Text);
            UiThread.Pump(TimeSpan.FromSeconds(1.5));
            Assert.Contains("75 %", Texts());

            // 今すぐ更新 reads again at once; the failure replaces both windows.
            _answer = (401, "{}");
            SettingsTests.Descendants(details).OfType<Button>().Single(button => button.Text == "今すぐ更新").PerformClick();
            UiThread.Pump(TimeSpan.FromSeconds(1));
            Assert.Equal(2, _requests.Count);
            Assert.DoesNotContain("75 %", Texts());
            Assert.Contains(Texts(), text => text.StartsWith("Claude Codeのログインが無効です。", StringComparison.Ordinal));
        }
        finally
        {
            context.ExitThread();
        }
    });
}
