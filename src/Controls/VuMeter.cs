/*
 * Draws two vertical 16-segment meters side by side. `SetLevels` pins both levels to 0..1 and
 * invalidates the control. `OnPaint` splits the width into left and right columns and lights the
 * segments bottom-up.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace AirRadioDemo.Controls
{
    internal sealed class VuMeter : Control
    {
        private float leftLevel;
        private float rightLevel;

        public VuMeter()
        {
            DoubleBuffered = true;
            BackColor = Color.FromArgb(5, 15, 25);
            MinimumSize = new Size(50, 90);
        }

        public void SetLevels(float left, float right)
        {
            leftLevel = Math.Max(0f, Math.Min(1f, left));
            rightLevel = Math.Max(0f, Math.Min(1f, right));
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Each column is (`Width`-10)/2 wide; at width 50 both are 20 pixels wide, starting at
            // x=3 and x=27.
            Draw(e.Graphics, 3, (Width - 10) / 2, leftLevel);
            Draw(e.Graphics, (Width / 2) + 2, (Width - 10) / 2, rightLevel);
        }

        private void Draw(Graphics graphics, int x, int width, float level)
        {
            int segments = 16;
            int segmentHeight = Math.Max(2, (Height - 36) / segments);
            // Rounding up lights a segment for any partial level: 0.01 lights 1 segment, 0.5
            // lights 8.
            int active = (int)Math.Ceiling(level * segments);
            for (int i = 0; i < segments; i++)
            {
                // Segment 0 sits at the bottom, and each next one moves up by its height plus a
                // 2-pixel gap.
                int y = Height - 4 - ((i + 1) * (segmentHeight + 2));
                // Lit segments 0-9 are green, 10-12 gold and 13-15 red; unlit segments use the
                // dark track colour.
                Color color = i < active
                    ? (i >= 13 ? Color.Red : (i >= 10 ? Color.Gold : Color.LimeGreen))
                    : Color.FromArgb(24, 48, 48);
                using (SolidBrush brush = new SolidBrush(color))
                {
                    graphics.FillRectangle(brush, x, y, width, segmentHeight);
                }
            }
        }
    }
}
