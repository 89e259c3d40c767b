namespace ClaudeUsageViewer;

internal static class Program
{
    /// <summary>
    /// No argument runs the tray program, --demo the demo tray, and --preview DIR renders every
    /// window into DIR and runs the self-checks, exiting 1 when one fails.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        if (args is ["--preview", var directory])
        {
            try
            {
                PreviewRenderer.Save(directory);
                PreviewRenderer.CheckTrayLifecycle(directory);
            }
            catch (Exception exception)
            {
                Console.Error.WriteLine(exception);
                return 1;
            }
            Console.WriteLine("Preview written to " + Path.GetFullPath(directory));
            return 0;
        }

        Application.Run(new TrayApplicationContext(args is ["--demo"]));
        return 0;
    }
}
