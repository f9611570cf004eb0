using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;

// The tests share the output folder (config.json, data/, logs/, chrome/, node/, stop.flag)
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RenreRio.Tests;

internal static class Ui
{
    public static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;

    // Mono's Windows Forms serves one UI thread: every window runs on this one, one after another, as in Program
    private static readonly BlockingCollection<Action> UiQueue = StartUiThread();

    private static BlockingCollection<Action> StartUiThread()
    {
        var queue = new BlockingCollection<Action>();
        var thread = new Thread(() => { foreach (var action in queue.GetConsumingEnumerable()) action(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return queue;
    }

    /// <summary>Runs a window in its own message loop and does the work in its Shown handler, as Program does.</summary>
    public static void Run<T>(Func<T> create, Func<T, Task> work) where T : Form
    {
        Exception? error = null;
        using var closed = new ManualResetEventSlim();
        UiQueue.Add(() =>
        {
            var form = create();
            form.Shown += async (s, e) =>
            {
                try { await work(form); }
                catch (Exception ex) { error = ex; }
                form.Close();
            };
            Application.Run(form);
            closed.Set();
        });
        Assert.True(closed.Wait(TimeSpan.FromMinutes(1)), "window did not close");
        if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
    }

    public static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 150 && !done(); i++) await Task.Delay(100);
        Assert.True(done());
    }

    public static bool Shows(Form form, string text) => form.Controls.Cast<Control>().Any(c => c.Text.Contains(text));

    public static T Find<T>(Form form, string text) where T : Control => form.Controls.OfType<T>().First(c => c.Text == text);
}
