#nullable enable
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using MivaFen;
using Xunit;

namespace Tests;

public sealed class MivaFenTests
{
  const string Firm = "acme.pelnevio.example", Title = "Acme - Pelnevio";
  static readonly string Tmp = Path.Combine(Path.GetTempPath(), "mivafen-tests-" + Guid.NewGuid().ToString("N"));
  static readonly string Log = Path.Combine(Tmp, "xdg-open.log");

  static MivaFenTests()
  {
    // The app's data and the "default browser" stay in a temp folder, never the user's own.
    var stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));
    Directory.CreateDirectory(Tmp);
    EventHandler clean = (_, _) => { if (Directory.Exists(Tmp)) Directory.Delete(Tmp, true); };
    AppDomain.CurrentDomain.DomainUnload += clean;   // xunit runs tests in an AppDomain of its own
    AppDomain.CurrentDomain.ProcessExit += clean;
    Environment.SetEnvironmentVariable("XDG_DATA_HOME", Tmp);
    Environment.SetEnvironmentVariable("XDG_OPEN_LOG", Log);
    Environment.SetEnvironmentVariable("PATH", Path.Combine(stubs, "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
    Environment.SetEnvironmentVariable("WEBVIEW2_STANDIN_BASE", new Uri(Path.Combine(stubs, "site") + "/").AbsoluteUri);
    var ui = new Thread(() =>
    {
      SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
      foreach (var a in Work.GetConsumingEnumerable()) a();
    }) { IsBackground = true };
    ui.SetApartmentState(ApartmentState.STA);
    ui.Start();
  }

  [Fact]
  public void Address_BadEntryShowsTheNote_GoodEntryIsSavedForTheNextStart() => OnUi(() =>
  {
    Assert.Null(Program.SavedFirm());   // first start
    bool openAfterBad = false;
    string note = "";
    using var ask = new AddressForm();
    ask.Shown += (_, _) =>
    {
      var box = ask.Controls.OfType<TextBox>().Single();
      var go = ask.Controls.OfType<Button>().Single();
      box.Text = "not a firm!";
      go.PerformClick();
      openAfterBad = ask.Visible;
      note = string.Concat(ask.Controls.OfType<Label>().Select(l => l.Text));
      box.Text = " Acme ";
      go.PerformClick();
      if (ask.Visible) ask.Close();   // so a failure cannot hang the test
    };
    Assert.Equal(DialogResult.OK, ask.ShowDialog());
    Assert.True(openAfterBad);
    Assert.Contains("isn't a Pelnevio address", note);
    Assert.Equal(Firm, ask.Host);

    Program.SaveFirm(ask.Host!);
    Assert.Equal(Firm, Program.SavedFirm());
    File.WriteAllText(Path.Combine(Program.DataDir, "firm-address.txt"), "evil.example.com\0\u00ff");
    Assert.Null(Program.SavedFirm());
    Program.ForgetFirm();
    Assert.Null(Program.SavedFirm());
  });

  [Fact]
  public void Navigation_InsideStaysInTheWindow_OutsideGoesToTheBrowser() => OnUi(() =>
  {
    using var main = new MainForm(Firm);
    main.Show();
    var cw = Ready(main);

    Click(main, "Inside page");
    Until(() => cw.Source == $"https://{Firm}/?page=inside", "inside link loads in the window");

    Click(main, "Outside site");
    Until(() => Logged("https://example.org/"), "outside link goes to xdg-open");
    Assert.Equal($"https://{Firm}/?page=inside", cw.Source);

    Click(main, "Inside page, new window");
    Until(() => Windows().Length == 2, "inside new window opens a child");
    var child = Windows().Single(f => f != main);
    Assert.Equal($"https://{Firm}/?page=new", Ready(child).Source);
    Click(child, "Close window");
    Until(() => Windows().Length == 1, "window.close closes the child");

    Click(main, "Outside page, new window");
    Until(() => Logged("https://example.org/new"), "outside new window goes to xdg-open");
    Assert.Single(Windows());
  });

  [Theory]
  [InlineData("acme", Firm)]
  [InlineData(" HTTPS://Acme.Pelnevio.Example/login?next=/ ", Firm)]
  [InlineData("http://acme.staging.pelnevio.example", "acme.staging.pelnevio.example")]
  [InlineData("", null)]
  [InlineData("a.b.pelnevio.example", null)]
  [InlineData("-acme", null)]
  [InlineData("acme_1", null)]
  [InlineData("acme.pelnevio.example.evil.com", null)]
  [InlineData("evil.com/acme.pelnevio.example", null)]
  public void Normalize_AcceptsOnlyFirmHosts(string typed, string? host)
    => Assert.Equal(host, Program.Normalize(typed));

  [Theory]
  [InlineData("https://acme.pelnevio.example/x", true, false)]
  [InlineData("https://login.microsoftonline.com/common", true, false)]
  [InlineData("http://acme.pelnevio.example/", false, false)]
  [InlineData("https://other.pelnevio.example/", false, false)]
  [InlineData("https://x.acme.pelnevio.example/", false, false)]
  [InlineData("https://acme.pelnevio.example.evil.com/", false, false)]
  [InlineData("http://127.0.0.1:47816/connect?server=s&key=k", false, true)]
  [InlineData("http://localhost:47816/connect", false, true)]
  [InlineData("https://127.0.0.1:47816/connect", false, false)]
  [InlineData("http://127.0.0.1:47817/connect", false, false)]
  [InlineData("http://127.0.0.1:47816/hello", false, false)]
  public void Inside_And_HelperConnect(string url, bool inside, bool helper)
  {
    Assert.Equal(inside, Program.Inside(new Uri(url), Firm));
    Assert.Equal(helper, Program.HelperConnect(new Uri(url)));
  }

  static MainForm[] Windows() => Application.OpenForms.OfType<MainForm>().ToArray();

  static bool Logged(string url) => File.Exists(Log) && File.ReadAllLines(Log).Contains(url);

  // Waits for the window's page to load; the window title follows the page title.
  static Microsoft.Web.WebView2.Core.CoreWebView2 Ready(Form f)
  {
    var web = f.Controls.OfType<WebView2>().Single();
    Until(() => web.CoreWebView2 != null && f.Text == Title, "page loads and titles the window");
    return web.CoreWebView2;
  }

  static void Click(Control c, string link)
  {
    All(c).OfType<Button>().First(x => x.Text == link).PerformClick();
  }

  static Control[] All(Control c) => c.Controls.Cast<Control>().SelectMany(x => All(x).Prepend(x)).ToArray();

  static void Until(Func<bool> done, string what)
  {
    var end = DateTime.UtcNow.AddSeconds(10);
    while (!done())
    {
      if (DateTime.UtcNow > end) throw new TimeoutException(what);
      Application.DoEvents();
      Thread.Sleep(10);
    }
  }

  // All forms run on one thread of their own with the WinForms context, so the awaits in MainForm
  // come back to it (not to xunit's context). One thread for every test: Mono's WinForms context
  // posts to the thread that made the first one.
  static readonly BlockingCollection<Action> Work = new();

  static void OnUi(Action body)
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
}
