#nullable enable
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;

namespace Tests;

// Every form of the tests runs on one thread of its own with the WinForms context, so awaits
// come back to it (not to xunit's context). One thread for all: Mono's WinForms context posts to
// the thread that made the first one.
static class Ui
{
  static readonly BlockingCollection<Action> Work = new();

  static Ui()
  {
    var ui = new Thread(() =>
    {
      SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
      foreach (var a in Work.GetConsumingEnumerable()) a();
    }) { IsBackground = true };
    ui.SetApartmentState(ApartmentState.STA);
    ui.Start();
  }

  public static void Run(Action body)
  {
    ExceptionDispatchInfo? failed = null;
    using var done = new ManualResetEventSlim();
    Work.Add(() =>
    {
      try { body(); }
      catch (Exception e) { failed = ExceptionDispatchInfo.Capture(e); }
      finally { done.Set(); }
    });
    done.Wait();
    failed?.Throw();
  }

  // Pumps the UI thread's messages until done, or fails after the given seconds.
  public static void Until(Func<bool> done, string what, int seconds = 10)
  {
    var end = DateTime.UtcNow.AddSeconds(seconds);
    while (!done())
    {
      if (DateTime.UtcNow > end) throw new TimeoutException(what);
      Application.DoEvents();
      Thread.Sleep(10);
    }
  }

  // Answers a question on screen as a user would: presses that button of the open dialog.
  public static System.Windows.Forms.Timer Press(string button)
  {
    var t = new System.Windows.Forms.Timer { Interval = 100 };
    t.Tick += (_, _) => Application.OpenForms.Cast<Form>().SelectMany(All).OfType<Button>()
      .FirstOrDefault(x => x.Text.Replace("&", "") == button)?.PerformClick();
    t.Start();
    return t;
  }

  public static Control[] All(Control c) => c.Controls.Cast<Control>().SelectMany(x => All(x).Prepend(x)).ToArray();
}
