/*
 * Tests for the desktop helper, driven from the shared UI thread that `Ui.Run` provides. The
 * preview test first runs the helper executable under mono and checks that it exits by itself,
 * then builds the same pill and edge-glow overlays in-process so their text, colours and opacity
 * can be read. The connect test sends HTTP requests to the loopback endpoint while `Ui.Press`
 * answers the on-screen question, then reads back the saved config, link key and displayed code.
 * `Peer` is a hand-written websocket server that the helper dials; the link test sends it
 * requests, checks the sealed answers, then refuses the link until the key is dropped. Static
 * settings (`HelperApp.Override`, `LoopbackConnect.AppServer`) and leftover overlay forms are
 * reset in `finally` blocks so later tests start clean.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using SolneNix;
using Xunit;

namespace Tests;

public sealed class HelperTests
{
  /// <summary>
  /// The lowered machine name is the store id for the link key, the device name the helper sends in
  /// its hello, and an input to every `Seal` call, so both sides must use this same value.
  /// </summary>
  static readonly string Device = Environment.MachineName.ToLowerInvariant();
  /// <summary>
  /// The limit is raised because frames such as the 2,000,000-character put below grow past the
  /// serializer's default limit once sealed and base64-encoded.
  /// </summary>
  static readonly JavaScriptSerializer Json = new() { MaxJsonLength = int.MaxValue };

  [Fact]
  public void Preview_ShowsTheOverlaysAndEndsByItself()
  {
    var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SolneNix.exe");
    // The process must exit with code 0 within 20 seconds, showing that `--preview 1` ends on its
    // own.
    using var p = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" --preview 1") { UseShellExecute = false });
    Assert.True(p.WaitForExit(20000), "the preview ends after its seconds");
    Assert.Equal(0, p.ExitCode);

    // A separate process's forms cannot be inspected, so the overlays are rebuilt here on the UI
    // thread.
    Ui.Run(() =>
    {
      // Set up as Program.Preview does.
      var glow = new EdgeGlow();
      var pill = new StatusPill();
      glow.SetMode(GlowMode.Working);
      pill.SetTask("Checking the docket");
      pill.AddNote("first note");
      pill.AddNote("second note");
      pill.Show("Pelnevio is using your computer", false);
      Assert.True(pill.Visible);
      // Collapsed, the pill shows the title, the task and only the latest note.
      Assert.Equal(new[] { "Pelnevio is using your computer", "Checking the docket", "second note" }, pill.Lines());
      pill.Expand();
      Assert.Equal(new[] { "first note", "second note" }, pill.Lines().Skip(2));
      // Passing true marks the pill as paused, which appends a suffix to the title line.
      pill.Show("Pelnevio is using your computer", true);
      Assert.EndsWith("(paused)", pill.Lines()[0]);

      // The glow is made of four separate strip forms, found through the open-forms list.
      var strips = Application.OpenForms.OfType<EdgeGlow.Strip>().ToArray();
      Assert.Equal(4, strips.Length);
      foreach (var mode in new[] { GlowMode.Working, GlowMode.Waiting, GlowMode.Paused })
      {
        glow.SetMode(mode);
        Assert.All(strips, s => Assert.True(s.Visible && s.BackColor == EdgeGlow.ColorOf(mode)));
      }
      // The colours must differ, or the loop above could pass even if `SetMode` never changed a
      // colour.
      Assert.Equal(3, new[] { GlowMode.Working, GlowMode.Waiting, GlowMode.Paused }.Select(EdgeGlow.ColorOf).Distinct().Count());
      var dim = strips[0].Opacity;
      glow.Flash();
      Assert.All(strips, s => Assert.True(s.Opacity > dim));
      // `Until` pumps messages so the fade can run; the opacity must return exactly to its resting
      // value.
      Ui.Until(() => strips.All(s => s.Opacity == dim), "the flash fades");
      glow.SetMode(GlowMode.Off);
      Assert.All(strips, s => Assert.False(s.Visible));
      CloseOverlays();
    });
  }

  static void CloseOverlays()
  {
    // `ToArray` takes a snapshot first, because closing a form removes it from `OpenForms` during
    // enumeration.
    foreach (var f in Application.OpenForms.OfType<LayeredForm>().ToArray()) f.Close();
  }

  [Fact]
  public void ConnectThisPc_AsksOnScreen_SavesTheSettingsAndShowsTheCode() => Ui.Run(() =>
  {
    LoopbackConnect.AppServer = "http://127.0.0.1:8765";
    // With no override, `HelperApp` uses the saved config, which is the config this test checks
    // after connecting.
    HelperApp.Override = null;
    var app = new HelperApp();
    try
    {
      // The server query value ends in an encoded "/", yet the saved server below has no trailing
      // slash, so the slash is dropped before saving.
      const string connect = "GET /connect?server=http%3A%2F%2F127.0.0.1%3A8765%2F&key=T1", referer = "Referer: http://127.0.0.1:8765/app\r\n";
      // `Press` starts a timer that clicks "No" on the open dialog every 100 ms; disposing it
      // stops the clicking. The request runs on a pool thread so that `Until` can keep pumping the
      // dialog.
      using (Ui.Press("No"))
      {
        var no = Task.Run(() => RulesTests.Get(LoopbackConnect.BasePort, connect, referer));
        Ui.Until(() => no.IsCompleted, "the question is answered No");
        Assert.Equal(400, no.Result.code);
        Assert.Contains("This PC was not connected.", no.Result.body);
      }
      using (Ui.Press("Yes"))
      {
        var yes = Task.Run(() => RulesTests.Get(LoopbackConnect.BasePort, connect, referer));
        Ui.Until(() => yes.IsCompleted, "the question is answered Yes");
        Assert.Equal(200, yes.Result.code);
        Assert.Contains("Almost done.", yes.Result.body);
      }
      // What the next start loads.
      var c = Config.Load();
      Assert.Equal(("http://127.0.0.1:8765", "T1", true), (c.Server, c.Token, c.KeepReady));
      var key = LinkKeyStore.Load(Device);
      Assert.NotNull(key);
      var pill = Application.OpenForms.OfType<StatusPill>().Single();
      // The code is two groups of three digits, and it must match `HelperApp.Code` applied to the
      // stored key.
      Assert.Matches(@"^Confirm code \d{3} \d{3} in Pelnevio$", pill.Lines()[0]);
      Assert.Equal($"Confirm code {HelperApp.Code(key)} in Pelnevio", pill.Lines()[0]);
    }
    finally { app.Quit(); LoopbackConnect.AppServer = ""; CloseOverlays(); }
  });

  [Fact]
  public void Code_IsTheLittleEndianShaPrefixModAMillion()
  {
    // SHA-256 of 32 zero bytes starts 66 68 7a ad: 0xad7a6866 = 2910480486, mod 1e6 = 480486.
    Assert.Equal("480 486", HelperApp.Code(new byte[32]));
  }

  // A Pelnevio server made of Seal's own functions, over a websocket written out by hand.
  sealed class Peer : IDisposable
  {
    /// <summary>
    /// Port 0 lets the OS pick a free port, which `Port` reads back.
    /// </summary>
    readonly TcpListener listener = new(IPAddress.Loopback, 0);
    /// <summary>
    /// Split messages are fed to the reassembler, which returns null until a whole message has
    /// arrived.
    /// </summary>
    readonly ChunkReassembler chunks = new();
    Stream? s;
    /// <summary>
    /// Both keys stay null until `Seal2`, so the first frames go in plain JSON.
    /// </summary>
    byte[]? sendKey, recvKey;
    /// <summary>
    /// These counters are incremented before use, so the first sealed frame in each direction
    /// carries c = 1.
    /// </summary>
    long sent, received;
    public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;
    public Peer() => listener.Start();
    public void Dispose() => listener.Stop();
    /// <summary>
    /// True when a connection is waiting unaccepted; used to prove that the helper did not dial
    /// again.
    /// </summary>
    public bool Dialled => listener.Pending();

    /// <summary>
    /// Reads the request head one byte at a time up to the blank line, answers with the accept hash
    /// (SHA-1 of the client key plus the websocket handshake's fixed GUID), and returns the head so
    /// tests can check the path and headers.
    /// </summary>
    public string Accept()
    {
      s = listener.AcceptTcpClient().GetStream();
      var head = new StringBuilder();
      while (!head.ToString().EndsWith("\r\n\r\n")) head.Append((char)s.ReadByte());
      var key = Regex.Match(head.ToString(), @"Sec-WebSocket-Key:\s*(\S+)", RegexOptions.IgnoreCase).Groups[1].Value;
      using var sha = SHA1.Create();
      var accept = Convert.ToBase64String(sha.ComputeHash(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
      Write(Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n"));
      return head.ToString();
    }

    byte[] Read(long n)
    {
      var b = new byte[n];
      // `Stream.Read` may return fewer bytes than asked for, so reading loops until n bytes
      // arrive, and a 0 return throws instead of spinning.
      for (int got = 0, r; got < n; got += r)
        if ((r = s!.Read(b, got, (int)(n - got))) <= 0) throw new EndOfStreamException();
      return b;
    }

    void Write(byte[] b) => s!.Write(b, 0, b.Length);

    /// <summary>
    /// Client frames are masked. The 7-bit length value 126 means a 16-bit length follows and 127 a
    /// 64-bit one, both big-endian; for example, length bytes 0x01 0x2C give 300. Fragments are
    /// appended until the FIN bit (0x80) is set.
    /// </summary>
    public Dictionary<string, object> Receive()
    {
      while (true)
      {
        var message = new MemoryStream();
        byte[] h;
        do
        {
          h = Read(2);
          long n = h[1] & 127;
          if (n >= 126) n = Read(n == 126 ? 2 : 8).Aggregate(0L, (a, x) => a << 8 | x);
          var mask = Read(4);
          var d = Read(n);
          for (var i = 0; i < d.Length; i++) d[i] ^= mask[i % 4];
          message.Write(d, 0, d.Length);
        } while ((h[0] & 0x80) == 0);
        var whole = chunks.Feed(Encoding.UTF8.GetString(message.ToArray()));
        if (whole == null) continue;
        var f = (Dictionary<string, object>)Json.DeserializeObject(whole);
        // Before sealing starts, messages are returned as is. Afterwards each must be a sealed
        // envelope whose counter equals the next expected value, and it is decrypted in the
        // client-to-server direction.
        if (recvKey == null) return f;
        Assert.Equal("sealed", f["type"]);
        Assert.Equal(++received, Convert.ToInt64(f["c"]));
        var plain = Seal.Decrypt(recvKey, Seal.C2S, Device, received, Convert.FromBase64String((string)f["d"]), Seal.BestVersion);
        return (Dictionary<string, object>)Json.DeserializeObject(Encoding.UTF8.GetString(plain));
      }
    }

    /// <summary>
    /// Server frames are sent unmasked with FIN set. Lengths below 126 fit in the second byte,
    /// lengths up to 65535 use two bytes, and larger ones use eight bytes, high byte first.
    /// </summary>
    void Frame(int op, byte[] d)
    {
      var h = new List<byte> { (byte)(0x80 | op) };
      if (d.Length < 126) h.Add((byte)d.Length);
      else if (d.Length < 65536) h.AddRange(new byte[] { 126, (byte)(d.Length >> 8), (byte)d.Length });
      else { h.Add(127); h.AddRange(Enumerable.Range(0, 8).Select(i => (byte)((long)d.Length >> (56 - 8 * i)))); }
      Write(h.ToArray());
      Write(d);
    }

    public void Send(Dictionary<string, object> frame)
    {
      var text = Json.Serialize(frame);
      // Once keyed, the JSON is encrypted under the next send counter and wrapped in a sealed
      // envelope before being split into text frames.
      if (sendKey != null)
        text = Json.Serialize(new Dictionary<string, object> { { "type", "sealed" }, { "c", ++sent },
          { "d", Convert.ToBase64String(Seal.Encrypt(sendKey, Seal.S2C, Device, sent, Encoding.UTF8.GetBytes(text), Seal.BestVersion)) } });
      foreach (var piece in Chunk.Split(text)) Frame(1, Encoding.UTF8.GetBytes(piece));
    }

    /// <summary>
    /// Sends a close frame (opcode 8) whose two-byte status 4426 is written high byte first.
    /// </summary>
    public void Refuse() => Frame(8, new byte[] { 4426 >> 8, 4426 & 255 });

    // The server's half of the v2 handshake.
    public void Seal2(byte[] linkKey, Dictionary<string, object> sealHello)
    {
      // `B` decodes a base64 field from the client's seal hello.
      byte[] B(string k) => Convert.FromBase64String((string)sealHello[k]);
      var eph = Seal.NewEphemeral();
      var epk = Seal.X25519Public(eph);
      var salt = Seal.NewSalt();
      // This reply must go out before `sendKey` is set, so it is sent unsealed and the client can
      // read the salt and public key inside it.
      Send(new() { { "type", "seal_hello" }, { "v", 2 }, { "salt", Convert.ToBase64String(salt) }, { "epk", Convert.ToBase64String(epk) } });
      var shared = Seal.X25519(eph, B("epk"));
      // Both direction keys come from the link key, both salts, the shared X25519 secret and both
      // public keys; only the direction constant differs.
      sendKey = Seal.DeriveV2(linkKey, B("salt"), salt, Seal.S2C, shared, B("epk"), epk);
      recvKey = Seal.DeriveV2(linkKey, B("salt"), salt, Seal.C2S, shared, B("epk"), epk);
    }
  }

  [Fact]
  public void Link_HandshakeSealsRequestsAndAnswers_RefusalsResetTheKey() => Ui.Run(() =>
  {
    using var peer = new Peer();
    // A random 32-byte key is saved so the helper has a link key and dials the peer.
    var key = new byte[32];
    new Random().NextBytes(key);
    LinkKeyStore.Save(Device, key);
    HelperApp.Override = new Config { Server = $"http://127.0.0.1:{peer.Port}", Token = "T9" };
    var app = new HelperApp();
    try
    {
      var answers = new List<Dictionary<string, object>>();
      // The server side runs on a pool thread because `Accept` and `Receive` block, while the UI
      // thread keeps pumping in `Until`.
      var run = Task.Run(() =>
      {
        var head = peer.Accept();
        Assert.StartsWith("GET /desk/link ", head);
        Assert.Contains("Authorization: Bearer T9", head);
        var hello = peer.Receive();
        // The hello arrives before sealing and carries the device name and the link key in base64.
        Assert.Equal(("hello", Device, Convert.ToBase64String(key)), (hello["type"], hello["device"], hello["key"]));
        var sealHello = peer.Receive();
        Assert.Equal(2, sealHello["v"]);
        peer.Seal2(key, sealHello);
        peer.Send(new() { { "type", "files" }, { "id", "a" } });
        // The 2,000,000-character payload forces chunk splitting and reassembly in both
        // directions.
        peer.Send(new() { { "type", "put" }, { "id", "b" }, { "name", "big.bin" }, { "b64", new string('A', 2000000) } });
        peer.Send(new() { { "type", "fly" }, { "id", "c" } });
        // The status message gets no answer, so three answers are read for four messages; its
        // effect shows on the pill and glow below.
        peer.Send(new() { { "type", "status" }, { "mode", "waiting" }, { "task", "Filing" }, { "note", "Step one" } });
        for (var i = 0; i < 3; i++) answers.Add(peer.Receive());
      });
      Ui.Until(() => run.IsCompleted, "the link answers", 30);
      run.Wait();
      Assert.Equal(new object[] { "result", "a" }, new[] { answers[0]["type"], answers[0]["id"] });
      Assert.Empty((System.Collections.IEnumerable)answers[0]["files"]);
      Assert.Equal(new object[] { "error", "b", "Pelnevio's PC isn't open" }, new[] { answers[1]["type"], answers[1]["id"], answers[1]["error"] });
      Assert.Equal(new object[] { "error", "c", "unknown request fly" }, new[] { answers[2]["type"], answers[2]["id"], answers[2]["error"] });
      Ui.Until(() => Application.OpenForms.OfType<StatusPill>().Any(p => p.Visible), "status shows the pill");
      Assert.Equal(new[] { "Pelnevio is using your computer", "Filing", "Step one" }, Application.OpenForms.OfType<StatusPill>().Single().Lines());
      Assert.All(Application.OpenForms.OfType<EdgeGlow.Strip>(), s => Assert.Equal(EdgeGlow.ColorOf(GlowMode.Waiting), s.BackColor));

      // Refused three times in a row: dialled again twice, then the key is forgotten.
      var refusals = Task.Run(() =>
      {
        // The first refusal closes the current link; each loop pass then accepts a redial and
        // refuses it, three refusals in all.
        peer.Refuse();
        for (var i = 0; i < 2; i++) { peer.Accept(); peer.Refuse(); }
      });
      Ui.Until(() => refusals.IsCompleted, "the helper dials again after a refusal", 30);
      refusals.Wait();
      Ui.Until(() => LinkKeyStore.Load(Device) == null, "the third refusal resets");
      // After three seconds with no new connection pending, the helper is taken to have stopped
      // dialling once the key was removed.
      var end = DateTime.UtcNow.AddSeconds(3);
      Ui.Until(() => DateTime.UtcNow > end, "waiting");
      Assert.False(peer.Dialled, "no dial after a reset");
    }
    finally { app.Quit(); HelperApp.Override = null; CloseOverlays(); }
  });
}
