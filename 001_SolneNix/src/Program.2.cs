using System.Drawing.Drawing2D;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Automation;
using System.Windows.Forms;

namespace SolneNix
{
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
}
