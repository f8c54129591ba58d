using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SolneNix
{
    // A small dot beside the mouse cursor, so the user sees at a glance that Pelnevio is at work.
    class CursorBuddy : LayeredForm
    {
        const int Resting = 18, Grown = 28;
        readonly Timer follow = new Timer { Interval = 40 };
        readonly Timer shrink = new Timer { Interval = 250 };

        public CursorBuddy()
        {
            BackColor = EdgeGlow.ColorOf(GlowMode.Working);
            Opacity = 0.9;
            SetDiameter(Resting);
            follow.Tick += (s, e) => Follow();
            shrink.Tick += (s, e) => { shrink.Stop(); SetDiameter(Resting); };
        }

        void SetDiameter(int d)
        {
            Size = new Size(d, d);
            using (var p = new GraphicsPath())
            {
                p.AddEllipse(0, 0, d, d);
                Region = new Region(p);
            }
            Follow();
        }

        void Follow()
        {
            var c = Cursor.Position;
            Location = new Point(c.X + 16, c.Y + 16);
        }

        public void Start()
        {
            Follow();
            Show();
            follow.Start();
        }

        // A short grow-and-shrink.
        public void Pulse()
        {
            SetDiameter(Grown);
            shrink.Stop();
            shrink.Start();
        }

        protected override void OnVisibleChanged(System.EventArgs e)
        {
            base.OnVisibleChanged(e);
            if (!Visible) follow.Stop();
        }
    }
}
