/*
 * Static painting helpers for a star outline, a progress ring, ellipsis-shortened text and an
 * overshooting easing curve, plus StarBurst, which uses them to animate up to three earned stars.
 * StarBurst starts a UITimer when it loads and invalidates every 25 ms until 1.4 seconds have
 * passed. Then Stop sets _done, and every later paint shows each star at its final size. Each
 * earned star grows along EaseOutBack, starting 0.3 seconds after the one before it, while
 * unearned stars stay as outlines.
 */
using System;

using Eto.Drawing;
using Eto.Forms;

namespace LearnRhino9
{
    /// <summary>
    /// The quiz's drawing: stars, rings and fitted text.
    /// Plain painting with Graphics, no bitmaps.
    /// </summary>
    internal static class GameDraw
    {
        /// <summary>Ten points alternating between the outer and inner radius, pointing up.</summary>
        public static PointF[] Star(float cx, float cy, float outer)
        {
            float inner = outer * 0.45f;
            var p = new PointF[10];
            for (int i = 0; i < 10; i++)
            {
                // Starts at -90 degrees, which is straight up because y grows downward, and steps
                // 36 degrees, so even indices are tips and odd ones are notches. With outer 18 the
                // notches sit at radius 8.1.
                double a = -Math.PI / 2 + i * Math.PI / 5;
                float r = i % 2 == 0 ? outer : inner;
                p[i] = new PointF(cx + (float)(r * Math.Cos(a)), cy + (float)(r * Math.Sin(a)));
            }
            return p;
        }

        /// <summary>A track ring with the done fraction of it overlaid, starting at twelve.</summary>
        public static void Ring(Graphics g, float x, float y, float size, float thickness, float fraction, Color track, Color fill)
        {
            // Insetting by half the pen width keeps the whole stroke inside the size-by-size box.
            float inset = thickness / 2;
            using (var pen = new Pen(track, thickness))
                g.DrawEllipse(pen, x + inset, y + inset, size - thickness, size - thickness);

            fraction = Math.Max(0f, Math.Min(1f, fraction));
            if (fraction <= 0) return;

            using (var pen = new Pen(fill, thickness) { LineCap = PenLineCap.Round })
            {
                // A near-complete fraction is drawn as the full ellipse rather than an arc of
                // almost 360 degrees.
                if (fraction >= 0.999f)
                    g.DrawEllipse(pen, x + inset, y + inset, size - thickness, size - thickness);
                else
                    g.DrawArc(pen, x + inset, y + inset, size - thickness, size - thickness, -90, 360 * fraction);
            }
        }

        /// <summary>The question, cut short with an ellipsis rather than wrapped or clipped.</summary>
        public static string Fit(Graphics g, Eto.Drawing.Font font, string text, float width)
        {
            if (string.IsNullOrEmpty(text) || width <= 0) return "";
            if (g.MeasureString(font, text).Width <= width) return text;

            // Trim a character at a time until the shortened text fits.
            for (int w = text.Length - 1; w > 0; w--)
            {
                // Trailing spaces are dropped so the ellipsis joins the last word. If even one
                // character plus the ellipsis is too wide, the loop ends and the method returns
                // the empty string.
                var shortened = text.Substring(0, w).TrimEnd() + "…";
                if (g.MeasureString(font, shortened).Width <= width) return shortened;
            }
            return "";
        }

        /// <summary>ease-out-back: overshoot past the target and settle on it.</summary>
        public static float EaseOutBack(float t)
        {
            t = Math.Max(0f, Math.Min(1f, t));
            const float c1 = 1.70158f, c3 = c1 + 1;
            // At t = 0 this gives 1 - 2.70158 + 1.70158 = 0, and at t = 1 it gives 1. In between
            // it rises above 1, for example to about 1.047 at t = 0.8, which is the overshoot.
            return 1 + c3 * (float)Math.Pow(t - 1, 3) + c1 * (float)Math.Pow(t - 1, 2);
        }
    }

    /// <summary>Three stars, the earned ones popping in one after another.</summary>
    internal sealed class StarBurst : Drawable
    {
        private readonly int _stars;
        private UITimer _timer;
        private DateTime _start;
        private bool _done;

        public StarBurst(int stars)
        {
            // Counts outside 0..3 are clamped, so 5 earns all three stars and -1 earns none.
            _stars = Math.Max(0, Math.Min(3, stars));
            Height = 46;
        }

        protected override void OnLoadComplete(EventArgs e)
        {
            base.OnLoadComplete(e);
            // Stop sets _done, so a control that has already finished or been unloaded never
            // animates again.
            if (_done || _timer != null) return;         // do not restart on handler reattach
            _start = DateTime.Now;
            _timer = new UITimer { Interval = 0.025 };   // 40fps
            _timer.Elapsed += (_, _) =>
            {
                // The Invalidate after Stop still runs, so the final frame is painted with _done
                // set.
                if ((DateTime.Now - _start).TotalSeconds > 1.4) Stop();
                Invalidate();
            };
            _timer.Start();
        }

        protected override void OnUnLoad(EventArgs e) { base.OnUnLoad(e); Stop(); }
        protected override void Dispose(bool disposing)
        {
            if (disposing) Stop();
            base.Dispose(disposing);
        }

        private void Stop()
        {
            _done = true;
            try { _timer?.Stop(); _timer?.Dispose(); } catch { }
            _timer = null;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var g = e.Graphics;
            g.AntiAlias = true;

            // 99 seconds is far past every star's window, so each scale clamps to 1.
            float t = _done ? 99f : (float)(DateTime.Now - _start).TotalSeconds;
            float outer = 18f;
            float spacing = 46f;
            // Centres fall at 22, 68 and 114, one star radius in from a 4-pixel margin.
            float x0 = 4 + outer;

            for (int i = 0; i < 3; i++)
            {
                float cx = x0 + i * spacing, cy = Height / 2f;
                bool earned = i < _stars;

                using (var line = new Pen(Theme.Muted, 1.5f))
                {
                    if (!earned) { g.DrawPolygon(line, GameDraw.Star(cx, cy, outer)); continue; }
                }

                // Star i grows between 0.15 + 0.3i and 0.45 + 0.3i seconds, so the third star
                // finishes at 1.05 s, before the 1.4 s stop. Before its start the clamped input
                // gives scale 0, which draws the outline.
                float scale = GameDraw.EaseOutBack((t - 0.15f - 0.3f * i) / 0.3f);
                if (scale <= 0.01f)
                    using (var line = new Pen(Theme.Muted, 1.5f))
                        g.DrawPolygon(line, GameDraw.Star(cx, cy, outer));
                else
                    g.FillPolygon(Theme.Accent, GameDraw.Star(cx, cy, outer * scale));
            }
        }
    }
}
