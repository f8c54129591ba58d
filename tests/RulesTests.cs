/*
 * Tests the helper's link rules, loopback connect listener and workspace folders by calling static
 * checks directly and by sending raw HTTP requests to a live listener. Tests that change
 * process-wide state put it back in a finally block: the static LoopbackConnect.AppServer and the
 * SOLNENIX_DEV variable. Listener tests always call Start before sending requests and Stop at the
 * end. The workspace test writes real files under the seat folders. It then swaps the Shared
 * folder for a symbolic link to check that writes refuse to follow it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SolneNix;
using Xunit;

namespace Tests;

public sealed class RulesTests
{
  /// <summary>
  /// While the link is closed, only the two hello types may be sent, and "sealed" traffic is held
  /// back as well; once open, ordinary types such as "result" pass.
  /// </summary>
  [Theory]
  [InlineData(false, "hello", true)]
  [InlineData(false, "seal_hello", true)]
  [InlineData(false, "sealed", false)]
  [InlineData(false, "result", false)]
  [InlineData(true, "result", true)]
  public void LinkGate_ClosedLinkSendsOnlyTheHellos(bool open, string type, bool ok) =>
    Assert.Equal(ok, LinkGate.CanSend(open, type));

  /// <summary>
  /// A refusal without a stored key always means Reset; with a key, the first two refusals in a row
  /// (inRow 0 and 1) reconnect, and from inRow 2 onward it resets.
  /// </summary>
  [Theory]
  [InlineData(false, 0, true)]
  [InlineData(true, 0, false)]
  [InlineData(true, 1, false)]
  [InlineData(true, 2, true)]
  [InlineData(true, 9, true)]
  public void LinkGate_RefusalResetsWithoutKeyOrAfterTwoInARow(bool hadKey, int inRow, bool reset) =>
    Assert.Equal(reset ? On4426.Reset : On4426.Reconnect, LinkGate.Refused(hadKey, inRow));

  [Fact]
  public void Chunk_SplitsBigText_AndTheReassemblerPutsItBackInOrder()
  {
    // A short frame comes back from Split as a single unchanged element, and the reassembler
    // passes it straight through.
    var small = "{\"type\":\"result\",\"id\":1}";
    Assert.Equal(new[] { small }, Chunk.Split(small));
    // Two million lowercase letters, with one of the characters quote, backslash, less-than and
    // ampersand at every 50,000th position in turn. These are characters that JSON escaping can
    // enlarge, and the test expects exactly three frames.
    var text = new string(Enumerable.Range(0, 2_000_000).Select(i => i % 50_000 == 0 ? "\"\\<&"[i / 50_000 % 4] : (char)('a' + i * 7 % 26)).ToArray());
    var frames = Chunk.Split(text);
    Assert.Equal(3, frames.Count);
    var r = new ChunkReassembler();
    Assert.Equal(small, r.Feed(small));
    Assert.Null(r.Feed(frames[0]));
    Assert.Null(r.Feed(frames[1]));
    Assert.Equal(text, r.Feed(frames[2]));
    // After a run completes, the reassembler is back in its idle state and passes plain frames
    // through again.
    Assert.Equal(small, r.Feed(small));
    // With a second argument of 1, sixteen characters still split into sixteen frames, but
    // seventeen throw, so the number of frames per text is capped.
    Assert.Equal(16, Chunk.Split(new string('x', 16), 1).Count);
    Assert.Throws<ChunkException>(() => Chunk.Split(new string('x', 17), 1));
    Assert.Throws<ChunkException>(() => Chunk.Split(new string('x', Chunk.MaxTotal + 1)));
  }

  /// <summary>
  /// Broken runs in order: a run starting at index 1; a skipped index; a different id mid-run; a
  /// non-chunk frame mid-run; and a run of only one chunk. All but the last frame must be accepted
  /// silently.
  /// </summary>
  [Theory]
  [InlineData("{'type':'chunk','id':'a','i':1,'n':2,'d':'x'}")]
  [InlineData("{'type':'chunk','id':'a','i':0,'n':3,'d':'x'}\n{'type':'chunk','id':'a','i':2,'n':3,'d':'x'}")]
  [InlineData("{'type':'chunk','id':'a','i':0,'n':3,'d':'x'}\n{'type':'chunk','id':'b','i':1,'n':3,'d':'x'}")]
  [InlineData("{'type':'chunk','id':'a','i':0,'n':2,'d':'x'}\n{'type':'result','id':1}")]
  [InlineData("{'type':'chunk','id':'a','i':0,'n':1,'d':'x'}")]
  public void Reassembler_RefusesBrokenRuns(string lines)
  {
    var r = new ChunkReassembler();
    // Single quotes let the JSON sit inline in attributes; they are swapped for double quotes
    // before feeding.
    var frames = lines.Replace('\'', '"').Split('\n');
    foreach (var f in frames.Take(frames.Length - 1)) Assert.Null(r.Feed(f));
    Assert.Throws<ChunkException>(() => r.Feed(frames.Last()));
  }

  /// <summary>
  /// Check returns null when it accepts. It accepts only https, on the apex or a subdomain of the
  /// two cloud domains, with a key of 1 to 200 characters. A missing scheme, http, a lookalike host
  /// without the dot, or loopback is refused.
  /// </summary>
  [Theory]
  [InlineData("https://pelnevio.ai", 10, true)]
  [InlineData("https://acme.pelnevio.ai/", 200, true)]
  [InlineData("https://acme.pelnevio.app", 1, true)]
  [InlineData("https://acme.pelnevio.ai", 0, false)]
  [InlineData("https://acme.pelnevio.ai", 201, false)]
  [InlineData("acme.pelnevio.ai", 10, false)]
  [InlineData("http://acme.pelnevio.ai", 10, false)]
  [InlineData("https://evilpelnevio.ai", 10, false)]
  [InlineData("http://127.0.0.1:8765", 10, false)]
  public void Connect_Check_TakesOnlyPelnevioCloudAddresses(string server, int keyLen, bool ok) =>
    Assert.Equal(ok, LoopbackConnect.Check(server, new string('k', keyLen)) == null);

  [Fact]
  public void Connect_Check_TakesLoopbackOnlyAsTheAppServerOrInDevMode()
  {
    // AppServer and the environment variable are process-wide, so the finally block resets both or
    // later tests would see loopback allowed.
    try
    {
      LoopbackConnect.AppServer = "http://127.0.0.1:8765";
      // The trailing slash still matches the configured app server, but a different port does not.
      Assert.Null(LoopbackConnect.Check("http://127.0.0.1:8765/", "k"));
      Assert.NotNull(LoopbackConnect.Check("http://127.0.0.1:8766", "k"));
      LoopbackConnect.AppServer = "";
      // In dev mode localhost on any port is taken, but an ordinary outside host is still refused.
      Environment.SetEnvironmentVariable("SOLNENIX_DEV", "1");
      Assert.Null(LoopbackConnect.Check("http://localhost:3000", "k"));
      Assert.NotNull(LoopbackConnect.Check("http://example.com", "k"));
    }
    finally
    {
      LoopbackConnect.AppServer = "";
      Environment.SetEnvironmentVariable("SOLNENIX_DEV", null);
    }
  }

  // A raw request, so the Host and Referer headers are exactly as given.
  internal static (int code, string body) Get(int port, string line, string headers = "", string host = null)
  {
    // The reply is read with ReadToEnd, so this relies on the listener closing the connection
    // after one response. The headers argument must end in CRLF, because the closing CRLF here
    // ends the header block.
    using var c = new TcpClient("127.0.0.1", port);
    var s = c.GetStream();
    var req = Encoding.ASCII.GetBytes($"{line} HTTP/1.1\r\nHost: {host ?? "127.0.0.1:" + port}\r\n{headers}\r\n");
    s.Write(req, 0, req.Length);
    var reply = new StreamReader(s, Encoding.UTF8).ReadToEnd();
    // In "HTTP/1.1 200 OK" the status code sits at characters 9 to 11; the body slice keeps the
    // blank-line separator, which Contains checks ignore.
    return (int.Parse(reply.Substring(9, 3)), reply.Substring(reply.IndexOf("\r\n\r\n")));
  }

  [Fact]
  public void Connect_Listener_AnswersOnlyItsOwnRequests()
  {
    // A non-null answer from OnConnect counts as a refusal, but these requests are turned away
    // before it is ever called.
    var lc = new LoopbackConnect { OnConnect = (_, _, _) => "called" };
    lc.Start();
    try
    {
      // The listener binds one port from a small fixed range of four.
      Assert.InRange(lc.Port, 47816, 47819);
      // The checks run in this order: a foreign Host header gets 421, then a non-GET gets 405,
      // then an unknown path gets 404. A localhost Host on /hello gets the 200 page.
      Assert.Equal(421, Get(lc.Port, "GET /hello", host: "pelnevio.ai").code);
      Assert.Equal(405, Get(lc.Port, "POST /hello").code);
      Assert.Equal(404, Get(lc.Port, "GET /nothing").code);
      var hello = Get(lc.Port, "GET /hello", host: "localhost:" + lc.Port);
      Assert.Equal(200, hello.code);
      Assert.Contains("SolneNix is running.", hello.body);
      // A /connect without a Referer is refused with 403 even for a valid address. With a Referer,
      // a bad server gets 400 and a message.
      Assert.Equal(403, Get(lc.Port, "GET /connect?server=https://pelnevio.ai&key=k").code);
      var bad = Get(lc.Port, "GET /connect?server=https://evil.example&key=k", "Referer: https://pelnevio.ai/\r\n");
      Assert.Equal(400, bad.code);
      Assert.Contains("a Pelnevio address", bad.body);
    }
    finally { lc.Stop(); }
  }

  [Fact]
  public async Task Connect_Listener_AsksOneAtATime_AndPassesTheAnswerOn()
  {
    var asked = new List<string>();
    string answer = "Refused here";
    using var entered = new ManualResetEventSlim();
    using var release = new ManualResetEventSlim();
    var lc = new LoopbackConnect
    {
      OnConnect = (server, key, origin) =>
      {
        asked.Add(server + "|" + key + "|" + origin);
        entered.Set();
        // Bounded waits keep a failing test from hanging the run forever.
        release.Wait(10000);
        return answer;
      }
    };
    lc.Start();
    try
    {
      // The encoding exercises form-style decoding: %2F becomes slash, + becomes space and %2B
      // becomes a literal plus, giving the key "a b+c d".
      const string line = "GET /connect?server=https%3A%2F%2Facme.pelnevio.ai%2F&key=a+b%2Bc%20d";
      const string referer = "Referer: https://acme.pelnevio.ai:8443/app/pc?x=1\r\n";
      var first = Task.Run(() => Get(lc.Port, line, referer));
      Assert.True(entered.Wait(10000));
      // While the first request is still inside OnConnect, a second concurrent /connect is turned
      // away with 429 rather than queued.
      Assert.Equal(429, Get(lc.Port, line, referer).code);
      release.Set();
      var refused = await first;
      Assert.Equal(400, refused.code);
      Assert.Contains("Refused here", refused.body);
      // The handler sees the server without its trailing slash and the origin cut from the Referer
      // to scheme, host and port, with path and query dropped.
      Assert.Equal(new[] { "https://acme.pelnevio.ai|a b+c d|https://acme.pelnevio.ai:8443" }, asked);
      // A null answer means success, so the next request gets the 200 "Almost done" page.
      answer = null;
      var done = Get(lc.Port, line, referer);
      Assert.Equal(200, done.code);
      Assert.Contains("Almost done", done.body);
    }
    finally { lc.Stop(); }
  }

  [Fact]
  public void Workspace_Pt_TakesArraysOfTwoOrMoreNumbers()
  {
    // Elements may be int or long, in an array or an ArrayList; fewer than two numbers, or null,
    // give null.
    Assert.Equal(new[] { 10, 20 }, Workspace.Pt(new object[] { 10, 20 }));
    Assert.Equal(new[] { 1, 2, 3, 4 }, Workspace.Pt(new ArrayList { 1, 2L, 3, 4 }));
    Assert.Null(Workspace.Pt(new object[] { 5 }));
    Assert.Null(Workspace.Pt(null));
  }

  [Fact]
  public void Workspace_KeepsFilesInsideTheSeatFolders()
  {
    var idle = new Workspace();
    // Before Start the workspace lists nothing and collects nothing instead of throwing.
    Assert.Empty(idle.Files());
    Assert.Empty(idle.CollectDownloads(DateTime.MinValue));
    var ws = new Workspace();
    try
    {
      ws.Start("t" + Guid.NewGuid().ToString("N").Substring(0, 12));
      var abc = Encoding.ASCII.GetBytes("abc");
      Assert.Equal("a.txt", ws.Put("a.txt", abc));
      // One path part, straight in Shared (on this host a backslash is part of a file name).
      Assert.True(File.Exists(Path.Combine(ws.SharedDir, ws.Put("x/y/a.txt", abc))));
      // Clashing names get " (2)", " (3)" suffixes. "a.txt. " is trimmed of its trailing dot and
      // space, so it clashes too.
      Assert.Equal(new[] { "a (2).txt", "a (3).txt" }, new[] { ws.Put("a.txt", abc), ws.Put("a.txt. ", abc) });
      Assert.Equal(new string('n', 120), ws.Put(new string('n', 120), abc));
      // Rejected names: a parent reference, empty, reserved device names with or without an
      // extension, and anything over 120 characters.
      foreach (var bad in new[] { "..", "", "con.txt", "LPT1", new string('n', 121) })
        Assert.Throws<ArgumentException>(() => ws.Put(bad, abc));
      Assert.Throws<ArgumentException>(() => ws.Put("e.txt", new byte[0]));
      // The size limit is 25 MiB; one byte more is refused, as is empty content, and a refused
      // file is never written.
      Assert.Throws<ArgumentException>(() => ws.Put("big.bin", new byte[(25 << 20) + 1]));
      Assert.False(File.Exists(Path.Combine(ws.SharedDir, "e.txt")));

      var dl = ws.DownloadsDir;
      var since = DateTime.Now.AddMinutes(-1);
      // Names ending in partial-download extensions are skipped by CollectDownloads, as is
      // old.pdf, which is backdated before since.
      foreach (var n in new[] { "done.pdf", "b.crdownload", "c.part", "d.tmp", "e.partial", "f.download", "old.pdf" })
        File.WriteAllText(Path.Combine(dl, n), "pdf");
      // An empty file is also skipped by CollectDownloads, yet Files still lists it with size 0.
      File.WriteAllText(Path.Combine(dl, "empty.pdf"), "");
      File.SetLastWriteTime(Path.Combine(dl, "old.pdf"), since.AddHours(-1));
      var got = ws.CollectDownloads(since);
      Assert.Equal("done.pdf", Assert.Single(got)["name"]);
      Assert.Equal(Convert.ToBase64String(Encoding.ASCII.GetBytes("pdf")), got[0]["b64"]);

      var files = ws.Files().Select(f => $"{f["folder"]}/{f["name"]}/{f["size"]}").ToList();
      Assert.Contains("shared/a.txt/3", files);
      Assert.Contains("downloads/empty.pdf/0", files);
      // Five files in Shared (a.txt, the x/y name, the two numbered copies and the 120-character
      // name) plus eight in Downloads.
      Assert.Equal(5 + 8, files.Count);

      var elsewhere = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
      Directory.Delete(ws.SharedDir, true);
      // Replaces Shared with a symbolic link to an outside folder; Put must refuse it and leave
      // that folder empty.
      Process.Start("ln", $"-s \"{elsewhere}\" \"{ws.SharedDir}\"").WaitForExit();
      Assert.Throws<InvalidOperationException>(() => ws.Put("a.txt", abc));
      Assert.Empty(Directory.GetFiles(elsewhere));
    }
    finally { ws.Stop(); }
  }
}
