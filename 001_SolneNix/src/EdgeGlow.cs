using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SolneNix
{
    // A coloured glow along the screen edges while Pelnevio works. Four thin strips rather than
    // one screen-sized window, so nothing ever covers the screen.
    class EdgeGlow
    {
        const int Thickness = 6;
        // The flash stays below 1: at full opacity WinForms stops updating the layered window.
        const double Dim = 0.75, Bright = 0.99;

        internal sealed class Strip : LayeredForm
        {
            // Which way the glow fades: from the screen edge inwards.
            public LinearGradientMode Fade;

            protected override void OnPaint(PaintEventArgs e)
            {
                var r = ClientRectangle;
                if (r.Width == 0 || r.Height == 0) return;
                using (var b = new LinearGradientBrush(r, BackColor, ControlPaint.Light(BackColor), Fade))
                    e.Graphics.FillRectangle(b, r);
            }
        }

        readonly Strip[] strips;
        readonly Timer flash = new Timer { Interval = 300 };

        public EdgeGlow()
        {
            var s = Screen.PrimaryScreen.Bounds;
            strips = new[]
            {
                new Strip { Bounds = new Rectangle(s.Left, s.Top, s.Width, Thickness), Fade = LinearGradientMode.Vertical },
                new Strip { Bounds = new Rectangle(s.Left, s.Bottom - Thickness, s.Width, Thickness), Fade = LinearGradientMode.Vertical },
                new Strip { Bounds = new Rectangle(s.Left, s.Top, Thickness, s.Height), Fade = LinearGradientMode.Horizontal },
                new Strip { Bounds = new Rectangle(s.Right - Thickness, s.Top, Thickness, s.Height), Fade = LinearGradientMode.Horizontal },
            };
            foreach (var x in strips) x.Opacity = Dim;
            flash.Tick += (o, e) => { flash.Stop(); foreach (var x in strips) x.Opacity = Dim; };
        }

        public static Color ColorOf(GlowMode mode)
        {
            switch (mode)
            {
                case GlowMode.Working: return Color.FromArgb(64, 132, 255);
                case GlowMode.Waiting: return Color.FromArgb(255, 176, 32);
                case GlowMode.Paused: return Color.FromArgb(150, 150, 160);
                default: return Color.Empty;
            }
        }

        public void SetMode(GlowMode mode)
        {
            foreach (var x in strips)
            {
                if (mode == GlowMode.Off) { x.Hide(); continue; }
                x.BackColor = ColorOf(mode);
                x.Invalidate();
                x.Show();
            }
        }

        // A short brighter pulse, e.g. on each action.
        public void Flash()
        {
            if (!strips[0].Visible) return;
            foreach (var x in strips) x.Opacity = Bright;
            flash.Stop();
            flash.Start();
        }
    }
}
