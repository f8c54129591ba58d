/*
 * Drives a real browser workspace against a tiny local HTTP site. The page has an input at 10,10
 * (200 by 30) whose submit puts the typed text in the title, and a download link 80 pixels down.
 * The test works through typing, key shortcuts, observation, zoom and a download. It then checks
 * that Navigate refuses a file URL and that Stop clears Running.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SolneNix;
using Xunit;

namespace Tests;

public sealed class WorkspaceTests
{
  const string Page = "<title>start</title><body style='margin:0'>"
    + "<form onsubmit=\"document.title='sent:'+q.value;return false\">"
    + "<input id=q name=q style='position:absolute;left:10px;top:10px;width:200px;height:30px'></form>"
    + "<a href='/order.pdf' download style='position:absolute;left:10px;top:80px'>order</a></body>";

  static Bitmap Png(object b64) => new(new MemoryStream(Convert.FromBase64String((string)b64)));

  [Fact]
  public void PrivateBrowser_NavigatesTypesObservesAndDownloads()
  {
    using var site = new HttpListener();
    // A random high port; the listener serves the PDF for /order.pdf and the page for every other
    // path.
    var port = new Random().Next(20000, 30000);
    site.Prefixes.Add($"http://127.0.0.1:{port}/");
    site.Start();
    Task.Run(() =>
    {
      while (site.IsListening)
      {
        var c = site.GetContext();
        var pdf = c.Request.Url.AbsolutePath == "/order.pdf";
        var body = Encoding.UTF8.GetBytes(pdf ? "%PDF-1.4 order" : Page);
        c.Response.ContentType = pdf ? "application/pdf" : "text/html";
        c.Response.OutputStream.Write(body, 0, body.Length);
        c.Response.Close();
      }
    });
    var w = new Workspace();
    try
    {
      // Two seconds back, so the download's timestamp falls after since.
      var since = DateTime.Now.AddSeconds(-2);
      w.Start("job");
      Assert.True(w.Running);
      var r = new Dictionary<string, object>();
      // Act fills a field dictionary from the pairs and passes the shared result dictionary r,
      // where actions such as zoom put their output.
      void Act(string action, int[]? at = null, params (string, object)[] p)
      {
        var f = new Dictionary<string, object>();
        foreach (var (k, v) in p) f[k] = v;
        w.Act(action, f, at, r);
      }
      Act("navigate", null, ("url", $"http://127.0.0.1:{port}/"));
      // Point 50,25 lies inside the input box, so this click focuses it.
      Act("left_click", new[] { 50, 25 });
      Act("type", null, ("text", "abc"));
      // ctrl+a is a shortcut, not text: what is typed next replaces the selection.
      Act("key", null, ("text", "ctrl+a"));
      Act("type", null, ("text", "12-345"));
      Act("key", null, ("text", "Return"));
      // A key name the workspace does not map is refused with ArgumentException.
      Assert.Throws<ArgumentException>(() => Act("key", null, ("text", "F13")));

      var o = w.Observe(new[] { 50, 25 });
      Assert.Equal("sent:12-345", o["title"]);
      Assert.Equal($"http://127.0.0.1:{port}/", o["url"]);
      Assert.Equal(true, o["form_typed"]);
      Assert.Equal("input", ((Dictionary<string, object>)o["target"])["role"]);
      // The screenshot is always the full Workspace.W by Workspace.H size, while zoom returns
      // exactly the requested region.
      using (var shot = Png(o["png_b64"])) Assert.Equal(new Size(Workspace.W, Workspace.H), shot.Size);
      Act("zoom", null, ("region", new object[] { 0, 0, 100, 50 }));
      using (var zoom = Png(r["png_b64"])) Assert.Equal(new Size(100, 50), zoom.Size);

      // Point 20,85 hits the download link; the file then turns up in Downloads, which is polled
      // every 200 ms for up to ten seconds.
      Act("left_click", new[] { 20, 85 });
      var end = DateTime.UtcNow.AddSeconds(10);
      List<Dictionary<string, object>> got;
      while ((got = w.CollectDownloads(since)).Count == 0 && DateTime.UtcNow < end) Thread.Sleep(200);
      Assert.Equal("order.pdf", Assert.Single(got)["name"]);
      Assert.Throws<ArgumentException>(() => w.Navigate("file:///etc/passwd"));
    }
    finally { w.Stop(); site.Stop(); }
    Assert.False(w.Running);
  }
}
