namespace ClaudeUsageViewer;

internal enum ThemeMode
{
    System,
    Light,
    Dark
}
