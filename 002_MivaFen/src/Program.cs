using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace MivaFen;

/// <summary>
/// Mivafen shell. Same site as the web app - it just stays inside a
/// native window: the sign-in round trip and the hand-off to the local helper
/// both run inside the app, and links to other sites open in the browser.
/// Depends on the WebView2 runtime.
/// </summary>
static class Program
{
  internal static string DataDir
  {
    get
    {
      var d = Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData), "MivaFen");
      // Every read of DataDir makes sure the folder exists, so SaveFirm and the WebView2 user-data
      // folder can write into it on a first run.
      Directory.CreateDirectory(d);
      return d;
    }
  }

  private static string AddressFile
    => Path.Combine(DataDir, "firm-address.txt");

  /// <summary>
  /// One DNS label of 1 to 63 letters, digits or hyphens, not starting or ending with a hyphen,
  /// directly under pelnevio.example or staging.pelnevio.example. Only lowercase matches, so
  /// callers lower-case first. "acme.pelnevio.example" matches; "a.b.pelnevio.example" does not.
  /// </summary>
  internal static readonly Regex FirmHost = new(
    @"^[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?\.(?:staging\.)?pelnevio\.example$");

  /// <summary>The firm host saved last time, or null on a first run or if the
  /// file is unreadable.</summary>
  internal static string? SavedFirm()
  {
    try
    {
      var h = File.ReadAllText(AddressFile).Trim().ToLowerInvariant();
      // The saved text is checked again, so an edited or damaged file brings back the address
      // prompt instead of loading some other host.
      return FirmHost.IsMatch(h) ? h : null;
    }
    catch (IOException) { return null; }
    catch (UnauthorizedAccessException) { return null; }
  }

  internal static void SaveFirm(string host)
    => File.WriteAllText(AddressFile, host);

  internal static void ForgetFirm()
  {
    try { File.Delete(AddressFile); } catch (IOException) { }
  }

  /// <summary>Turn whatever the user typed into a firm host, or null when it
  /// can't be one of ours. Accepts the bare subdomain too - people type that,
  /// there's nothing to be gained by making them recite the domain.</summary>
  internal static string? Normalize(string typed)
  {
    var h = (typed ?? "").Trim().ToLowerInvariant();
    if (h.StartsWith("https://")) h = h.Substring(8);
    if (h.StartsWith("http://"))  h = h.Substring(7);
    var slash = h.IndexOf('/');
    if (slash >= 0) h = h.Substring(0, slash);
    if (h.Length > 0 && h.IndexOf('.') < 0) h += ".pelnevio.example";
    return FirmHost.IsMatch(h) ? h : null;
  }

  // http://127.0.0.1:47816/connect?...
  internal static bool HelperConnect(Uri? u)
    => u != null && u.Scheme == "http"
       && (u.Host == "127.0.0.1" || u.Host == "localhost")
       && u.Port == 47816 && u.AbsolutePath == "/connect";

  // Allowed inside the app: the firm's own pages, plus the sign-in hosts.
  private static readonly string[] AlsoInside =
  {
    "accounts.pelnevio-web.example", "pelnevio-web.example", "www.pelnevio-web.example",
    "login.microsoftonline.com", "accounts.google.com",
  };

  internal static bool Inside(Uri? u, string firm)
  {
    if (u == null || u.Scheme != "https") return false;
    var h = u.Host.ToLowerInvariant();
    // Hosts are compared exactly, with no subdomain matching, and only https counts. The firm host
    // is already lowercase from Normalize or SavedFirm.
    if (h == firm) return true;
    foreach (var o in AlsoInside)
      if (h == o) return true;
    return false;
  }

  [STAThread]
  static void Main()
  {
    Application.EnableVisualStyles();
    Application.SetCompatibleTextRenderingDefault(false);

    // A small native prompt rather than a WebView2 page: the form is the
    // trusted part of the app, and it stays working when the user's network
    // is what's broken.
    string? firm = SavedFirm();
    if (firm == null)
    {
      using var ask = new AddressForm();
      // Cancelling or closing the prompt exits without saving anything, so the next start asks
      // again.
      if (ask.ShowDialog() != DialogResult.OK) return;
      firm = ask.Host!;
      SaveFirm(firm);
    }

    StartHelper();
    Application.Run(new MainForm(firm));
  }

  // The local helper runs with the app: started if it isn't running, left
  // alone when it is.
  private static void StartHelper()
  {
    // Someone using the app from the repository wants their own helper, not
    // the copy that happens to be lying next to the exe.
    if ((Environment.GetEnvironmentVariable("PELNEVIO_NO_DESK_HELPER") ?? "").Trim() == "1")
      return;
    var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                           "helper", "SolneNix.exe");
    if (!File.Exists(exe)) return;
    // Any process with this name counts as running, wherever its exe lives.
    if (Process.GetProcessesByName("SolneNix").Length > 0) return;
    try
    {
      Process.Start(new ProcessStartInfo(exe)
      {
        UseShellExecute = false,
        WorkingDirectory = Path.GetDirectoryName(exe)!,
      });
    }
    catch (System.ComponentModel.Win32Exception) { }
  }
}
