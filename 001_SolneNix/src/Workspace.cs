/*
 * Runs a headless Chrome or Edge per seat and drives it over the DevTools protocol through two
 * anonymous pipes that only the child inherits. Start checks the seat, creates the seat's folders,
 * launches the browser through MakePipes and LaunchWithHandles, and starts ReceiveLoop on a
 * background task. It then attaches to a page target, so that later Calls outside the Target
 * domain carry that sessionId. Call writes NUL-terminated JSON with a rising id and waits on a
 * TaskCompletionSource kept in `pending` under `gate`; ReceiveLoop completes it when the reply
 * with that id arrives. Act and Observe turn agent actions into input, navigation and screenshot
 * commands. Put, Files and CollectDownloads move files through the seat's Shared and Downloads
 * folders, with name and link checks in Inside and IsLink.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using CaptureRect = System.Collections.Generic.Dictionary<string, object>;
using Json = System.Web.Script.Serialization.JavaScriptSerializer;

namespace SolneNix {
    /// <summary>
    /// The browser's private desktop. Chrome renders off-screen and talks the
    /// DevTools protocol over inherited pipes, so nothing of the user's desktop is
    /// shared with it in any way.
    /// </summary>
    class Workspace {
        /// <summary>
        /// Viewport size in CSS pixels. Start passes it both as the window size and as the
        /// device-metrics override, and Act's default scroll point 640,400 is its centre.
        /// </summary>
        public const int W = 1280, H = 800;

        /// <summary>
        /// The seat becomes a path segment under both Root and the profile folder, so it is limited
        /// to 1–40 letters, digits, '_' or '-'. Dots and separators can never appear, so ".." or
        /// "a\b" cannot match.
        /// </summary>
        static readonly Regex SeatOk = new Regex("^[A-Za-z0-9_-]{1,40}$");
        /// <summary>
        /// 64 &lt;&lt; 20 allows 67,108,864 characters. The serializer's default limit is much
        /// smaller, and a single reply can carry a whole base64 screenshot.
        /// </summary>
        static readonly Json Json = new Json { MaxJsonLength = 64 << 20 };

        /// <summary>
        /// 25L &lt;&lt; 20 = 26,214,400 bytes, the cap Put enforces before anything touches the
        /// disk.
        /// </summary>
        const long MaxPut = 25L << 20;
        public string Seat { get; private set; }

        /// <summary>
        /// Clearing this bit with SetHandleInformation makes a handle non-inheritable.
        /// </summary>
        const int HANDLE_FLAG_INHERIT = 1;
        /// <summary>
        /// Tells CreateProcessW that the startup block is a STARTUPINFOEX carrying an attribute
        /// list.
        /// </summary>
        const uint EXTENDED_STARTUPINFO_PRESENT = 0x00080000;
        const uint CREATE_NO_WINDOW = 0x08000000;
        /// <summary>
        /// The attribute that restricts inheritance to an explicit list of handles.
        /// </summary>
        static readonly IntPtr PROC_THREAD_ATTRIBUTE_HANDLE_LIST = (IntPtr)0x00020002;

        /// <summary>
        /// These structs mirror the Win32 layouts field for field, and their order and sizes must
        /// match for marshalling to work.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct SECURITY_ATTRIBUTES { public int nLength; public IntPtr lpSecurityDescriptor; public bool bInheritHandle; }
        [StructLayout(LayoutKind.Sequential)]
        struct STARTUPINFO {
            public int cb; public IntPtr lpReserved, lpDesktop, lpTitle;
            public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
            public short wShowWindow, cbReserved2; public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
        }
        [StructLayout(LayoutKind.Sequential)]
        struct STARTUPINFOEX { public STARTUPINFO StartupInfo; public IntPtr lpAttributeList; }
        [StructLayout(LayoutKind.Sequential)]
        struct PROCESS_INFORMATION { public IntPtr hProcess, hThread; public int dwProcessId, dwThreadId; }

        /// <summary>
        /// The pipe ends come back as SafeFileHandles, so disposing them closes the OS handles.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool CreatePipe(out Microsoft.Win32.SafeHandles.SafeFileHandle read,
                                      out Microsoft.Win32.SafeHandles.SafeFileHandle write,
                                      ref SECURITY_ATTRIBUTES sa, int size);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool SetHandleInformation(Microsoft.Win32.SafeHandles.SafeFileHandle h, int mask, int flags);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool InitializeProcThreadAttributeList(IntPtr list, int count, int flags, ref IntPtr size);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool UpdateProcThreadAttribute(IntPtr list, uint flags, IntPtr attr, IntPtr value, IntPtr size, IntPtr prev, IntPtr ret);
        [DllImport("kernel32.dll")]
        static extern void DeleteProcThreadAttributeList(IntPtr list);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool CreateProcessW(string app, StringBuilder commandLine, IntPtr pa, IntPtr ta, bool inherit,
                                          uint flags, IntPtr env, string cwd, ref STARTUPINFOEX si, out PROCESS_INFORMATION pi);
        [DllImport("kernel32.dll")]
        static extern bool CloseHandle(IntPtr h);

        // CreateProcess would hand the child every inheritable handle of ours,
        // so the child gets exactly its own pipes.
        static Process LaunchWithHandles(string exe, string args, IntPtr h1, IntPtr h2) {
            IntPtr size = IntPtr.Zero;
            // With a null list this call only reports the buffer size needed for one attribute in
            // `size`. Its false return here is expected and is ignored.
            InitializeProcThreadAttributeList(IntPtr.Zero, 1, 0, ref size);
            IntPtr attrs = Marshal.AllocHGlobal(size);
            // Room for exactly two handle values, the browser's read end and write end.
            IntPtr list = Marshal.AllocHGlobal(IntPtr.Size * 2);
            // Records whether the list was initialised, so the finally block deletes it only in
            // that case.
            bool init = false;
            try {
                if (!InitializeProcThreadAttributeList(attrs, 1, 0, ref size)) {
                    throw new InvalidOperationException("couldn't prepare the browser launch");
                }
                init = true;
                Marshal.WriteIntPtr(list, 0, h1);
                Marshal.WriteIntPtr(list, IntPtr.Size, h2);
                // The size argument is two pointer widths, which is 16 bytes in a 64-bit process,
                // and it must match the two handles written above.
                if (!UpdateProcThreadAttribute(attrs, 0, PROC_THREAD_ATTRIBUTE_HANDLE_LIST, list, (IntPtr)(IntPtr.Size * 2), IntPtr.Zero, IntPtr.Zero)) {
                    throw new InvalidOperationException("couldn't limit the browser's handles");
                }
                var si = new STARTUPINFOEX();
                // cb is the size of the extended struct. Together with
                // EXTENDED_STARTUPINFO_PRESENT, this makes Windows read lpAttributeList.
                si.StartupInfo.cb = Marshal.SizeOf(typeof(STARTUPINFOEX));
                si.lpAttributeList = attrs;
                PROCESS_INFORMATION pi;
                // The quoted exe becomes argv[0] ahead of the flags. A StringBuilder is used
                // because CreateProcessW may write into the command-line buffer.
                var cmd = new StringBuilder("\"" + exe + "\" " + args);
                // Inheritance has to be switched on for the handle list to apply, and with the
                // list present only the two listed handles pass to the child.
                if (!CreateProcessW(exe, cmd, IntPtr.Zero, IntPtr.Zero, true,
                        EXTENDED_STARTUPINFO_PRESENT | CREATE_NO_WINDOW, IntPtr.Zero, null, ref si, out pi)) {
                    throw new InvalidOperationException("couldn't start the browser (" + Marshal.GetLastWin32Error() + ")");
                }
                // The raw thread and process handles are closed at once. The returned Process
                // object is looked up by id instead.
                CloseHandle(pi.hThread);
                CloseHandle(pi.hProcess);
                return Process.GetProcessById(pi.dwProcessId);
            } finally {
                // Cleanup runs on success and on every throw above, and the attribute list is
                // deleted before its memory is freed.
                if (init) { DeleteProcThreadAttributeList(attrs); }
                Marshal.FreeHGlobal(attrs);
                Marshal.FreeHGlobal(list);
            }
        }

        // Chrome's pipe side must be inheritable; ours may not be. Two pipes,
        // one each way, and our ends never cross into the child's handle table.
        static void MakePipes(out Microsoft.Win32.SafeHandles.SafeFileHandle browserRead,
                              out FileStream ourWrite, out FileStream ourRead,
                              out Microsoft.Win32.SafeHandles.SafeFileHandle browserWrite) {
            var sa = new SECURITY_ATTRIBUTES();
            sa.nLength = Marshal.SizeOf(typeof(SECURITY_ATTRIBUTES));
            // Both pipes are created with inheritable ends, and our two ends are then made
            // non-inheritable right after creation.
            sa.bInheritHandle = true;
            Microsoft.Win32.SafeHandles.SafeFileHandle ourReadH, ourWriteH;
            // The first pipe carries our commands to the browser and the second carries its
            // replies back. Both are made inheritable here, and SetHandleInformation below clears the
            // flag on our ends, so only the browser's ends can ever be inherited.
            if (!CreatePipe(out browserRead, out ourWriteH, ref sa, 0) ||
                !CreatePipe(out ourReadH, out browserWrite, ref sa, 0)) {
                throw new InvalidOperationException("couldn't open the browser pipe");
            }
            SetHandleInformation(ourWriteH, HANDLE_FLAG_INHERIT, 0);
            SetHandleInformation(ourReadH, HANDLE_FLAG_INHERIT, 0);
            // Each FileStream takes over one of our handles. isAsync is false because CreatePipe
            // handles are synchronous.
            ourWrite = new FileStream(ourWriteH, FileAccess.Write, 4096, false);
            ourRead = new FileStream(ourReadH, FileAccess.Read, 4096, false);
        }

        Process browser;
        FileStream pipeOut, pipeIn;
        /// <summary>
        /// Maps each outstanding request id to the waiter for its reply. Call adds entries,
        /// ReceiveLoop or a timeout removes them, and Stop fails them all. Every access holds
        /// `gate`.
        /// </summary>
        readonly Dictionary<int, TaskCompletionSource<Dictionary<string, object>>> pending = new Dictionary<int, TaskCompletionSource<Dictionary<string, object>>>();
        readonly object gate = new object();
        /// <summary>
        /// Written by Stop and by the ReceiveLoop thread and read by Call on other threads, hence
        /// volatile.
        /// </summary>
        volatile bool pipeUp;
        /// <summary>
        /// Set by attachToTarget in Start and cleared by Stop. While it is null, Call sends
        /// commands without a session.
        /// </summary>
        string sessionId;
        /// <summary>
        /// Incremented under `gate`, so the first request is id 1 and ids never repeat within a
        /// run.
        /// </summary>
        int nextId;

        /// <summary>
        /// Needs a live process and a reader that has not seen the pipe end. A browser that closes
        /// its pipe counts as not running even if the process lingers.
        /// </summary>
        public bool Running { get { return browser != null && !browser.HasExited && pipeUp; } }

        /// <summary>
        /// True only while the visible sign-in browser from SignIn is still alive.
        /// </summary>
        public bool SigningIn { get { return visible != null && !visible.HasExited; } }

        /// <summary>Where Pelnevio's files live on the user's PC.</summary>
        public string Root {
            get {
                // Seat is set only by Start or SignIn, so every path below it throws until one of
                // them has run.
                if (Seat == null) { throw new InvalidOperationException("Pelnevio's PC isn't open"); }
                // A fixed folder under the user profile with one subfolder per seat, for example
                // seat "ab" gives <profile>\<folder>\ab.
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                                    "Pelnevio Workspace", Seat);
            }
        }
        public string SharedDir { get { return Path.Combine(Root, "Shared"); } }
        public string DownloadsDir { get { return Path.Combine(Root, "Downloads"); } }

        // Refuse links and reparse points anywhere on the chain, so a file can't
        // quietly be written somewhere else.
        static bool IsLink(string path) {
            // Any failure, including a path that does not exist yet, counts as not a link, so
            // missing folders pass and are created by the caller.
            try { return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0; }
            catch { return false; }
        }

        void EnsureFolders() {
            // Root comes first, so it is checked for a link before Shared and Downloads are
            // created beneath it.
            foreach (string d in new[] { Root, SharedDir, DownloadsDir }) {
                // Only existing folders can be links. CreateDirectory then makes any missing
                // folder and leaves an existing one alone.
                if (Directory.Exists(d) && IsLink(d)) {
                    throw new InvalidOperationException("the Pelnevio folder is a link; refusing to use it");
                }
                Directory.CreateDirectory(d);
            }
        }

        // The first Chrome or Edge found in the usual install places.
        public static string FindBrowser() {
            string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            string pf86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // Search order is Chrome in Program Files, Program Files (x86) and the per-user
            // install, then Edge in x86 and 64-bit Program Files. The first existing file wins,
            // and null means none was found.
            foreach (string c in new[] {
                Path.Combine(pf, @"Google\Chrome\Application\chrome.exe"),
                Path.Combine(pf86, @"Google\Chrome\Application\chrome.exe"),
                Path.Combine(local, @"Google\Chrome\Application\chrome.exe"),
                Path.Combine(pf86, @"Microsoft\Edge\Application\msedge.exe"),
                Path.Combine(pf, @"Microsoft\Edge\Application\msedge.exe"),
            }) {
                if (File.Exists(c)) { return c; }
            }
            return null;
        }

        // A name from the service becomes a file name; keep it to one path part.
        string Inside(string dir, string name) {
            // Turning '/' into '\' lets GetFileName drop every directory part. Trailing dots and
            // spaces are trimmed because Windows strips them. Example: "../x/report.pdf." becomes
            // "..\x\report.pdf.", then "report.pdf.", then "report.pdf".
            string part = Path.GetFileName((name ?? "").Replace('/', '\\')).Trim().TrimEnd('.', ' ');
            // A name of 1 to 120 characters with no characters that are invalid in a file name.
            if (part.Length == 0 || part.Length > 120 || part == "." || part == ".." ||
                part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) {
                throw new ArgumentException("that file name can't be used");
            }
            // Device names the filesystem would steer the write to instead of a file.
            string bare = Path.GetFileNameWithoutExtension(part).ToUpperInvariant();
            // Matched on the part before the extension, so "con.txt" gives "CON" and is refused,
            // as are "com0" through "lpt9".
            if (Regex.IsMatch(bare, "^(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9])$")) {
                throw new ArgumentException("that file name can't be used");
            }
            // The combined path is normalised, so the prefix test below compares the location the
            // write would actually reach.
            string full = Path.GetFullPath(Path.Combine(dir, part));
            // The trailing separator makes a sibling folder fail the prefix test. A seat "ab" must
            // not accept a path under "abc".
            string root = Path.GetFullPath(Root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // The test is case-insensitive like Windows paths and compares against Root, so any
            // folder under the seat passes.
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase)) {
                throw new ArgumentException("outside Pelnevio's folder");
            }
            // The target folder and an existing target file are both checked, so an existing link
            // at the final name is not written through.
            if (IsLink(dir) || (File.Exists(full) && IsLink(full))) {
                throw new ArgumentException("links aren't allowed in Pelnevio's folder");
            }
            return full;
        }

        // A file put here lands in the Shared folder under a free name.
        // The request body must never reach the filesystem unchecked.
        public string Put(string name, byte[] data) {
            // Null and zero-length uploads are refused, like oversize ones, before any folder is
            // created.
            if (data == null || data.Length == 0) { throw new ArgumentException("empty file"); }
            if (data.LongLength > MaxPut) { throw new ArgumentException("files are limited to 25 MB"); }
            // Runs before Inside, which depends on Root existing and not being a link. Without a
            // seat, Root throws here.
            EnsureFolders();
            string path = Inside(SharedDir, name);
            string stem = Path.GetFileNameWithoutExtension(path);
            string ext = Path.GetExtension(path);
            // Tries "a (2).txt" through "a (99).txt" after "a.txt", each through Inside again. If
            // all are taken, the loop ends with i at 100 and the check below throws.
            for (int i = 2; File.Exists(path) && i < 100; i++) {
                path = Inside(SharedDir, stem + " (" + i + ")" + ext);
            }
            if (File.Exists(path)) { throw new ArgumentException("no free name left for that file"); }
            File.WriteAllBytes(path, data);
            // Only the final file name is returned, for example "a (2).txt", never the full path.
            return Path.GetFileName(path);
        }

        // Shared (what was typed in) and Downloads (what the browser saved).
        public List<Dictionary<string, object>> Files() {
            var outp = new List<Dictionary<string, object>>();
            // Without a seat the list is empty instead of an error, unlike Put.
            if (Seat == null) { return outp; }
            EnsureFolders();
            // Each entry pairs the folder tag reported to the caller with the actual directory.
            foreach (string[] d in new[] { new[] { "shared", SharedDir }, new[] { "downloads", DownloadsDir } }) {
                foreach (FileInfo fi in new DirectoryInfo(d[1]).GetFiles()) {
                    // Reparse points are left out of the listing, matching the link refusal on
                    // writes.
                    if ((fi.Attributes & FileAttributes.ReparsePoint) != 0) { continue; }
                    outp.Add(new Dictionary<string, object> {
                        { "folder", d[0] }, { "name", fi.Name }, { "size", fi.Length },
                        { "modified", fi.LastWriteTimeUtc.ToString("o") },
                    });
                }
            }
            return outp;
        }

        /// <summary>
        /// Suffixes that browsers give to unfinished downloads. Matching files are skipped until
        /// they are renamed.
        /// </summary>
        static readonly string[] Partial = { ".crdownload", ".part", ".tmp", ".partial", ".download" };

        // Finished downloads since `since`, at most 20 per call.
        public List<Dictionary<string, object>> CollectDownloads(DateTime since) {
            var outp = new List<Dictionary<string, object>>();
            // Unlike Files, this does not create folders, so a missing Downloads folder gives an
            // empty list.
            if (Seat == null || !Directory.Exists(DownloadsDir)) { return outp; }
            foreach (FileInfo fi in new DirectoryInfo(DownloadsDir).GetFiles()) {
                if ((fi.Attributes & FileAttributes.ReparsePoint) != 0) { continue; }
                // LastWriteTime is local time, so `since` is compared as local time. Empty files
                // and files over 50 MB (52,428,800 bytes) are skipped.
                if (fi.LastWriteTime < since || fi.Length == 0 || fi.Length > (50L << 20)) { continue; }
                if (Array.Exists(Partial, x => fi.Name.EndsWith(x, StringComparison.OrdinalIgnoreCase))) { continue; }
                // The whole file is read into memory and returned as base64 alongside its name.
                outp.Add(new Dictionary<string, object> { { "name", fi.Name }, { "b64", Convert.ToBase64String(File.ReadAllBytes(fi.FullName)) } });
                // Stops after 20 files. The rest wait for a later call with the same `since`.
                if (outp.Count >= 20) { break; }
            }
            return outp;
        }

        public void Start(string seat) {
            // A null seat is tested as "", which fails the pattern.
            if (!SeatOk.IsMatch(seat ?? "")) { throw new ArgumentException("bad seat"); }
            // Asking again for the running seat does nothing. A different seat or a dead browser
            // leads to a full restart.
            if (Running && seat == Seat) { return; }
            // Clears any previous browser, visible window, pipes and waiting calls before the seat
            // changes.
            Stop();
            Seat = seat;
            EnsureFolders();
            string browserExe = FindBrowser();
            if (browserExe == null) {
                throw new InvalidOperationException("Pelnevio's PC needs Google Chrome or Microsoft Edge on this computer");
            }
            // The same per-seat profile folder that SignIn uses, so cookies from a sign-in are
            // visible here.
            string profile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                          "Pelnevio", "Workspace", seat, "profile");
            Directory.CreateDirectory(profile);

            Microsoft.Win32.SafeHandles.SafeFileHandle browserRead, browserWrite;
            // Fills the pipeOut and pipeIn fields. The browser ends stay in locals until the
            // launch.
            MakePipes(out browserRead, out pipeOut, out pipeIn, out browserWrite);
            string args = string.Join(" ", new[] {
                "--headless=new",
                "--remote-debugging-pipe",
                "--remote-debugging-io-pipes=" + browserRead.DangerousGetHandle().ToInt64() + "," + browserWrite.DangerousGetHandle().ToInt64(),
                "--user-data-dir=\"" + profile + "\"",
                "--window-size=" + W + "," + H,
                "--no-first-run",
                "--no-default-browser-check",
                "--disable-extensions",
                "--disable-sync",
                "--disable-background-networking",
                "--disable-component-update",
                "--password-store=basic",
                "--mute-audio",
                // Keep the live screenshot worker off the software rasterizer.
                "--use-angle=d3d11", "--enable-gpu", "--ignore-gpu-blocklist", "--enable-gpu-rasterization",
                "about:blank",
            });
            try {
                browser = LaunchWithHandles(browserExe, args, browserRead.DangerousGetHandle(), browserWrite.DangerousGetHandle());
            } finally {
                // Our copies of the browser's ends are closed whether or not the launch worked. If
                // the write end stayed open here, ReceiveLoop would never see end-of-pipe when the
                // browser exits.
                browserRead.Dispose();
                browserWrite.Dispose();
            }
            // Must be set before ReceiveLoop and the first Call, because Call refuses to send
            // while it is false.
            pipeUp = true;
            // The loop captures pipeIn as it starts, which is the pipe just created.
            Task.Run(new Action(ReceiveLoop));
            try {
                var targets = (System.Collections.IList)Call("Target.getTargets", null)["targetInfos"];
                string page = null;
                // Uses the first target of type "page". If none is found, one is created at
                // about:blank.
                foreach (Dictionary<string, object> t in targets) {
                    if ((t["type"] as string) == "page") { page = (string)t["targetId"]; break; }
                }
                if (page == null) {
                    page = (string)Call("Target.createTarget", new Dictionary<string, object> { { "url", "about:blank" } })["targetId"];
                }
                // flatten:true makes page messages travel on this same pipe tagged with the
                // sessionId. Call relies on that by adding the id to every non-Target method.
                sessionId = (string)Call("Target.attachToTarget", new Dictionary<string, object> { { "targetId", page }, { "flatten", true } })["sessionId"];
            } catch {
                // Any failure while finding or attaching tears the browser down, so no
                // half-started browser stays behind.
                Stop();
                throw new InvalidOperationException("Pelnevio's browser didn't start");
            }
            // These run after sessionId is set, so they apply to the attached page.
            Call("Page.enable", null);
            Call("Emulation.setDeviceMetricsOverride", new Dictionary<string, object> {
                { "width", W }, { "height", H }, { "deviceScaleFactor", 1 }, { "mobile", false } });
            // Downloads from the page go straight to the seat's Downloads folder, where
            // CollectDownloads picks them up.
            Call("Page.setDownloadBehavior", new Dictionary<string, object> {
                { "behavior", "allow" }, { "downloadPath", DownloadsDir } });
        }

        // A visible browser on the seat's own profile, so a sign-in made there
        // carries over to the hidden browser.
        Process visible;

        public void SignIn(string seat, string url) {
            // The same seat rule as Start, since the seat names the same profile folder.
            if (!SeatOk.IsMatch(seat ?? "")) { throw new ArgumentException("bad seat"); }
            Uri target = null;
            // The URL is optional. If one is given it must be an absolute http or https address,
            // and otherwise the window opens on about:blank.
            if (!string.IsNullOrEmpty(url)) {
                if (!Uri.TryCreate(url, UriKind.Absolute, out target) ||
                    (target.Scheme != "https" && target.Scheme != "http")) {
                    throw new ArgumentException("only http(s) addresses can be opened");
                }
            }
            // Ends the hidden browser first, because both browsers use the same profile directory.
            Stop();
            Seat = seat;
            EnsureFolders();
            string browserExe = FindBrowser();
            if (browserExe == null) {
                throw new InvalidOperationException("Pelnevio's PC needs Google Chrome or Microsoft Edge on this computer");
            }
            string profile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                          "Pelnevio", "Workspace", seat, "profile");
            Directory.CreateDirectory(profile);
            // No pipes and no headless flag: a normal window the user can interact with to sign
            // in.
            var psi = new ProcessStartInfo(browserExe, string.Join(" ", new[] {
                "--user-data-dir=\"" + profile + "\"", "--no-first-run", "--no-default-browser-check",
                "--password-store=basic", "--use-angle=d3d11", "--enable-gpu", "--ignore-gpu-blocklist",
                "--enable-gpu-rasterization",
                target != null ? "\"" + target.AbsoluteUri + "\"" : "about:blank",
            })) { UseShellExecute = false };
            // Kept in `visible` so SigningIn, SignInDone and Stop can find it.
            visible = Process.Start(psi);
        }

        public void SignInDone() {
            // Kills the sign-in window's whole tree before the hidden browser reopens the profile.
            KillTree(visible);
            visible = null;
            // Restarts the hidden browser on the same seat. With no seat, only the window is
            // closed.
            if (Seat != null) { Start(Seat); }
        }

        // A browser helper left running holds the profile directory, so the next
        // sign-in fails to open it. taskkill /T takes the whole tree down.
        static void KillTree(Process p) {
            // A null process is ignored, so callers can pass `browser` or `visible` unchecked.
            if (p == null) { return; }
            try {
                if (!p.HasExited) {
                    // /T ends child processes as well and /F forces it. Each wait is capped at 5
                    // s, so Stop cannot hang on a stuck browser.
                    var t = Process.Start(new ProcessStartInfo("taskkill", "/PID " + p.Id + " /T /F") { UseShellExecute = false, CreateNoWindow = true });
                    if (t != null) { t.WaitForExit(5000); }
                    p.WaitForExit(5000);
                }
            } catch { }
        }

        public void Stop() {
            // Cleared first so that new Calls fail at once while the teardown runs.
            pipeUp = false;
            // Closing our pipe ends makes a blocked Read in ReceiveLoop return or throw, which
            // ends that loop.
            try { if (pipeOut != null) { pipeOut.Dispose(); } } catch { }
            try { if (pipeIn != null) { pipeIn.Dispose(); } } catch { }
            pipeOut = pipeIn = null;
            sessionId = null;
            KillTree(browser);
            KillTree(visible);
            browser = null;
            visible = null;
            lock (gate) {
                // Every waiting Call is failed now instead of running to its timeout. Under
                // `gate`, so ReceiveLoop cannot complete one at the same moment.
                foreach (var p in pending.Values) { p.TrySetException(new InvalidOperationException("Pelnevio's browser closed")); }
                pending.Clear();
            }
        }

        // Messages are NUL-terminated JSON; any byte count can carry a partial one.
        void ReceiveLoop() {
            // The stream is captured so the end check below can tell whether Stop and Start
            // replaced the pipe in the meantime.
            var stream = pipeIn;
            var buf = new byte[1 << 16];
            // Collects the bytes of the current message across reads until its NUL terminator
            // arrives.
            var acc = new MemoryStream();
            try {
                while (stream != null) {
                    int n = stream.Read(buf, 0, buf.Length);
                    // A read of zero bytes means the browser closed its end.
                    if (n <= 0) { break; }
                    for (int i = 0; i < n; i++) {
                        if (buf[i] != 0) { acc.WriteByte(buf[i]); continue; }
                        // Decoded only once the message is complete, so a multi-byte UTF-8
                        // character split across two reads is joined first.
                        string msg = Encoding.UTF8.GetString(acc.ToArray());
                        acc.SetLength(0);
                        Dictionary<string, object> d = Json.Deserialize<Dictionary<string, object>>(msg);
                        // Protocol events carry no id and are dropped, since nothing here waits
                        // for them.
                        if (d == null || !d.ContainsKey("id")) { continue; }
                        int id = Convert.ToInt32(d["id"]);
                        TaskCompletionSource<Dictionary<string, object>> tcs;
                        lock (gate) {
                            // A reply whose Call already timed out or was failed by Stop has no
                            // entry left and is ignored.
                            if (!pending.TryGetValue(id, out tcs)) { continue; }
                            pending.Remove(id);
                        }
                        // Completed outside the lock, so continuations of the waiter never run
                        // while `gate` is held.
                        tcs.TrySetResult(d);
                    }
                }
            } catch { }
            // Later Calls now fail fast. Calls already waiting run to their own timeout unless
            // Stop fails them first. A reader of a pipe that Stop replaced leaves the new one up.
            if (stream == pipeIn) { pipeUp = false; }
        }

        Dictionary<string, object> Call(string method, Dictionary<string, object> prms, int timeoutMs = 20000) {
            // A snapshot, so a concurrent Stop setting pipeOut to null cannot cause a null
            // reference after the check.
            var stream = pipeOut;
            if (stream == null || !pipeUp) { throw new InvalidOperationException("Pelnevio's browser isn't open"); }
            var tcs = new TaskCompletionSource<Dictionary<string, object>>();
            int id;
            // The waiter is registered before the write, so even an instant reply finds its entry.
            lock (gate) { id = ++nextId; pending[id] = tcs; }
            // params is always sent as an object, empty when the caller passed null.
            var msg = new Dictionary<string, object> { { "id", id }, { "method", method }, { "params", prms ?? new Dictionary<string, object>() } };
            // Session-scoped methods carry the session; the Target domain works
            // against the connection itself.
            if (!method.StartsWith("Target.") && sessionId != null) { msg["sessionId"] = sessionId; }
            // The NUL byte marks the end of the message, matching the framing ReceiveLoop reads.
            byte[] data = Encoding.UTF8.GetBytes(Json.Serialize(msg) + "\0");
            // Locking on the stream serialises writers from different threads, so two messages
            // never interleave on the pipe.
            lock (stream) { stream.Write(data, 0, data.Length); stream.Flush(); }
            // Default wait is 20,000 ms. On timeout the entry is removed, so a late reply is
            // dropped by ReceiveLoop.
            if (!tcs.Task.Wait(timeoutMs)) {
                lock (gate) { pending.Remove(id); }
                throw new TimeoutException(method + " timed out");
            }
            // If Stop failed this waiter, reading Result throws an AggregateException wrapping the
            // "browser closed" error.
            Dictionary<string, object> r = tcs.Task.Result;
            if (r.ContainsKey("error")) { throw new InvalidOperationException(method + ": " + Json.Serialize(r["error"])); }
            // A reply without "result" gives an empty dictionary, so callers can index it without
            // a null check.
            return r.ContainsKey("result") ? (Dictionary<string, object>)r["result"] : new Dictionary<string, object>();
        }

        object Eval(string js) {
            // returnByValue makes the page send the value itself as JSON instead of a remote
            // object reference.
            Dictionary<string, object> r = Call("Runtime.evaluate",
                new Dictionary<string, object> { { "expression", js }, { "returnByValue", true } });
            var res = r.ContainsKey("result") ? (Dictionary<string, object>)r["result"] : null;
            // Null whenever the reply has no result.value, for example when the expression yields
            // undefined.
            return res != null && res.ContainsKey("value") ? res["value"] : null;
        }

        public void Navigate(string url) {
            Uri u;
            // A null URL is tested as "", which fails. Only absolute http and https addresses are
            // accepted.
            if (!Uri.TryCreate(url ?? "", UriKind.Absolute, out u) || (u.Scheme != "https" && u.Scheme != "http")) {
                throw new ArgumentException("only http(s) addresses can be opened");
            }
            Call("Page.navigate", new Dictionary<string, object> { { "url", u.AbsoluteUri } });
            // Give the page a moment and don't hang on pages that are slow to settle.
            for (int i = 0; i < 40; i++) {
                System.Threading.Thread.Sleep(250);
                try { if ((Eval("document.readyState") as string) == "complete") { break; } } catch { }
            }
            // A fresh page counts as not typed into, which Observe reports as form_typed.
            Typed = false;
        }

        public string Screenshot(CaptureRect clip = null) {
            var p = new Dictionary<string, object> { { "format", "png" } };
            // clip is a DevTools viewport rectangle with x, y, width, height and scale. Without it
            // the whole viewport is captured.
            if (clip != null) { p["clip"] = clip; }
            // The reply's data is the base64 PNG, returned as is.
            return (string)Call("Page.captureScreenshot", p)["data"];
        }

        public Dictionary<string, object> Observe(int[] point) {
            // Both the URL and the title come from one Eval as a JSON string. If nothing comes
            // back, both default to "".
            string raw = Eval("JSON.stringify({u:location.href,t:document.title})") as string;
            var at = raw != null ? Json.Deserialize<Dictionary<string, object>>(raw) : new Dictionary<string, object>();
            var outp = new Dictionary<string, object> {
                { "exe", "workspace-browser" }, { "title", at.ContainsKey("t") ? at["t"] : "" },
                { "url", at.ContainsKey("u") ? at["u"] : "" }, { "elevated", false },
                { "form_typed", Typed }, { "mode", "workspace" },
            };
            // Elem is a function expression, so appending "(…)" calls it on the focused element.
            // It yields null when there is none.
            outp["focus"] = Eval(Elem + "(document.activeElement)");
            // Point is [x, y] in viewport pixels, and target describes the element under it.
            if (point != null) { outp["target"] = Eval(Elem + "(document.elementFromPoint(" + point[0] + "," + point[1] + "))"); }
            outp["png_b64"] = Screenshot(null);
            return outp;
        }

        // Whether text has gone into a page since it loaded. Navigation clears it.
        public bool Typed;

        // Named keys and their virtual-key codes.
        static readonly Dictionary<string, int[]> Keys = new Dictionary<string, int[]>(StringComparer.OrdinalIgnoreCase) {
            { "Return", new[] { 13 } }, { "Enter", new[] { 13 } }, { "Tab", new[] { 9 } },
            { "Escape", new[] { 27 } }, { "BackSpace", new[] { 8 } }, { "Delete", new[] { 46 } },
            { "space", new[] { 32 } }, { "Up", new[] { 38 } }, { "Down", new[] { 40 } },
            { "Left", new[] { 37 } }, { "Right", new[] { 39 } }, { "Home", new[] { 36 } },
            { "End", new[] { 35 } }, { "Page_Up", new[] { 33 } }, { "Page_Down", new[] { 34 } },
        };
        // Key names where they differ from what Input.dispatchKeyEvent wants.
        static readonly Dictionary<string, string> KeyNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
            { "Return", "Enter" }, { "BackSpace", "Backspace" }, { "Up", "ArrowUp" },
            { "Down", "ArrowDown" }, { "Left", "ArrowLeft" }, { "Right", "ArrowRight" },
            { "Page_Up", "PageUp" }, { "Page_Down", "PageDown" }, { "space", " " },
        };

        void Mouse(string type, int x, int y, string button = "none", int clicks = 0, int dx = 0, int dy = 0) {
            // clickCount tells the browser which press of a multi-click this is. It is 0 for
            // moves.
            var p = new Dictionary<string, object> { { "type", type }, { "x", x }, { "y", y }, { "button", button }, { "clickCount", clicks } };
            // Scroll deltas are sent only with wheel events.
            if (type == "mouseWheel") { p["deltaX"] = dx; p["deltaY"] = dy; }
            Call("Input.dispatchMouseEvent", p);
            // Updated only after the Call returns, so a failed event leaves the remembered
            // position unchanged.
            lastX = x; lastY = y;
        }
        void Click(int x, int y, string button, int count) {
            // A move comes first, so hover state is at the spot before pressing.
            Mouse("mouseMoved", x, y, "none", 0, 0, 0);
            // The presses count up, so count 3 sends press/release pairs with clickCount 1, 2 and
            // 3. The page sees this as a triple click.
            for (int i = 1; i <= count; i++) {
                Mouse("mousePressed", x, y, button, i, 0, 0);
                Mouse("mouseReleased", x, y, button, i, 0, 0);
            }
        }
        /// <summary>
        /// Start at 0,0 until the first mouse event. Act uses them for clicks without a coordinate
        /// and for mouse down/up.
        /// </summary>
        int lastX, lastY;

        // May carry modifiers ("ctrl+l", "alt+Right", "shift+Tab").
        // ctrl/control, alt, shift, and super/meta/win are accepted.
        void Key(string spec) {
            string[] raw = (spec ?? "").Split('+');
            var parts = new List<string>();
            // Blank segments are dropped, so "ctrl++" gives just ["ctrl"] and a lone "+" gives
            // nothing, which returns without sending anything.
            foreach (string p in raw) { string t = p.Trim(); if (t.Length > 0) { parts.Add(t); } }
            if (parts.Count == 0) { return; }
            // The last part is the key and every earlier part is a modifier. "alt+Right" gives key
            // "Right" with modifier "alt".
            string key = parts[parts.Count - 1];
            // Bits follow the DevTools modifiers mask: 1 alt, 2 ctrl, 4 meta, 8 shift.
            // Unrecognised modifier words are ignored.
            int mod = 0;
            foreach (string modifier in parts.GetRange(0, parts.Count - 1)) {
                string m = modifier.ToLowerInvariant();
                if (m == "alt") { mod |= 1; }
                else if (m == "ctrl" || m == "control") { mod |= 2; }
                else if (m == Input.WinKeyAlias || m == "super" || m == "meta" || m == "win") { mod |= 4; }
                else if (m == "shift") { mod |= 8; }
            }
            int vk; string name; string text = "";
            int[] known;
            string mapped;
            if (Keys.TryGetValue(key, out known)) {
                vk = known[0];
                name = KeyNames.TryGetValue(key, out mapped) ? mapped : key;
                // Enter and space are given text so that they insert a line break or a space like
                // a real keypress.
                if (vk == 13) { text = "\r"; }
                if (vk == 32) { text = " "; }
            } else if (key.Length == 1) {
                name = key;
                // The virtual-key code of a letter is its upper-case character code, so "l" gives
                // 76.
                vk = char.ToUpperInvariant(key[0]);
                // Text is sent only with no modifier or with shift alone, so "ctrl+l" acts as a
                // shortcut instead of typing "l".
                if (mod == 0 || mod == 8) { text = key; }
            } else { throw new ArgumentException("key " + key + " isn't available in Pelnevio's browser"); }
            // A keyDown with text produces a character. rawKeyDown sends only the key, for example
            // "ctrl+l" sends rawKeyDown then keyUp with vk 76 and modifiers 2.
            var down = new Dictionary<string, object> { { "type", text.Length > 0 ? "keyDown" : "rawKeyDown" }, { "key", name }, { "windowsVirtualKeyCode", vk }, { "modifiers", mod } };
            if (text.Length > 0) { down["text"] = text; }
            Call("Input.dispatchKeyEvent", down);
            Call("Input.dispatchKeyEvent", new Dictionary<string, object> { { "type", "keyUp" }, { "key", name }, { "windowsVirtualKeyCode", vk }, { "modifiers", mod } });
        }

        public void Act(string action, Dictionary<string, object> p, int[] c, Dictionary<string, object> result) {
            // A click without a coordinate clicks at the last position any Mouse call used.
            if (c == null && action.EndsWith("_click")) { c = new[] { lastX, lastY }; }
            switch (action) {
                case "screenshot": result["png_b64"] = Screenshot(null); break;
                case "zoom": {
                    // region is [x1, y1, x2, y2], so [100, 50, 300, 250] gives a 200×200 clip at
                    // 100,50. A reversed or empty box still yields at least 1×1.
                    int[] r = Pt(p["region"]);
                    result["png_b64"] = Screenshot(new Dictionary<string, object> { { "x", r[0] }, { "y", r[1] }, { "width", Math.Max(1, r[2] - r[0]) }, { "height", Math.Max(1, r[3] - r[1]) }, { "scale", 1 } });
                    break;
                }
                case "navigate": Navigate(Str(p, "url")); break;
                // A move without a coordinate does nothing.
                case "mouse_move": if (c != null) { Mouse("mouseMoved", c[0], c[1], "none", 0, 0, 0); } break;
                case "left_click": Click(c[0], c[1], "left", 1); break;
                case "right_click": Click(c[0], c[1], "right", 1); break;
                case "middle_click": Click(c[0], c[1], "middle", 1); break;
                case "double_click": Click(c[0], c[1], "left", 2); break;
                case "triple_click": Click(c[0], c[1], "left", 3); break;
                case "left_click_drag": {
                    // The pointer goes to the start, presses, moves to c with the left button
                    // held, then releases there.
                    int[] s = Pt(p["start_coordinate"]);
                    Mouse("mouseMoved", s[0], s[1], "none", 0, 0, 0);
                    Mouse("mousePressed", s[0], s[1], "left", 1, 0, 0);
                    Mouse("mouseMoved", c[0], c[1], "left", 0, 0, 0);
                    Mouse("mouseReleased", c[0], c[1], "left", 1, 0, 0);
                    break;
                }
                // Press and release happen at the last pointer position, so a drag can be built
                // from separate move, down and up actions.
                case "left_mouse_down": Mouse("mousePressed", lastX, lastY, "left", 1, 0, 0); break;
                case "left_mouse_up": Mouse("mouseReleased", lastX, lastY, "left", 1, 0, 0); break;
                case "cursor_position": result["text"] = "X=" + lastX + ", Y=" + lastY; break;
                case "scroll": {
                    // Without a coordinate, the wheel event goes to the viewport centre.
                    int x = c != null ? c[0] : 640, y = c != null ? c[1] : 400;
                    // Amount defaults to 3 and is clamped to 1–20, at 100 pixels per step, so
                    // "down" with 3 sends deltaY 300. An unknown direction sends zero deltas.
                    int amt = Math.Max(1, Math.Min(20, Int(p, "scroll_amount", 3)));
                    string dir = Str(p, "scroll_direction");
                    Mouse("mouseWheel", x, y, "none", 0, dir == "left" ? -100 * amt : dir == "right" ? 100 * amt : 0,
                                                          dir == "up" ? -100 * amt : dir == "down" ? 100 * amt : 0);
                    break;
                }
                case "type":
                    // insertText puts the string at the focused element without per-key events. A
                    // missing text inserts "".
                    Call("Input.insertText", new Dictionary<string, object> { { "text", Str(p, "text") } });
                    Typed = true;
                    break;
                case "key": {
                    // Repeat defaults to 1 and is clamped to 1–100. Each round sends one full
                    // down/up pair.
                    int n = Math.Max(1, Math.Min(100, Int(p, "repeat", 1)));
                    for (int i = 0; i < n; i++) { Key(Str(p, "text")); }
                    break;
                }
                // Duration is in seconds, may be fractional and is clamped to 0–60, so 1.5 sleeps
                // 1,500 ms.
                case "wait": System.Threading.Thread.Sleep((int)(Math.Min(60, Math.Max(0, Num(p, "duration", 1))) * 1000)); break;
                default: throw new ArgumentException(action + " isn't available in Pelnevio's browser");
            }
            // A short pause after any action that can change the page, before the caller looks at
            // it again. Captures skip it.
            if (action != "screenshot" && action != "zoom") { System.Threading.Thread.Sleep(150); }
            // Reached only when the action did not throw, so an unknown action never reports ok.
            result["ok"] = true;
        }

        /// <summary>
        /// A missing key, a null value or a null dictionary gives "" here and the default value in
        /// the two helpers below. Non-numeric values make Convert throw.
        /// </summary>
        static string Str(Dictionary<string, object> d, string k) { object v; return (d == null || !d.TryGetValue(k, out v) || v == null) ? "" : v.ToString(); }
        static int Int(Dictionary<string, object> d, string k, int dflt) { object v; return (d == null || !d.TryGetValue(k, out v) || v == null) ? dflt : Convert.ToInt32(v); }
        static double Num(Dictionary<string, object> d, string k, double dflt) { object v; return (d == null || !d.TryGetValue(k, out v) || v == null) ? dflt : Convert.ToDouble(v); }
        // Arrays may come back as object[] or as an ArrayList; accept either.
        public static int[] Pt(object o) {
            object[] a = o as object[];
            // Deserialised JSON arrays may arrive as an ArrayList, so it is converted to object[]
            // first.
            if (a == null) { var l = o as System.Collections.ArrayList; if (l != null) { a = l.ToArray(); } }
            // Fewer than two items gives null. Callers index the result directly, so a bad
            // coordinate surfaces as an exception there.
            if (a == null || a.Length < 2) { return null; }
            var outp = new int[a.Length];
            // Every element is kept, so a four-value region survives intact for zoom.
            for (int i = 0; i < a.Length; i++) { outp[i] = Convert.ToInt32(a[i]); }
            return outp;
        }

        /// <summary>
        /// JavaScript run through Eval to describe one element. Its name comes from aria-label,
        /// title or placeholder, then a submit/button input's value, then trimmed text, cut to 120
        /// characters. Its role is the role attribute or else the tag name. It flags password
        /// inputs and submit controls. For a button, only one inside a form with an empty or
        /// "submit" type counts as a submit control.
        /// </summary>
        const string Elem =
            "(function(e){if(!e)return null;" +
            "var t=(e.tagName||'').toLowerCase(),ty=(e.type||'').toLowerCase();" +
            "var n=e.getAttribute&&(e.getAttribute('aria-label')||e.getAttribute('title')||e.getAttribute('placeholder'))||'';" +
            "if(!n){if(t==='input'&&(ty==='submit'||ty==='button'))n=e.value||'';else n=(e.innerText||e.value||'').trim();}" +
            "var f=e.form||null;" +
            "return {name:String(n).slice(0,120),role:e.getAttribute&&e.getAttribute('role')||t," +
            "is_password:ty==='password'," +
            "is_submit_button:(t==='button'&&(ty===''||ty==='submit')&&!!f)||(t==='input'&&ty==='submit')};})";
    }
}
