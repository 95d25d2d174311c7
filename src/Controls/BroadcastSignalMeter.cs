/*
 * Draws a stereo level meter with a status lamp on its left. `SetLevels` pins both levels to 0..1,
 * stores the live flag and invalidates the control. `OnPaint` then draws the frame, the lamp with
 * its caption, and two horizontal bars through `DrawBar`. `BlinkOn` is only read while painting
 * and its setter does not invalidate, so a change shows only on the next repaint.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace AirRadioDemo.Controls
{
    internal sealed class BroadcastSignalMeter : Control
    {
        private float leftLevel;
        private float rightLevel;

        public bool Live { get; private set; }
        public bool BlinkOn { get; set; }

        public BroadcastSignalMeter()
        {
            // Double buffering avoids flicker, since every `SetLevels` call forces a full repaint.
            DoubleBuffered = true;
            BackColor = Color.FromArgb(5, 15, 25);
            ForeColor = Color.White;
            MinimumSize = new Size(150, 44);
        }

        public void SetLevels(float left, float right, bool live)
        {
            // Out-of-range input is pinned rather than rejected; for example 1.3 becomes 1 and
            // -0.2 becomes 0.
            leftLevel = Math.Max(0f, Math.Min(1f, left));
            rightLevel = Math.Max(0f, Math.Min(1f, right));
            Live = live;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Rectangle bounds = ClientRectangle;
            using (Pen border = new Pen(Color.FromArgb(52, 112, 138)))
            {
                // One is subtracted because `DrawRectangle` covers width+1 pixels. `Math.Max`
                // keeps the size non-negative when the control has zero size.
                e.Graphics.DrawRectangle(border, 0, 0, Math.Max(0, bounds.Width - 1), Math.Max(0, bounds.Height - 1));
            }

            // The lamp takes a third of the width, held between 54 and 70 pixels; width 150 gives
            // 50, which is raised to 54, and width 300 gives 100, which is cut to 70.
            int lampWidth = Math.Min(70, Math.Max(54, bounds.Width / 3));
            Rectangle lampRect = new Rectangle(4, 4, lampWidth - 8, bounds.Height - 8);
            // Live with `BlinkOn` set gives bright red, live without it gives dark red, and not
            // live gives grey, whatever the blink state.
            Color lampColor = Live ? (BlinkOn ? Color.FromArgb(226, 24, 35) : Color.FromArgb(112, 13, 18)) : Color.FromArgb(44, 54, 62);
            using (SolidBrush brush = new SolidBrush(lampColor))
            {
                e.Graphics.FillRectangle(brush, lampRect);
            }

            using (Font font = new Font("Segoe UI Semibold", 7f, FontStyle.Bold))
            {
                TextRenderer.DrawText(e.Graphics, Live ? "AUTO LIVE" : "METER", font, lampRect, Color.White,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            }

            int barLeft = lampWidth + 6;
            // The width of the bar area, never less than 20 pixels.
            int barWidth = Math.Max(20, bounds.Width - barLeft - 8);
            // The two bars split the height that is left after 14 pixels of margins; height 44
            // gives bars of 15 pixels, at y=6 and y=23.
            int barHeight = Math.Max(6, (bounds.Height - 14) / 2);
            DrawBar(e.Graphics, "LEFT", leftLevel, barLeft, 6, barWidth, barHeight);
            DrawBar(e.Graphics, "RIGHT", rightLevel, barLeft, 8 + barHeight, barWidth, barHeight);
        }

        /// <summary>
        /// Draws one channel: a 38-pixel label column, then a track in the remaining width, filled
        /// in proportion to the level and outlined.
        /// </summary>
        private static void DrawBar(Graphics graphics, string label, float level, int x, int y, int width, int height)
        {
            const int labelWidth = 38;
            Rectangle labelRect = new Rectangle(x, y, labelWidth, height);
            using (Font font = new Font("Segoe UI", 7f, FontStyle.Bold))
            {
                TextRenderer.DrawText(graphics, label, font, labelRect, Color.LightSkyBlue,
                    TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            }

            // The minimums keep the track at least 1 pixel wide and 3 pixels high when the control
            // is very small.
            Rectangle track = new Rectangle(x + labelWidth, y + 1, Math.Max(1, width - labelWidth), Math.Max(3, height - 2));
            using (SolidBrush trackBrush = new SolidBrush(Color.FromArgb(20, 46, 52)))
            {
                graphics.FillRectangle(trackBrush, track);
            }

            // The level is clamped again, so the fill never runs past the track; a 100-pixel track
            // at level 0.7 fills 70 pixels.
            int fill = (int)Math.Round(track.Width * Math.Max(0f, Math.Min(1f, level)));
            if (fill > 0)
            {
                Rectangle fillRect = new Rectangle(track.X, track.Y, fill, track.Height);
                // The whole fill takes one colour from the level: above 0.84 red, above 0.68 gold,
                // otherwise green.
                Color fillColor = level > 0.84f ? Color.Red : (level > 0.68f ? Color.Gold : Color.LimeGreen);
                using (SolidBrush fillBrush = new SolidBrush(fillColor))
                {
                    graphics.FillRectangle(fillBrush, fillRect);
                }
            }

            using (Pen border = new Pen(Color.FromArgb(55, 82, 88)))
            {
                // The border is drawn after the fill, so it stays visible over it.
                graphics.DrawRectangle(border, track.X, track.Y, Math.Max(0, track.Width - 1), Math.Max(0, track.Height - 1));
            }
        }
    }
}
