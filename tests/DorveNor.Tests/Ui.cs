using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace DorveNor.Tests;

/// <summary>
/// Runs each test on one long-lived UI thread, as the launcher's own message loop would.
/// </summary>
static class Ui
{
    private static readonly BlockingCollection<Action> work = new BlockingCollection<Action>();

    static Ui()
    {
        var thread = new Thread(() => { foreach (Action action in work.GetConsumingEnumerable()) action(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    public static void Run(Action test)
    {
        ExceptionDispatchInfo? error = null;
        using var done = new ManualResetEventSlim();
        work.Add(() => { try { test(); } catch (Exception e) { error = ExceptionDispatchInfo.Capture(e); } finally { done.Set(); } });
        done.Wait();
        error?.Throw();
    }
}

/// <summary>
/// A shown Form1, driven through its controls. Message boxes (forms under Mono) are answered from a
/// timer, so that a modal loop started by a click is answered too: Yes where the box asks, else OK.
/// </summary>
sealed class Launcher : IDisposable
{
    public readonly Form1 Form = new Form1();
    public readonly List<string> Messages = new List<string>();
    private readonly List<(Func<bool> Ready, Action Act)> steps = new List<(Func<bool>, Action)>();
    private readonly System.Windows.Forms.Timer answerer = new System.Windows.Forms.Timer { Interval = 50 };

    public Launcher()
    {
        answerer.Tick += (_, _) => Answer();
        answerer.Start();
        Form.Show();
        var statusTimer = (System.Windows.Forms.Timer)typeof(Form1).GetField("statusTimer", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Form);
        Until(() => statusTimer.Enabled);
    }

    public Button Button(string text) => Form.Controls.OfType<Button>().Single(b => b.Text == text);
    public T At<T>(int x, int y) where T : Control => Form.Controls.OfType<T>().Single(c => c.Bounds.Contains(x, y));

    /// <summary>Runs an action from the timer once a condition holds, for use inside a modal dialog.</summary>
    public void When(Func<bool> ready, Action act) => steps.Add((ready, act));

    public void Until(Func<bool> done, int seconds = 30)
    {
        DateTime end = DateTime.Now.AddSeconds(seconds);
        while (!done())
        {
            if (DateTime.Now > end) throw new TimeoutException("Gave up waiting; messages: " + string.Join(" | ", Messages));
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    private void Answer()
    {
        Form? box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm" && f.Visible && f.DialogResult == DialogResult.None);
        if (box != null)
        {
            Messages.Add((string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(box));
            Button[] buttons = box.Controls.OfType<Button>().ToArray();
            (buttons.FirstOrDefault(b => b.Text == "Yes") ?? buttons.First(b => b.Text == "OK")).PerformClick();
        }
        else if (steps.Count > 0 && steps[0].Ready())
        {
            // A step may open a modal box; run it from the message loop, not inside this tick,
            // so that the timer goes on ticking to answer that box.
            Action act = steps[0].Act;
            steps.RemoveAt(0);
            Form.BeginInvoke(act);
        }
    }

    public void Dispose()
    {
        answerer.Dispose();
        if (!Form.IsDisposed) Form.Close();
    }
}
