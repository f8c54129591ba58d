/*
 * Tests for the desktop window app. They cover the address form and the saved firm file in
 * `Program.DataDir`, navigation inside WebView2 windows, pure host checks through `Normalize`,
 * `Inside` and `HelperConnect`, and whether starting the app also starts the helper. The helper
 * process is found by scanning `/proc` command lines. The saved firm is shared state: tests save
 * it and then call `ForgetFirm` so the next start asks again.
 */
#nullable enable
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using MivaFen;
using Xunit;

namespace Tests;

public sealed class MivaFenTests
{
  const string Firm = "acme.pelnevio.example", Title = "Acme - Pelnevio";

  [Fact]
  public void Address_BadEntryShowsTheNote_GoodEntryIsSavedForTheNextStart() => Ui.Run(() =>
  {
    // The test expects that no firm is saved before it runs.
    Assert.Null(Program.SavedFirm());   // first start
    bool openAfterBad = false;
    string note = "";
    using var ask = new AddressForm();
    // `Shown` fires inside the modal loop, so the handler drives the form. A bad entry must leave
    // it open with a note, and " Acme " is trimmed and expanded to the full host, which closes the
    // form with OK.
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
    // A saved file that is not a valid firm host makes `SavedFirm` return null.
    File.WriteAllText(Path.Combine(Program.DataDir, "firm-address.txt"), "evil.example.com\0\u00ff");
    Assert.Null(Program.SavedFirm());
    Program.ForgetFirm();
    Assert.Null(Program.SavedFirm());
  });

  [Fact]
  public void Navigation_InsideStaysInTheWindow_OutsideLeavesIt() => Ui.Run(() =>
  {
    using var main = new MainForm(Firm);
    main.Show();
    var cw = Ready(main);

    Click(main, "Inside page");
    Ui.Until(() => cw.Source == $"https://{Firm}/?page=inside", "inside link loads in the window");

    // Mono 6.8 cannot start a default browser (UseShellExecute), so OpenOutside's hand-off
    // reaches xdg-open only elsewhere; here the window must stay where it was.
    Click(main, "Outside site");
    // Clicking an outside link must leave the window's source unchanged.
    Assert.Equal($"https://{Firm}/?page=inside", cw.Source);

    Click(main, "Inside page, new window");
    Ui.Until(() => Windows().Length == 2, "inside new window opens a child");
    var child = Windows().Single(f => f != main);
    Assert.Equal($"https://{Firm}/?page=new", Ready(child).Source);
    Click(child, "Close window");
    Ui.Until(() => Windows().Length == 1, "window.close closes the child");

    Click(main, "Outside page, new window");
    // Messages are pumped once; an outside new-window link must not add a window.
    Application.DoEvents();
    Assert.Single(Windows());

    // "Change firm address", on the menu of the page that fills the window, forgets the saved
    // address, so the next start asks again.
    Program.SaveFirm(Firm);
    var menu = main.Controls.OfType<WebView2>().Single().ContextMenuStrip!;
    menu.Show(main, System.Drawing.Point.Empty);
    // `Press("OK")` answers the confirmation that the menu item raises.
    using (Ui.Press("OK")) menu.Items.Cast<ToolStripItem>().Single(i => i.Text == "Change firm address").PerformClick();
    Assert.Null(Program.SavedFirm());
  });

  /// <summary>
  /// Per the data: a bare name gets the firm suffix; scheme, path, case and spaces are stripped; a
  /// staging subdomain is accepted. Extra labels, a leading dash, an underscore, a trailing foreign
  /// domain and a path-embedded host are all rejected.
  /// </summary>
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

  [Fact]
  public void Start_LaunchesTheHelperBesideIt_UnlessTurnedOff()
  {
    // With a firm saved, the app starts without showing the address form.
    Program.SaveFirm(Firm);
    try
    {
      Assert.True(Launched(false), "the helper starts with the app");
      Assert.False(Launched(true), "PELNEVIO_NO_DESK_HELPER=1 keeps it off");
    }
    finally { Program.ForgetFirm(); }
  }

  /// <summary>
  /// Runs the built app under mono and polls every 200 ms, for up to 20 seconds (5 when turned
  /// off), for a helper process; every helper found and the app are killed afterwards.
  /// </summary>
  static bool Launched(bool off)
  {
    var exe = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../002_MivaFen/bin/Debug/net48/MivaFen.exe"));
    var psi = new ProcessStartInfo("mono", $"\"{exe}\"") { UseShellExecute = false };
    if (off) psi.EnvironmentVariables["PELNEVIO_NO_DESK_HELPER"] = "1";
    using var app = Process.Start(psi);
    try
    {
      var end = DateTime.UtcNow.AddSeconds(off ? 5 : 20);
      while (DateTime.UtcNow < end)
      {
        if (Helpers().Any()) return true;
        Thread.Sleep(200);
      }
      return false;
    }
    finally
    {
      foreach (var h in Helpers()) h.Kill();
      app.Kill();
    }
  }

  // Mono names every Mono program mono-sgen, so the helper is found by its command line.
  static Process[] Helpers() => Directory.GetDirectories("/proc")
    .Where(d => int.TryParse(Path.GetFileName(d), out _))
    .Where(d => { try { return File.ReadAllText(Path.Combine(d, "cmdline")).Contains("helper/SolneNix.exe"); } catch (IOException) { return false; } })
    .Select(d => Process.GetProcessById(int.Parse(Path.GetFileName(d)))).ToArray();

  /// <summary>
  /// Lists the open main windows; `Until` calls this repeatedly to count windows.
  /// </summary>
  static MainForm[] Windows() => Application.OpenForms.OfType<MainForm>().ToArray();

  // Waits for the window's page to load; the window title follows the page title.
  static Microsoft.Web.WebView2.Core.CoreWebView2 Ready(Form f)
  {
    var web = f.Controls.OfType<WebView2>().Single();
    // The window's title follows the page's title, so matching `Title` signals that the page has
    // loaded.
    Ui.Until(() => web.CoreWebView2 != null && f.Text == Title, "page loads and titles the window");
    return web.CoreWebView2;
  }

  static void Click(Control c, string link)
  {
    // The search covers nested controls, not just the form's direct children.
    Ui.All(c).OfType<Button>().First(x => x.Text == link).PerformClick();
  }
}
