using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace ClaudeUsageViewer.Core;

/// <summary>
/// Live usage through the Claude desktop app's login: its claude.ai session cookie, read from the
/// app's Chromium cookie store and sent to claude.ai (or CLAUDE_AI_BASE_URL).
/// </summary>
public sealed class ClaudeWebUsageSource(string profile, string organizationId) : IUsageSource
{
    private const string NotLoggedIn = "Claudeデスクトップのログイン情報が見つかりません。Claudeデスクトップでログインしてください。";
    private readonly HttpClient _client = new(new HttpClientHandler { UseCookies = false });

    /// <summary>The profile setting, else %APPDATA%\Claude.</summary>
    internal static string ProfileDirectory(string profile) =>
        profile.Length > 0
            ? profile
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Claude");

    public async Task<UsageSnapshot> ReadAsync(CancellationToken cancellationToken)
    {
        var cookies = ReadCookies(ProfileDirectory(profile));
        if (!cookies.TryGetValue("sessionKey", out var session))
        {
            throw new UsageUnavailableException(NotLoggedIn);
        }
        // The organization last opened in the app serves when none is set.
        var organization = organizationId.Length > 0 ? organizationId
            : cookies.TryGetValue("lastActiveOrg", out var active) ? active
            : throw new UsageUnavailableException("Claudeデスクトップの組織がわかりません。設定で組織IDを入力してください。");

        using var request = new HttpRequestMessage(
            HttpMethod.Get,
            UsageApi.BaseUrl("CLAUDE_AI_BASE_URL", "https://claude.ai") + "/api/organizations/" + Uri.EscapeDataString(organization) + "/usage");
        request.Headers.Add("Cookie", "sessionKey=" + session);
        return await UsageApi.GetAsync(
            _client,
            request,
            "claude.ai",
            "Claudeデスクトップのログインが無効か、この組織の利用状況を見る権限がありません。Claudeデスクトップで再ログインしてください。",
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The claude.ai cookies sessionKey and lastActiveOrg. Chromium encrypts them with AES-256-GCM
    /// under a key that Local State keeps protected by DPAPI for the current user.
    /// </summary>
    private static Dictionary<string, string> ReadCookies(string directory)
    {
        var localState = Path.Combine(directory, "Local State");
        var database = Path.Combine(directory, "Network", "Cookies");
        if (!File.Exists(localState) || !File.Exists(database))
        {
            throw new UsageUnavailableException(NotLoggedIn);
        }

        byte[] key;
        using (var document = JsonDocument.Parse(File.ReadAllText(localState)))
        {
            var encryptedKey = document.RootElement.TryGetProperty("os_crypt", out var crypt) ? UsageApi.Text(crypt, "encrypted_key") : null;
            // The stored key is "DPAPI" followed by the protected blob.
            key = ProtectedData.Unprotect(
                Convert.FromBase64String(encryptedKey ?? throw new UsageUnavailableException(NotLoggedIn)).Skip(5).ToArray(),
                null,
                DataProtectionScope.CurrentUser);
        }

        var cookies = new Dictionary<string, string>(StringComparer.Ordinal);
        using var connection = new SqliteConnection(
            new SqliteConnectionStringBuilder { DataSource = database, Mode = SqliteOpenMode.ReadOnly }.ToString());
        connection.Open();
        using var version = connection.CreateCommand();
        version.CommandText = "SELECT value FROM meta WHERE key = $key";
        version.Parameters.AddWithValue("$key", "version");
        // From database version 24 on, each plain value starts with SHA-256 of its host.
        var hashedHost = Convert.ToInt32(version.ExecuteScalar() ?? 0) >= 24;
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT name, value, encrypted_value FROM cookies WHERE host_key = $host AND name IN ($session, $organization)";
        command.Parameters.AddWithValue("$host", ".claude.ai");
        command.Parameters.AddWithValue("$session", "sessionKey");
        command.Parameters.AddWithValue("$organization", "lastActiveOrg");
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var encrypted = (byte[])reader["encrypted_value"];
            cookies[reader.GetString(0)] = encrypted.Length == 0 ? reader.GetString(1) : Decrypt(encrypted, key, hashedHost);
        }
        return cookies;
    }

    /// <summary>"v10", a 12-byte nonce, then the AES-256-GCM ciphertext with its 16-byte tag.</summary>
    private static string Decrypt(byte[] encrypted, byte[] key, bool hashedHost)
    {
        var cipher = new GcmBlockCipher(new AesEngine());
        cipher.Init(false, new AeadParameters(new KeyParameter(key), 128, encrypted.Skip(3).Take(12).ToArray()));
        var plain = new byte[cipher.GetOutputSize(encrypted.Length - 15)];
        var length = cipher.ProcessBytes(encrypted, 15, encrypted.Length - 15, plain, 0);
        length += cipher.DoFinal(plain, length);
        var skip = hashedHost ? 32 : 0;
        return Encoding.UTF8.GetString(plain, skip, length - skip);
    }

    public ValueTask DisposeAsync()
    {
        _client.Dispose();
        return default;
    }
}
