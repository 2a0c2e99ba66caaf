using System;
using System.Drawing;

namespace ModelBuilder.Utils
{
    public class ColorUtils
    {
        /// <summary>
        /// The colour of visible light at a wavelength in nm, dimmed towards the ends of the visible
        /// range; ultraviolet and infrared wavelengths give dark grey.
        /// </summary>
        public static Color getColorFromWaveLength(float aWavelength)
        {
            double red = 0, green = 0, blue = 0;
            if (aWavelength < 380 || aWavelength > 780)
                return Color.FromArgb(48, 48, 48);
            if (aWavelength < 440) { red = (440 - aWavelength) / 60.0; blue = 1; }
            else if (aWavelength < 490) { green = (aWavelength - 440) / 50.0; blue = 1; }
            else if (aWavelength < 510) { green = 1; blue = (510 - aWavelength) / 20.0; }
            else if (aWavelength < 580) { red = (aWavelength - 510) / 70.0; green = 1; }
            else if (aWavelength < 645) { red = 1; green = (645 - aWavelength) / 65.0; }
            else { red = 1; }

            double intensity = 1;
            if (aWavelength < 420) intensity = 0.3 + 0.7 * (aWavelength - 380) / 40.0;
            else if (aWavelength > 700) intensity = 0.3 + 0.7 * (780 - aWavelength) / 80.0;
            return Color.FromArgb((int)(255 * red * intensity), (int)(255 * green * intensity), (int)(255 * blue * intensity));
        }
    }
}
