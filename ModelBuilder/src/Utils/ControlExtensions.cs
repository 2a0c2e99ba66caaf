/*
 * Adds an extension that turns a DataGridView's double buffering on or off by setting its
 * non-public DoubleBuffered property through reflection.
 */
using System.Reflection;
using System.Windows.Forms;

namespace ModelBuilder.Utils
{
    public static class ControlExtensions
    {
        /// <summary>
        /// Sets the grid's protected DoubleBuffered property.
        /// </summary>
        public static void DoubleBuffered(this DataGridView aGrid, bool aSetting)
        {
            typeof(DataGridView).GetProperty("DoubleBuffered", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(aGrid, aSetting, null);
        }
    }
}
