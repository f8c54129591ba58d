using System;
using System.Runtime.InteropServices;

namespace SolneNix
{
    // user32 calls; off Windows they are not there, so every caller wraps them in try/catch.
    static class Native
    {
        public static readonly IntPtr DPI_PER_MONITOR_AWARE_V2 = new IntPtr(-4);
        public const uint WDA_NONE = 0;
        public const uint WDA_EXCLUDEFROMCAPTURE = 0x11;

        [DllImport("user32.dll")]
        public static extern bool SetProcessDpiAwarenessContext(IntPtr value);
        [DllImport("user32.dll")]
        public static extern bool SetWindowDisplayAffinity(IntPtr hWnd, uint affinity);
    }
}
