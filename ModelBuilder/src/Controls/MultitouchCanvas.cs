/*
 * A double-buffered surface that keeps a pan offset (currentX, currentY) and a zoom factor, and
 * moves the offset while the left button drags. A press without Control records the drag start;
 * each move adds the distance moved, divided by the zoom, to the offset and makes the current
 * point the new start; release ends the drag. Setting Zoom or panning repaints.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ModelBuilder.Controls
{
    /// <summary>
    /// The spectra graph surface: the Paint handler draws at the pan offset (currentX, currentY)
    /// scaled by Zoom; dragging with the left button pans.
    /// </summary>
    public class MultitouchCanvas : UserControl
    {
        private double mZoom = 1.0;
        private Point? dragStart;

        /// <summary>
        /// Changed here only by dragging; assigning it from outside does not repaint.
        /// </summary>
        public double currentX;
        public double currentY;

        public MultitouchCanvas()
        {
            DoubleBuffered = true;
            BackgroundImageLayout = ImageLayout.None;
        }

        public double Zoom
        {
            get { return mZoom; }
            set
            {
                mZoom = value;
                Invalidate();
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // With Control held, dragStart stays null, so the moves that follow do not pan.
            Focus();
            if (e.Button == MouseButtons.Left && (ModifierKeys & Keys.Control) == 0)
                dragStart = e.Location;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (dragStart.HasValue && e.Button == MouseButtons.Left)
            {
                // Dividing by the zoom turns screen pixels into unzoomed units: at Zoom 2 a
                // 10-pixel drag moves the offset by 5.
                currentX += (e.X - dragStart.Value.X) / mZoom;
                currentY += (e.Y - dragStart.Value.Y) / mZoom;
                dragStart = e.Location;
                Invalidate();
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            dragStart = null;
        }
    }
}
