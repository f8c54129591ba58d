/*
 * Serves a small HTTP/1.1 endpoint on loopback, so a browser page can hand over a server address
 * and a key. Start binds a port and runs an accept loop, and each connection is handled on its own
 * task. Handle checks Host, method, path, query and Referer in that order, then calls OnConnect
 * with the server, key and origin. The shared pending flag lets only one OnConnect run at a time.
 * Every outcome is sent back as a small HTML page, and the connection is then disposed.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SolneNix
{
    // The browser-side half of link setup. The app's Connect button opens a link straight on
    // the helper's loopback listener.
    internal class LoopbackConnect
    {
        /// <summary>
        /// Ports 47816 through 47819 are tried, in that order.
        /// </summary>
        public const int BasePort = 47816;

        // A configured app server address; empty means none.
        internal static string AppServer = "";

        private TcpListener listener;
        private CancellationTokenSource cts;
        /// <summary>
        /// If OnConnect returns text, Handle sends it with status 400; if OnConnect is unset, the
        /// browser gets a not-ready message.
        /// </summary>
        public Func<string, string, string, string> OnConnect; // server, key, origin -> null or error
        public int Port { get; private set; }
        public bool Running { get { return null != listener; } }

        public void Start()
        {
            // Calling Start again while listening does nothing.
            if (null != listener) return;
            // If 47816 is taken, its SocketException is swallowed and 47817 is tried; the first
            // bind that succeeds sets Port and ends the loop.
            for (int i = BasePort; i < BasePort + 4; i++)
            {
                try
                {
                    var l = new TcpListener(IPAddress.Loopback, i);
                    l.Start();
                    listener = l; Port = i;
                    break;
                }
                catch (SocketException) { }   // taken: try the next
            }
            if (null == listener) return;   // nothing free; the app will say so
            cts = new CancellationTokenSource();
            var stop = cts.Token;
            // The token is captured before the task starts, so cancelling it in Stop ends this
            // loop.
            Task.Run(() => Accept(stop));
        }

        public void Stop()
        {
            // Stopping the listener makes the pending AcceptTcpClientAsync throw, which breaks the
            // accept loop; setting listener to null afterwards lets Start bind again.
            if (null != cts) cts.Cancel();
            try { if (null != listener) listener.Stop(); } catch { }
            listener = null;
        }

        private async Task Accept(CancellationToken stop)
        {
            // Works on a local copy, so Stop clearing the field doesn't change the listener being
            // awaited.
            var l = listener;
            while (!stop.IsCancellationRequested && null != l)
            {
                TcpClient c;
                try { c = await l.AcceptTcpClientAsync(); }
                catch { break; }
                // The handler isn't awaited, so one slow client doesn't hold up later accepts.
                _ = Task.Run(delegate { Handle(c); });
            }
        }

        // The client is disposed when the request has been served.
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope", Justification="released when the request is done")]
        private void Handle(TcpClient c)
        {
            try
            {
                // A read that waits more than 5 seconds throws; the outer catch swallows it, and
                // the client is disposed without a reply.
                c.ReceiveTimeout = 5000;
                var s = c.GetStream();
                var first = ReadLine(s);   // "GET /connect?server=...&key=... HTTP/1.1"
                var headers = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                string h;
                // Reading stops at a blank line, at the end of the stream (ReadLine gives ""), or
                // once 100 distinct headers are held; a repeated header keeps its last value.
                while ((h = ReadLine(s)).Length > 0 && headers.Count < 100)
                {
                    var k = h.IndexOf(':');
                    if (k > 0) headers[h.Substring(0, k).Trim()] = h.Substring(k + 1).Trim();
                }

                // Only requests addressed to this loopback listener by name are served.
                string origin;
                string host;
                headers.TryGetValue("Host", out host);
                // A missing Host (null) or any other name, even one that resolves to loopback,
                // gets 421.
                if (host != "127.0.0.1:" + Port && host != "localhost:" + Port)
                {
                    Reply(s, 421, "Not allowed.");
                    return;
                }

                var parts = first.Split(' ');
                // Anything but GET, or a request line with no target, gets 405.
                if (parts.Length < 2 || parts[0] != "GET") { Reply(s, 405, "Not allowed."); return; }
                var target = parts[1];
                // The path is whatever comes before the first '?'; /hello lets a page check that
                // the helper is up without connecting.
                var path = target.Split('?')[0];

                if (path == "/hello") { Reply(s, 200, "SolneNix is running."); return; }
                if (path != "/connect") { Reply(s, 404, "Not found."); return; }

                var q = Query(target);
                // A missing server becomes "", which Check rejects as not an absolute URI.
                var server = q.ContainsKey("server") ? q["server"].Trim().TrimEnd('/') : "";
                var key = q.ContainsKey("key") ? q["key"].Trim() : "";
                var problem = Check(server, key);
                if (null != problem) { Reply(s, 400, problem); return; }

                // The page that opened this link is sent as the Referer; its origin is passed on.
                string referer;
                Uri ru;
                if (!headers.TryGetValue("Referer", out referer) || !Uri.TryCreate(referer, UriKind.Absolute, out ru))
                {
                    Reply(s, 403, "Open Pelnevio and click Connect this PC there to connect this computer.");
                    return;
                }
                origin = ru.Scheme + "://" + ru.Authority;

                // One request at a time: this connection was already accepted and the browser
                // is waiting on it, so the question goes up and the answer comes back now.
                if (0 != Interlocked.CompareExchange(ref pending, 1, 0)) { Reply(s, 429, "The SolneNix is already asking on your screen."); return; }
                string r;
                // OnConnect runs on this handler thread while the browser waits; the finally
                // clears pending even if OnConnect throws, so later requests aren't stuck at 429.
                try { r = null != OnConnect ? OnConnect(server, key, origin) : "The helper isn't ready."; }
                finally { Interlocked.Exchange(ref pending, 0); }
                // With close set to true, the page runs a script that closes the tab after 1.5
                // seconds.
                if (null == r) Reply(s, 200, "Almost done. Go back to Pelnevio and confirm the code shown on this computer.", close: true);
                else Reply(s, 400, r);
            }
            catch { }
            finally { c.Dispose(); }
        }

        // True when server is the configured app server and that server is on loopback.
        internal static bool IsAppServer(string server)
        {
            // Trailing slashes are stripped only from server, and the match ignores case; an empty
            // AppServer, or one that isn't loopback, always gives false.
            return AppServer.Length > 0 && string.Equals(server.TrimEnd('/'), AppServer, StringComparison.OrdinalIgnoreCase)
                && IsLoopback(AppServer);
        }

        internal static bool IsLoopback(string url)
        {
            Uri u;
            return Uri.TryCreate(url, UriKind.Absolute, out u) && (u.Scheme == "http" || u.Scheme == "https")
                && (u.Host == "127.0.0.1" || u.Host == "localhost");
        }

        // Local development only, behind SOLNENIX_DEV=1.
        internal static bool DevMode
        {
            // The variable is read on every access and must be exactly "1".
            get { return Environment.GetEnvironmentVariable("SOLNENIX_DEV") == "1"; }
        }

        private int pending; // 1 while a connect request is being asked on screen

        public static string Check(string server, string key)
        {
            // The key is checked before the server; null means the pair is accepted.
            if (string.IsNullOrEmpty(key) || key.Length > 200)
                return "That link is missing its key. Click Connect this PC in Pelnevio again.";
            Uri u;
            if (!Uri.TryCreate(server, UriKind.Absolute, out u))
                return "That isn't a Pelnevio address.";
            var h = u.Host.ToLowerInvariant();
            // && binds tighter than ||, so dev is (DevMode and a loopback host) or IsAppServer.
            var dev = DevMode && (h == "127.0.0.1" || h == "localhost") || IsAppServer(server);
            var cloud = (h == "pelnevio.ai" || h.EndsWith(".pelnevio.ai") || h.EndsWith(".pelnevio.app")) && u.Scheme == "https";
            if (!cloud && !(dev && (u.Scheme == "http" || u.Scheme == "https")))
                return "That isn't a Pelnevio address, so this PC was not connected.";
            return null;
        }

        private static System.Collections.Generic.Dictionary<string, string> Query(string target)
        {
            var q = new System.Collections.Generic.Dictionary<string, string>();
            var i = target.IndexOf('?');
            if (i < 0) return q;
            // '+' is turned into a space before percent-decoding, so "key=a%2Bb+c" gives "a+b c";
            // pieces with no '=' or an empty name are dropped, and later duplicates overwrite
            // earlier ones.
            foreach (var p in target.Substring(i + 1).Split('&'))
            {
                var e = p.IndexOf('=');
                if (e > 0) q[Uri.UnescapeDataString(p.Substring(0, e).Replace('+', ' '))] =
                    Uri.UnescapeDataString(p.Substring(e + 1).Replace('+', ' '));
            }
            return q;
        }

        private static string ReadLine(Stream s)
        {
            var b = new StringBuilder();
            int ch;
            // Each byte becomes one char, so non-ASCII bytes are not decoded as UTF-8; at 8192
            // chars reading stops, and the rest of the line is left for the next call.
            while ((ch = s.ReadByte()) >= 0 && b.Length < 8192)
            {
                if (ch == '\n') break;
                if (ch != '\r') b.Append((char)ch);
            }
            return b.ToString();
        }

        private static void Reply(Stream s, int code, string text, bool close = false)
        {
            // Close left-behind tabs; a browser may ignore it after other history.
            var body = "<!doctype html><meta charset=utf-8><meta name=viewport content='width=device-width'>"
                + "<title>SolneNix</title><body style='margin:0;font:15px/1.5 system-ui,sans-serif;"
                + "background:#fff;color:#111;display:grid;place-items:center;min-height:100vh'>"
                + "<p style='max-width:420px;padding:0 16px'>" + WebUtility.HtmlEncode(text) + "</p>"
                + (close ? "<script>setTimeout(function(){window.close()},1500)</script>" : "") + "</body>";
            // Content-Length is the UTF-8 byte count, which can differ from the char count.
            var data = Encoding.UTF8.GetBytes(body);
            // Only 200 gets "OK"; every other code gets "Error". Connection: close matches the
            // handler disposing the client after a single reply.
            var head = Encoding.ASCII.GetBytes("HTTP/1.1 " + code + (code == 200 ? " OK" : " Error")
                + "\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: " + data.Length
                + "\r\nCache-Control: no-store\r\nReferrer-Policy: no-referrer\r\nConnection: close\r\n\r\n");
            s.Write(head, 0, head.Length);
            s.Write(data, 0, data.Length);
        }
    }
}
