/*
 * Base of the text elements on the device screen: where the text sits on the 400 x 240 screen, its
 * size, whether that point is its left or right edge, and a hidden flag. The property grid lists
 * these under Layout and Appearance.
 */
using System;
using System.ComponentModel;
using System.Drawing;

namespace ModelBuilder.DeviceView
{
    /// <summary>
    /// A screen element drawn as text at a position on the device screen.
    /// </summary>
    [Serializable()]
    public class Label : ScreenElement
    {
        [Category("Layout")]
        [Description("The position of the text on the 400 x 240 device screen, in pixels.")]
        public Point Location { get; set; }

        [Category("Appearance")]
        [Description("The size of the text.")]
        public FontType FontSize { get; set; } = FontType.Medium;

        [Category("Layout")]
        [Description("Whether the location is the left or the right edge of the text.")]
        public AlignmentType Alignment { get; set; } = AlignmentType.Left;

        [Category("Appearance")]
        [Description("Hides this element on the device screen.")]
        public bool Hidden { get; set; }
    }
}
