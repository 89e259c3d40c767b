using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;

namespace ClaudeUsageViewer.Tests;

/// <summary>
/// One thread for every test that uses Windows Forms, as the program has one UI thread: Mono's
/// Windows Forms sends the code after an await back to the thread that first made its
/// synchronization context, and only Pump on that thread runs it.
/// </summary>
internal static class UiThread
{
    private static readonly BlockingCollection<Action> Work = [];

    static UiThread()
    {
        var thread = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            foreach (var work in Work.GetConsumingEnumerable())
            {
                work();
            }
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    public static void Run(Action test)
    {
        Exception? failure = null;
        using var done = new ManualResetEventSlim();
        Work.Add(() =>
        {
            try
            {
                test();
            }
            catch (Exception exception)
            {
                failure = exception;
            }
            finally
            {
                done.Set();
            }
        });
        done.Wait();
        if (failure is not null)
        {
            ExceptionDispatchInfo.Capture(failure).Throw();
        }
    }

    /// <summary>Runs the message loop for a while, as the program's own loop would.</summary>
    public static void Pump(TimeSpan time)
    {
        var end = DateTime.UtcNow + time;
        while (DateTime.UtcNow < end)
        {
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }
}
