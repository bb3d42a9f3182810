/*
 * A progress bar that paints itself: OnPaint clears to white, draws a border and one filled block
 * in ForeColor. In Marquee style a 30 ms timer moves that block across the bar; otherwise the
 * block's width follows Value between Minimum and Maximum.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace LogCollectionTool
{
    /// <summary>
    /// A progress bar painted in its ForeColor. In Marquee style a block runs across the bar, from
    /// the right when RightToLeftLayout mirrors it.
    /// </summary>
    public class NewProgressBar : ProgressBar
    {
        private readonly Timer marqueeTimer = new Timer { Interval = 30 };
        private int marqueePos;

        public NewProgressBar()
        {
            this.SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            marqueeTimer.Tick += (sender, e) =>
            {
                // Each tick moves the block 4 pixels and wraps at 1.25 times the width. With Width
                // 200 the position stays below 250, so x = pos - 50 slides the 50-pixel block from
                // partly off the left edge to past the right one.
                marqueePos = (marqueePos + 4) % (this.Width + this.Width / 4);
                this.Invalidate();
            };
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            marqueeTimer.Enabled = this.Visible && this.Style == ProgressBarStyle.Marquee;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Rectangle rc = this.ClientRectangle;
            e.Graphics.Clear(Color.White);
            ControlPaint.DrawBorder(e.Graphics, rc, this.ForeColor, ButtonBorderStyle.Solid);

            // Marquee: a quarter-width block at the timer's position; otherwise the filled share.
            int block = this.Width / 4;
            int x = marqueePos - block;
            if (this.Style != ProgressBarStyle.Marquee)
            {
                // The long product keeps a wide bar from overflowing int, and Max(1, ...) avoids
                // division by zero; Width 300 with Value 25 in 0..100 gives a 75-pixel fill.
                block = (int)((long)rc.Width * (this.Value - this.Minimum) / Math.Max(1, this.Maximum - this.Minimum));
                x = 0;
            }
            if (this.RightToLeftLayout && this.RightToLeft == RightToLeft.Yes)
            {
                // Mirroring measures x from the right edge, so the fill grows from the right.
                x = rc.Width - x - block;
            }
            using (SolidBrush brush = new SolidBrush(this.ForeColor))
            {
                e.Graphics.FillRectangle(brush, x, 2, block, rc.Height - 4);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                marqueeTimer.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
