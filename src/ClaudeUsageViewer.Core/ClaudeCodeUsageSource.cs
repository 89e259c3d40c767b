using System.Net.Http.Headers;
using System.Text.Json;

namespace ClaudeUsageViewer.Core;

/// <summary>
/// Live usage through Claude Code's login: its OAuth token from .credentials.json, sent to
/// api.anthropic.com (or ANTHROPIC_BASE_URL).
/// </summary>
public sealed class ClaudeCodeUsageSource(string organizationId) : IUsageSource
{
    private const string NotLoggedIn = "Claude Codeにログインしていません。Claude Codeでログインしてください。";
    private readonly HttpClient _client = new();

    public async Task<UsageSnapshot> ReadAsync(CancellationToken cancellationToken)
    {
        var configured = Environment.GetEnvironmentVariable("CLAUDE_CONFIG_DIR") is { Length: > 0 } directory ? directory : null;
        var credentials = Path.Combine(ClaudeCodeUsageLog.ConfigDirectory, ".credentials.json");
        if (!File.Exists(credentials))
        {
            throw new UsageUnavailableException(NotLoggedIn);
        }

        string token;
        using (var document = JsonDocument.Parse(File.ReadAllText(credentials)))
        {
            var oauth = document.RootElement.TryGetProperty("claudeAiOauth", out var value) ? value : default;
            token = UsageApi.Text(oauth, "accessToken") ?? throw new UsageUnavailableException(NotLoggedIn);
            // expiresAt is in milliseconds since 1970.
            if (oauth.TryGetProperty("expiresAt", out var expiresAt) && expiresAt.TryGetInt64(out var milliseconds)
                && DateTimeOffset.FromUnixTimeMilliseconds(milliseconds) <= DateTimeOffset.UtcNow)
            {
                throw new UsageUnavailableException("Claude Codeのログインの有効期限が切れています。Claude Codeを起動して再ログインしてください。");
            }
        }

        // Claude Code keeps its account in .claude.json beside CLAUDE_CONFIG_DIR's files, else in the
        // home folder.
        var account = Path.Combine(configured ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude.json");
        if (organizationId.Length > 0 && File.Exists(account))
        {
            using var document = JsonDocument.Parse(File.ReadAllText(account));
            var organization = document.RootElement.TryGetProperty("oauthAccount", out var oauthAccount)
                ? UsageApi.Text(oauthAccount, "organizationUuid")
                : null;
            if (organization is not null && !string.Equals(organization, organizationId, StringComparison.OrdinalIgnoreCase))
            {
                throw new UsageUnavailableException("Claude Codeのログインは設定の組織とは別の組織のものです。");
            }
        }

        using var request = new HttpRequestMessage(
            HttpMethod.Get,
            UsageApi.BaseUrl("ANTHROPIC_BASE_URL", "https://api.anthropic.com") + "/api/oauth/usage");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        request.Headers.Add("anthropic-beta", "oauth-2025-04-20");
        return await UsageApi.GetAsync(
            _client,
            request,
            "claude-code",
            "Claude Codeのログインが無効です。Claude Codeで再ログインしてください。",
            cancellationToken).ConfigureAwait(false);
    }

    public ValueTask DisposeAsync()
    {
        _client.Dispose();
        return default;
    }
}
