/*
 * Draws a compact two-bar microphone meter. `SetLevels` sanitises both levels through `Clamp`,
 * stores the voice-active and armed flags, and invalidates the control. `OnPaint` clears the
 * background, writes the caption, draws the left and right bars at fixed rows 15 and 26, and then
 * adds a border that turns red while voice is active.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace AirRadioDemo.Controls
{
    internal sealed class MicVoiceMeter : Control
    {
        private float left;
        private float right;
        private bool active;
        private bool armed;

        public MicVoiceMeter()
        {
            DoubleBuffered = true;
            BackColor = Color.FromArgb(5, 15, 25);
            ForeColor = Color.White;
            MinimumSize = new Size(132, 34);
            Size = new Size(158, 38);
            Margin = new Padding(4, 2, 4, 2);
        }

        public void SetLevels(float leftLevel, float rightLevel, bool voiceActive, bool micArmed)
        {
            // `Clamp` also maps NaN and infinity to 0, so bad input from a level source paints an
            // empty bar.
            left = Clamp(leftLevel);
            right = Clamp(rightLevel);
            active = voiceActive;
            armed = micArmed;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics graphics = e.Graphics;
            graphics.Clear(BackColor);

            using (SolidBrush brush = new SolidBrush(active ? Color.White : Color.LightGray))
            using (Font font = new Font("Segoe UI", 7f, FontStyle.Bold))
            {
                // The caption shows "VOICE" when armed and "MIC" otherwise; its brightness follows
                // the active flag.
                graphics.DrawString(armed ? "VOICE" : "MIC", font, brush, 4f, 1f);
            }

            DrawBar(graphics, 15, left, active);
            DrawBar(graphics, 26, right, active);

            using (Pen border = new Pen(active ? Color.Red : Color.FromArgb(75, 100, 115)))
            {
                graphics.DrawRectangle(border, 0, 0, Math.Max(0, Width - 1), Math.Max(0, Height - 1));
            }
        }

        private void DrawBar(Graphics g, int top, float level, bool voice)
        {
            // The track spans the control width minus 4-pixel margins, and is never narrower than
            // 8 pixels.
            int width = Math.Max(8, Width - 8);
            using (SolidBrush track = new SolidBrush(Color.FromArgb(28, 48, 55)))
            {
                g.FillRectangle(track, 4, top, width, 7);
            }

            // A 150-pixel track at level 0.5 fills 75 pixels. A zero fill leaves only the empty
            // track.
            int fill = (int)Math.Round(width * level);
            if (fill <= 0)
            {
                return;
            }

            // Only active voice shows level colours (red above 0.82); when inactive, the fill is
            // grey at any level.
            Color color = voice
                ? (level > 0.82f ? Color.Red : Color.LimeGreen)
                : Color.DarkGray;
            using (SolidBrush brush = new SolidBrush(color))
            {
                g.FillRectangle(brush, 4, top, fill, 7);
            }
        }

        private static float Clamp(float value)
        {
            // Infinity is handled here as well, so positive infinity gives 0 instead of being
            // clipped to 1 by the `Min`/`Max` below.
            if (float.IsNaN(value) || float.IsInfinity(value))
            {
                return 0f;
            }

            return Math.Max(0f, Math.Min(1f, value));
        }
    }
}
