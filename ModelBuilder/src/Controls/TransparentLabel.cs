using System.Windows.Forms;

namespace ModelBuilder.Controls
{
    /// <summary>
    /// A preview label that paints on its parent's background; a label being dragged shows a border.
    /// </summary>
    public class TransparentLabel : Label
    {
        public TransparentLabel()
        {
            SetStyle(ControlStyles.SupportsTransparentBackColor, true);
            BackColor = System.Drawing.Color.Transparent;
        }

        public bool IsMoving
        {
            get { return BorderStyle == BorderStyle.FixedSingle; }
            set { BorderStyle = value ? BorderStyle.FixedSingle : BorderStyle.None; }
        }
    }
}
