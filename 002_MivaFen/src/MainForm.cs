using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace MivaFen;

internal sealed class MainForm : Form
{
  internal const string UaSuffix = " MivaFen/1.0";

  /// <summary>
  /// Shared by every window, so child windows use the same user-data folder and therefore the same
  /// cookies and sign-in. The first window to load creates it.
  /// </summary>
  private static CoreWebView2Environment? env;
  private readonly WebView2 web = new();
  private readonly string firm;
  private readonly bool child;

  internal MainForm(string firmHost) : this(firmHost, null) { }

  private MainForm(string firmHost, CoreWebView2NewWindowRequestedEventArgs? opening)
  {
    firm = firmHost;
    child = opening != null;

    Text = "Pelnevio";
    BackColor = Color.White;
    StartPosition = child ? FormStartPosition.CenterParent : FormStartPosition.CenterScreen;
    Size = child ? new Size(960, 760) : new Size(1400, 900);
    MinimumSize = child ? new Size(420, 360) : new Size(900, 600);

    try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
    catch (ArgumentException) { /* no icon resource beside us: the default stays */ }

    web.Dock = DockStyle.Fill;
    Controls.Add(web);

    // A new-window request stays open until this window's WebView2 is ready.
    var deferral = opening?.GetDeferral();
    Load += async (_, _) =>
    {
      try
      {
        // WebView2 needs a user-data folder the app may write to: ours, under
        // the user's local application data.
        env ??= await CoreWebView2Environment.CreateAsync(null, Path.Combine(Program.DataDir, "WebView2"));
        await web.EnsureCoreWebView2Async(env);
      }
      catch (WebView2RuntimeNotFoundException)
      {
        MessageBox.Show("Pelnevio needs the Microsoft Edge WebView2 Runtime, " +
                        "which comes with Windows 11. Install it from Microsoft, " +
                        "then open Pelnevio again.", "Pelnevio");
        if (deferral != null) deferral.Complete();
        Close();
        return;
      }
      var cw = web.CoreWebView2;

      cw.Settings.AreDevToolsEnabled = false;
      cw.Settings.IsStatusBarEnabled = false;
      cw.Settings.AreDefaultContextMenusEnabled = true;
      // Checked first so the suffix is appended only once.
      if (!cw.Settings.UserAgent.Contains(UaSuffix.Trim()))
        cw.Settings.UserAgent += UaSuffix;

      // Inside stays inside; outside opens in the default browser.
      cw.NavigationStarting += (_, e) =>
      {
        // An address that does not parse is left to load.
        if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var u)) return;
        if (Program.Inside(u, firm) || Program.HelperConnect(u)
            || u.Scheme == "about" || u.Scheme == "blob" || u.Scheme == "data")
          return;
        e.Cancel = true;
        OpenOutside(u);
        // A link that wanted a window of its own is dealt with: drop the empty
        // shell it was asking us to make.
        if (child && cw.Source == "about:blank" || (child && string.IsNullOrEmpty(cw.Source)))
          BeginInvoke((Action)Close);
      };

      // target=_blank and window.open: follow Inside(), else hand it to the
      // default browser.
      cw.NewWindowRequested += (_, e) =>
      {
        var target = e.Uri;
        // Inside pages, the helper, about and blob addresses get a child window, and so do
        // addresses that do not parse.
        if (Uri.TryCreate(target, UriKind.Absolute, out var u) && u.Scheme != "about"
            && !Program.Inside(u, firm) && !Program.HelperConnect(u)
            && u.Scheme != "blob")
        {
          e.Handled = true;
          OpenOutside(u);
          return;
        }
        var c = new MainForm(firm, e);
        // The child completes the request in its own Load. Owning it keeps it above this window
        // and closes it along with this window.
        c.Show(this);
      };

      // The page fills the window and a right-click brings up the page's own menu, not the
      // window's, so the window's items are added to the page's.
      cw.ContextMenuRequested += (_, e) =>
      {
        if (ContextMenuStrip == null) return;
        foreach (ToolStripItem mine in ContextMenuStrip.Items)
        {
          var item = env!.CreateContextMenuItem(mine.Text, null, CoreWebView2ContextMenuItemKind.Command);
          item.CustomItemSelected += (_, _) => mine.PerformClick();
          e.MenuItems.Add(item);
        }
      };

      // window.close() on a child window.
      cw.WindowCloseRequested += (_, _) => { if (child) Close(); };

      // The window's title follows the page's document title.
      cw.DocumentTitleChanged += (_, _) => Text = string.IsNullOrEmpty(cw.DocumentTitle)
                                                 ? "Pelnevio" : cw.DocumentTitle;

      if (opening != null)
      {
        // The child is given to the request instead of being navigated, so the opener's page loads
        // into it.
        opening.NewWindow = cw;
        opening.Handled = true;
        deferral!.Complete();
      }
      else
      {
        cw.Navigate($"https://{firm}/");
      }
    };

    // Change firm: only a first window offers it, and forgetting means the
    // address form is what next start brings back.
    if (!child)
    {
      var menu = new ContextMenuStrip();
      menu.Items.Add("Change firm address", null, (_, _) =>
      {
        // Only the saved file goes; this window keeps the current firm until restart.
        Program.ForgetFirm();
        MessageBox.Show("Close and reopen Pelnevio to enter a different address.", "Pelnevio");
      });
      ContextMenuStrip = menu;
    }
  }

  /// <summary>Only ever hands a site to the default browser, never a file or
  /// an arbitrary scheme off a link.</summary>
  private static void OpenOutside(Uri u)
  {
    // Other schemes are dropped without notice.
    if (u.Scheme != "https" && u.Scheme != "http" && u.Scheme != "mailto") return;
    try { Process.Start(new ProcessStartInfo(u.ToString()) { UseShellExecute = true }); }
    catch (System.ComponentModel.Win32Exception) { /* no default handler: nothing to do */ }
  }
}
