// Stand-in for the usage endpoints of api.anthropic.com (/api/oauth/usage, Claude Code's login) and
// claude.ai (/api/organizations/<org>/usage, the desktop app's login), which cannot be reached here.
// It serves 127.0.0.1 only and keeps its accounts and windows in a JSON state file that the tester
// edits while it runs:
//   {"token": "...", "token_organization": "<org>", "session": "...",
//    "organizations": {"<org>": {"five_hour": {"utilization": 25, "resets_at": "..."},
//                                "seven_day": {"utilization": 40, "resets_at": "..."} or null}}}
// A window whose reset time has passed starts anew (utilization 0, the next reset) and is written
// back to the file.
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace ClaudeStubs;

public static class UsageServer
{
    public static void Run(int port, string statePath)
    {
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        Console.Error.WriteLine($"usage server on http://127.0.0.1:{port}/, state {statePath}");
        while (true)
        {
            var context = listener.GetContext();
            var (status, body) = Answer(context.Request, statePath);
            Console.Error.WriteLine($"{context.Request.HttpMethod} {context.Request.Url.AbsolutePath} -> {status}");
            var bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }

    private static (int Status, string Body) Answer(HttpListenerRequest request, string statePath)
    {
        var state = JsonNode.Parse(File.ReadAllText(statePath))!;
        var path = request.Url.AbsolutePath.Split('/');
        string? organization;
        if (request.Url.AbsolutePath == "/api/oauth/usage")
        {
            if (request.Headers["anthropic-beta"] != "oauth-2025-04-20")
            {
                return (400, Error("missing anthropic-beta: oauth-2025-04-20"));
            }
            if (request.Headers["Authorization"] != "Bearer " + (string?)state["token"])
            {
                return (401, Error("invalid bearer token"));
            }
            organization = (string?)state["token_organization"];
        }
        else if (path is ["", "api", "organizations", var requested, "usage"])
        {
            if (request.Cookies["sessionKey"]?.Value != (string?)state["session"])
            {
                return (401, Error("invalid session"));
            }
            organization = Uri.UnescapeDataString(requested);
        }
        else
        {
            return (404, Error("not found"));
        }

        if (organization is null || state["organizations"]?[organization] is not JsonObject windows)
        {
            return (403, Error("no access to this organization"));
        }
        var now = DateTimeOffset.UtcNow;
        var rolled = Roll(windows["five_hour"], TimeSpan.FromHours(5), now) | Roll(windows["seven_day"], TimeSpan.FromDays(7), now);
        if (rolled)
        {
            File.WriteAllText(statePath, state.ToJsonString(new() { WriteIndented = true }));
        }
        return (200, new JsonObject
        {
            ["five_hour"] = windows["five_hour"]?.DeepClone(),
            ["seven_day"] = windows["seven_day"]?.DeepClone()
        }.ToJsonString());
    }

    /// <summary>Starts a new window once the reset time has passed.</summary>
    private static bool Roll(JsonNode? window, TimeSpan length, DateTimeOffset now)
    {
        if (window?["resets_at"] is not { } value || DateTimeOffset.Parse((string)value!) is var resetsAt && resetsAt > now)
        {
            return false;
        }
        while (resetsAt <= now)
        {
            resetsAt += length;
        }
        window["utilization"] = 0.0;
        window["resets_at"] = resetsAt.ToString("o");
        return true;
    }

    private static string Error(string message) => new JsonObject { ["error"] = message }.ToJsonString();
}
