// Entry of the stand-ins for the Claude servers and the Claude apps' logins (see UsageServer.cs
// and ProfileMaker.cs).
using ClaudeStubs;

switch (args)
{
    case ["serve", var port, var state]:
        UsageServer.Run(int.Parse(port), state);
        return 0;
    case ["profile", var state, var claudeConfig, var desktopProfile]:
        ProfileMaker.Write(state, claudeConfig, desktopProfile);
        return 0;
    default:
        Console.Error.WriteLine("usage: ClaudeStubs.exe serve PORT STATE.json | profile STATE.json CLAUDE_CONFIG_DIR DESKTOP_PROFILE");
        return 2;
}
