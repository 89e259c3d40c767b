// Stand-in for the logins of Claude Code and of the Claude desktop app, which cannot be installed
// here: writes a Claude Code config folder (.credentials.json, .claude.json) and a desktop profile
// (Local State with a DPAPI-protected key, Network/Cookies with the encrypted sessionKey and
// lastActiveOrg, usage-history.jsonl) in the formats those apps use, with the token, session,
// organization and windows of a usage server state file.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace ClaudeStubs;

public static class ProfileMaker
{
    public static void Write(string statePath, string claudeConfig, string desktopProfile)
    {
        var state = JsonNode.Parse(File.ReadAllText(statePath))!;
        var organization = (string)state["token_organization"]!;
        WriteClaudeCode(claudeConfig, (string)state["token"]!, organization, DateTimeOffset.UtcNow.AddDays(30));
        WriteDesktop(desktopProfile, (string)state["session"]!, organization);
        var windows = state["organizations"]![organization]!;
        File.WriteAllText(Path.Combine(desktopProfile, "usage-history.jsonl"), new JsonObject
        {
            ["recorded_at"] = DateTimeOffset.UtcNow.ToString("o"),
            ["organization_id"] = organization,
            ["five_hour"] = windows["five_hour"]?.DeepClone(),
            ["seven_day"] = windows["seven_day"]?.DeepClone()
        }.ToJsonString() + "\n");
    }

    public static void WriteClaudeCode(string claudeConfig, string token, string organization, DateTimeOffset expiresAt)
    {
        Directory.CreateDirectory(claudeConfig);
        File.WriteAllText(Path.Combine(claudeConfig, ".credentials.json"), new JsonObject
        {
            ["claudeAiOauth"] = new JsonObject { ["accessToken"] = token, ["expiresAt"] = expiresAt.ToUnixTimeMilliseconds() }
        }.ToJsonString());
        File.WriteAllText(Path.Combine(claudeConfig, ".claude.json"), new JsonObject
        {
            ["oauthAccount"] = new JsonObject { ["organizationUuid"] = organization }
        }.ToJsonString());
    }

    /// <summary>Local State and a version-24 Chromium cookie database with the claude.ai cookies.</summary>
    public static void WriteDesktop(string desktopProfile, string session, string organization)
    {
        Directory.CreateDirectory(Path.Combine(desktopProfile, "Network"));
        var key = new byte[32];
        using (var random = RandomNumberGenerator.Create())
        {
            random.GetBytes(key);
        }
        var protectedKey = ProtectedData.Protect(key, null, DataProtectionScope.CurrentUser);
        File.WriteAllText(Path.Combine(desktopProfile, "Local State"), new JsonObject
        {
            ["os_crypt"] = new JsonObject { ["encrypted_key"] = Convert.ToBase64String(Encoding.ASCII.GetBytes("DPAPI").Concat(protectedKey).ToArray()) }
        }.ToJsonString());

        var database = Path.Combine(desktopProfile, "Network", "Cookies");
        File.Delete(database);
        using var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = database, Pooling = false }.ToString());
        connection.Open();
        using var schema = connection.CreateCommand();
        schema.CommandText = "CREATE TABLE meta (key LONGVARCHAR NOT NULL UNIQUE PRIMARY KEY, value LONGVARCHAR);"
            + "INSERT INTO meta VALUES ('version', '24');"
            + "CREATE TABLE cookies (host_key TEXT NOT NULL, name TEXT NOT NULL, value TEXT NOT NULL, path TEXT NOT NULL, encrypted_value BLOB NOT NULL);";
        schema.ExecuteNonQuery();
        foreach (var (name, value) in new[] { ("sessionKey", session), ("lastActiveOrg", organization) })
        {
            using var insert = connection.CreateCommand();
            insert.CommandText = "INSERT INTO cookies VALUES ($host, $name, '', '/', $value)";
            insert.Parameters.AddWithValue("$host", ".claude.ai");
            insert.Parameters.AddWithValue("$name", name);
            insert.Parameters.AddWithValue("$value", Encrypt(key, ".claude.ai", value));
            insert.ExecuteNonQuery();
        }
    }

    /// <summary>"v10", a 12-byte nonce and AES-256-GCM of SHA-256(host) followed by the value.</summary>
    private static byte[] Encrypt(byte[] key, string host, string value)
    {
        var nonce = new byte[12];
        using (var random = RandomNumberGenerator.Create())
        {
            random.GetBytes(nonce);
        }
        byte[] plain;
        using (var sha = SHA256.Create())
        {
            plain = sha.ComputeHash(Encoding.UTF8.GetBytes(host)).Concat(Encoding.UTF8.GetBytes(value)).ToArray();
        }
        var cipher = new GcmBlockCipher(new AesEngine());
        cipher.Init(true, new AeadParameters(new KeyParameter(key), 128, nonce));
        var sealedValue = new byte[cipher.GetOutputSize(plain.Length)];
        var length = cipher.ProcessBytes(plain, 0, plain.Length, sealedValue, 0);
        cipher.DoFinal(sealedValue, length);
        return Encoding.ASCII.GetBytes("v10").Concat(nonce).Concat(sealedValue).ToArray();
    }
}
