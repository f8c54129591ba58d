using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Automation;
using System.Windows.Forms;

namespace SolneNix
{
    static class Program
    {
        public const string Version = "0.1.1";

        static void Preview(int seconds)
        {
            LayeredForm.ExcludeFromCapture = false;   // show the real screen, not windows hidden from capture
            var glow = new EdgeGlow();
            var buddy = new CursorBuddy();
            var pill = new StatusPill();
            glow.SetMode(GlowMode.Working);
            buddy.Start();
            pill.SetTask("Checking the docket in Smith v. Jones");
            pill.AddNote("The county docket search is open. I'll type the case number into the search box.");
            pill.AddNote("Two new entries since last week: an order on 10/9 and a notice of hearing. Downloading the order.");
            pill.Show("Pelnevio is using your computer", false);
            // "--expanded" counts anywhere on the command line.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "--expanded") >= 0) pill.Expand();

            var t = new System.Windows.Forms.Timer { Interval = 1500 };
            t.Tick += (s, e) => { glow.Flash(); buddy.Pulse(); };
            t.Start();

            // Seconds must be at least 1, since a Forms timer rejects an interval of zero or less.
            var dismiss = new System.Windows.Forms.Timer { Interval = seconds * 1000 };
            dismiss.Tick += (s, e) => System.Windows.Forms.Application.Exit();
            dismiss.Start();
            // Without a form the message loop runs until the dismiss timer calls Exit. Both timers
            // depend on this loop.
            System.Windows.Forms.Application.Run();
        }

        [STAThread]
        static void Main(string[] args)
        {
            // DPI awareness must be established before any window is created; a DPI-blind
            // window gets bitmap-stretched at >100% scaling and everything inside it goes
            // blurry (and the layered glow then draws soft).
            try { Native.SetProcessDpiAwarenessContext(Native.DPI_PER_MONITOR_AWARE_V2); } catch { }

            // TLS 1.2 for outgoing connections; set it once up front.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            bool created;
            // The "Global\" name makes this one instance across all sessions on the machine, not
            // just per user session.
            var mutex = new System.Threading.Mutex(true, "Global\\SolneNixOneInstance", out created);
            try
            {
                if (!created) return;   // one bridge is enough
                System.Windows.Forms.Application.EnableVisualStyles();
                System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
                if (args.Length > 0 && args[0] == "--preview")
                {
                    // The preview lasts 8 seconds when no value is given. A non-numeric value
                    // throws from int.Parse.
                    Preview(args.Length > 1 ? int.Parse(args[1]) : 8);
                    return;
                }
                // Overrides for launching the helper by hand against a test backend.
                var si = Array.IndexOf(args, "--server");
                var ti = Array.IndexOf(args, "--token");
                // Both flags need a following value; otherwise no override is set.
                if (si >= 0 && ti >= 0 && si + 1 < args.Length && ti + 1 < args.Length)
                    HelperApp.Override = new Config { Server = args[si + 1].TrimEnd('/'), Token = args[ti + 1] };
                // Where the local app answers, when given on the command line.
                var ai = Array.IndexOf(args, "--app-server");
                // Trailing slashes are trimmed so later paths can be appended directly.
                if (ai >= 0 && ai + 1 < args.Length)
                    LoopbackConnect.AppServer = args[ai + 1].Trim().TrimEnd('/');
                System.Windows.Forms.Application.Run(new HelperApp());
            }
            finally { mutex.Dispose(); }
        }
    }

    /// <summary>
    /// Off comes first, so an unset field defaults to Off.
    /// </summary>
    internal enum GlowMode
    {
        Off,
        Working,
        Waiting,
        Paused
    }

    /// <summary>
    /// An unset value defaults to Reconnect.
    /// </summary>
    internal enum On4426
    {
        Reconnect,
        Reset
    }

    // -- persistence: the tunnel token is a secret, so the stored copy is encrypted ----
    // It is scoped to the one user that wrote it (DPAPI, CurrentUser) so another account
    // on the machine cannot read it.  Not tamper-proof: anything running as that user can
    // read it.
    class Config
    {
        static readonly string Dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SolneNix");
        static readonly string FilePath = Path.Combine(Dir, "config.dat");

        public string Server = "";
        public string Token = "";

        // Whether the helper should be kept ready with this stored copy.
        public bool KeepReady;

        public static Config Load()
        {
            var c = new Config();
            try
            {
                if (!File.Exists(FilePath)) return c;
                // Unprotect fails for any other account, and the catch below turns that into
                // defaults.
                var raw = ProtectedData.Unprotect(File.ReadAllBytes(FilePath), null, DataProtectionScope.CurrentUser);
                var ser = new JavaScriptSerializer();
                // A cast failure partway leaves the fields already read in place, with the rest at
                // defaults.
                var d = (Dictionary<string, object>)ser.DeserializeObject(Encoding.UTF8.GetString(raw));
                c.Server = (string)d["server"];
                c.Token = (string)d["token"];
                // Optional: a copy written without it reads as not kept ready.
                c.KeepReady = d.ContainsKey("ready") && (bool)d["ready"];
            }
            catch { }   // a missing or unreadable copy just means not ready yet
            return c;
        }

        public void Save()
        {
            // CreateDirectory does nothing when the folder exists.
            Directory.CreateDirectory(Dir);
            var ser = new JavaScriptSerializer();
            var bytes = Encoding.UTF8.GetBytes(ser.Serialize(new Dictionary<string, object> {
                {"server", Server}, {"token", Token}, {"ready", KeepReady}
            }));
            // This overwrites the previous copy. Unlike Load, failures here reach the caller.
            File.WriteAllBytes(FilePath, ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser));
        }
    }
}
