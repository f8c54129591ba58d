using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace SolneNix
{
    // The tray helper: settings, the loopback listener for Connect this PC, the overlays, and
    // the sealed link over which the Pelnevio server drives the private browser.
    class HelperApp : ApplicationContext
    {
        // Settings given on the command line; they are used instead of the stored copy.
        internal static Config Override;

        const int RefusedStatus = 4426;

        readonly Control ui = new Control();   // runs work on the UI thread
        readonly NotifyIcon tray = new NotifyIcon();
        readonly EdgeGlow glow = new EdgeGlow();
        readonly CursorBuddy buddy = new CursorBuddy();
        readonly StatusPill pill = new StatusPill();
        readonly Workspace workspace = new Workspace();
        readonly LoopbackConnect loopback;
        readonly string deviceId = Environment.MachineName.ToLowerInvariant();
        readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        readonly object gate = new object();
        Config config;
        byte[] linkKey;
        Link link;
        int refusedInRow;
        bool showingCode, quitting;
        // Requests run one at a time, in the order they came.
        Task requests = Task.FromResult(0);

        // One dialled connection and its sealing state.
        class Link
        {
            public readonly ClientWebSocket Socket = new ClientWebSocket();
            public readonly SemaphoreSlim SendLock = new SemaphoreSlim(1);
            public SealChannel Channel;
            public volatile bool Open;
        }

        public HelperApp()
        {
            var h = ui.Handle;   // the handle must exist before other threads Invoke on it
            config = Override ?? Config.Load();
            linkKey = LinkKeyStore.Load(deviceId);
            tray.Icon = SystemIcons.Application;
            tray.ContextMenu = new ContextMenu(new[] { new MenuItem("Quit", (s, e) => Quit()) });
            tray.Visible = true;
            UpdateTray();
            loopback = new LoopbackConnect { OnConnect = Connect };
            loopback.Start();
            if (ShouldConnect) Dial();
        }

        bool ShouldConnect
        {
            get
            {
                return !quitting && config.Server.Length > 0 && config.Token.Length > 0
                    && (config.KeepReady || config == Override);
            }
        }

        void UpdateTray()
        {
            var open = link != null && link.Open;
            ui.BeginInvoke((Action)(() => tray.Text = "SolneNix " + Program.Version
                + (open ? " - connected" : " - not connected")));
        }

        internal void Quit()
        {
            quitting = true;
            loopback.Stop();
            Hangup();
            workspace.Stop();
            tray.Visible = false;
            ExitThread();
        }

        // The code the user confirms in Pelnevio: both sides derive it from the link key.
        internal static string Code(byte[] key)
        {
            byte[] h;
            using (var sha = SHA256.Create()) h = sha.ComputeHash(key);
            var n = (uint)(h[0] | h[1] << 8 | h[2] << 16 | h[3] << 24) % 1000000;
            return n.ToString("000 000", CultureInfo.InvariantCulture);
        }

        // Runs on the listener's thread; the question goes up on the UI thread.
        string Connect(string server, string key, string origin)
        {
            var yes = (bool)ui.Invoke((Func<bool>)(() => MessageBox.Show(
                "Connect this PC to Pelnevio at " + origin + "?", "SolneNix",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes));
            if (!yes) return "This PC was not connected.";
            var k = new byte[32];
            using (var r = RandomNumberGenerator.Create()) r.GetBytes(k);
            LinkKeyStore.Save(deviceId, k);
            var c = new Config { Server = server, Token = key, KeepReady = true };
            c.Save();
            lock (gate) { linkKey = k; config = c; refusedInRow = 0; }
            ui.Invoke((Action)(() =>
            {
                showingCode = true;
                pill.Show("Confirm code " + Code(k) + " in Pelnevio", false);
            }));
            Dial();
            return null;
        }

        // ---------- the link ----------

        void Hangup()
        {
            Link old;
            lock (gate) { old = link; link = null; }
            if (old != null) old.Socket.Abort();
        }

        void Dial()
        {
            Hangup();
            if (!ShouldConnect) return;
            var l = new Link();
            lock (gate) link = l;
            Task.Run(() => Run(l));
        }

        // Dial again later, unless something else dialled or hung up meanwhile.
        void DialAfter(Link l, int ms)
        {
            Task.Delay(ms).ContinueWith(t => { if (link == l) Dial(); });
        }

        async Task Run(Link l)
        {
            var cfg = config;
            var key = linkKey;
            try
            {
                l.Socket.Options.SetRequestHeader("Authorization", "Bearer " + cfg.Token);
                var u = new UriBuilder(cfg.Server.TrimEnd('/') + "/desk/link");
                u.Scheme = u.Scheme == "https" ? "wss" : "ws";
                await l.Socket.ConnectAsync(u.Uri, CancellationToken.None);

                var eph = Seal.NewEphemeral();
                var epk = Seal.X25519Public(eph);
                var salt = Seal.NewSalt();
                var hello = new Dictionary<string, object> { { "type", "hello" }, { "version", Program.Version }, { "device", deviceId } };
                if (key != null) hello["key"] = Convert.ToBase64String(key);
                await Send(l, hello);
                await Send(l, new Dictionary<string, object> {
                    { "type", "seal_hello" }, { "v", Seal.BestVersion },
                    { "salt", Convert.ToBase64String(salt) }, { "epk", Convert.ToBase64String(epk) } });

                var chunks = new ChunkReassembler();
                string text;
                while ((text = await Receive(l.Socket)) != null)
                {
                    var whole = chunks.Feed(text);
                    if (whole == null) continue;
                    var frame = json.DeserializeObject(whole) as Dictionary<string, object>;
                    if (l.Open) { Handle(l, l.Channel.OpenFrame(frame)); continue; }
                    if (frame == null || Str(frame, "type") != "seal_hello") continue;
                    var serverSalt = Convert.FromBase64String(Str(frame, "salt"));
                    if (Convert.ToInt32(frame["v"]) == Seal.BestVersion)
                    {
                        var serverEpk = Convert.FromBase64String(Str(frame, "epk"));
                        l.Channel = new SealChannel(key, deviceId, salt, serverSalt, Seal.X25519(eph, serverEpk), epk, serverEpk);
                    }
                    else l.Channel = new SealChannel(key, deviceId, salt, serverSalt);
                    l.Open = true;
                    refusedInRow = 0;
                    UpdateTray();
                    ui.BeginInvoke((Action)(() => { if (showingCode) { showingCode = false; pill.Hide(); } }));
                }
            }
            catch (Exception) { }   // a failed dial, a broken link, SealException, ChunkException: all drops
            l.Open = false;
            UpdateTray();
            if (link != l) return;   // hung up on purpose
            if ((int?)l.Socket.CloseStatus == RefusedStatus) Refused(l);
            else if (ShouldConnect) DialAfter(l, 5000);
        }

        void Refused(Link l)
        {
            if (LinkGate.Refused(linkKey != null, refusedInRow) == On4426.Reconnect)
            {
                refusedInRow++;
                DialAfter(l, 2000);
                return;
            }
            // The server does not know this PC: forget the key and stop until Connect this PC.
            refusedInRow = 0;
            LinkKeyStore.Delete(deviceId);
            linkKey = null;
            config.KeepReady = false;
            if (config != Override) config.Save();
            lock (gate) if (link == l) link = null;
            UpdateTray();
        }

        static async Task<string> Receive(ClientWebSocket ws)
        {
            var buf = new byte[64 * 1024];
            var whole = new MemoryStream();
            while (true)
            {
                var r = await ws.ReceiveAsync(new ArraySegment<byte>(buf), CancellationToken.None);
                if (r.MessageType == WebSocketMessageType.Close) return null;
                whole.Write(buf, 0, r.Count);
                if (r.EndOfMessage) return Encoding.UTF8.GetString(whole.ToArray());
            }
        }

        // Sealed once the link is open; either way split into pieces that each fit one message.
        async Task Send(Link l, Dictionary<string, object> frame)
        {
            if (!LinkGate.CanSend(l.Open, Str(frame, "type"))) return;
            await l.SendLock.WaitAsync();
            try
            {
                var text = json.Serialize(l.Open ? l.Channel.SealFrame(frame) : frame);
                foreach (var piece in Chunk.Split(text))
                    await l.Socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(piece)),
                        WebSocketMessageType.Text, true, CancellationToken.None);
            }
            finally { l.SendLock.Release(); }
        }

        void Handle(Link l, Dictionary<string, object> frame)
        {
            if (Str(frame, "type") == "status") { Status(frame); return; }
            requests = requests.ContinueWith(t =>
            {
                var answer = Answer(frame);
                try { Send(l, answer).Wait(); } catch { }   // a link that dropped meanwhile redials on its own
            });
        }

        // ---------- requests ----------

        internal Dictionary<string, object> Answer(Dictionary<string, object> f)
        {
            var type = Str(f, "type");
            object id;
            f.TryGetValue("id", out id);
            var r = new Dictionary<string, object> { { "type", "result" }, { "id", id } };
            try
            {
                switch (type)
                {
                    case "workspace": workspace.Start(Str(f, "seat")); r["ok"] = true; break;
                    case "act":
                        ui.BeginInvoke((Action)(() => { glow.Flash(); buddy.Pulse(); }));
                        workspace.Act(Str(f, "action"), f, Workspace.Pt(Get(f, "coordinate")), r);
                        break;
                    case "observe":
                        foreach (var kv in workspace.Observe(Workspace.Pt(Get(f, "point")))) r[kv.Key] = kv.Value;
                        break;
                    case "files": r["files"] = workspace.Files(); break;
                    case "put": r["name"] = workspace.Put(Str(f, "name"), Convert.FromBase64String(Str(f, "b64"))); break;
                    case "downloads":
                        // Parse turns a time with an offset or "Z" into local time, as CollectDownloads wants.
                        r["files"] = workspace.CollectDownloads(DateTime.Parse(Str(f, "since"), CultureInfo.InvariantCulture));
                        break;
                    case "sign_in": workspace.SignIn(Str(f, "seat"), Str(f, "url")); r["ok"] = true; break;
                    case "sign_in_done": workspace.SignInDone(); r["ok"] = true; break;
                    case "stop": workspace.Stop(); r["ok"] = true; break;
                    default: throw new ArgumentException("unknown request " + type);
                }
            }
            catch (Exception e)
            {
                return new Dictionary<string, object> { { "type", "error" }, { "id", id }, { "error", e.Message } };
            }
            return r;
        }

        void Status(Dictionary<string, object> f)
        {
            GlowMode mode;
            if (!Enum.TryParse(Str(f, "mode"), true, out mode)) mode = GlowMode.Off;
            ui.BeginInvoke((Action)(() =>
            {
                glow.SetMode(mode);
                if (f.ContainsKey("task")) pill.SetTask(Str(f, "task"));
                if (f.ContainsKey("note")) pill.AddNote(Str(f, "note"));
                showingCode = false;
                if (mode == GlowMode.Off) { pill.Hide(); buddy.Hide(); return; }
                pill.Show("Pelnevio is using your computer", mode == GlowMode.Paused);
                buddy.Start();
            }));
        }

        static object Get(Dictionary<string, object> d, string k)
        {
            object v;
            return d.TryGetValue(k, out v) ? v : null;
        }

        static string Str(Dictionary<string, object> d, string k)
        {
            var v = d == null ? null : Get(d, k);
            return v == null ? "" : v.ToString();
        }
    }
}
