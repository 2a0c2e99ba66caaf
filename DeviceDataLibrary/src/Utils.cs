using System;

namespace DeviceDataLibrary
{
    /// <summary>
    /// Spectra resampling and derivative helpers used by the CSV export.
    /// </summary>
    public class Utils
    {
        private const int FIRST_INTERPOLATED_WAVELENGTH = 285;

        /// <summary>
        /// Resamples aInput (one value per pixel, pixel i at aNativeWavelengths[i]) onto the grid
        /// 285 + k * aStep by linear interpolation between the neighbouring pixels. Grid points
        /// outside the pixels' wavelength range are set to 0. The C0 to C5 coefficients are the
        /// calibration the native wavelengths were computed from.
        /// </summary>
        public static void CalculateLinearlyInterpolatedSpectra(float aC0, float aC1, float aC2, float aC3, float aC4, float aC5, int aStep,
            float[] aNativeWavelengths, ref float[] aOutput, float[] aInput)
        {
            int lPixels = Math.Min(aNativeWavelengths.Length, aInput.Length);
            int lPixel = 0;
            for (int k = 0; k < aOutput.Length; k++)
            {
                float lWavelength = FIRST_INTERPOLATED_WAVELENGTH + k * aStep;
                aOutput[k] = 0;
                if (lPixels < 2 || lWavelength < aNativeWavelengths[0] || lWavelength > aNativeWavelengths[lPixels - 1])
                {
                    continue;
                }
                while (lPixel < lPixels - 2 && aNativeWavelengths[lPixel + 1] < lWavelength)
                {
                    lPixel++;
                }
                float lSpan = aNativeWavelengths[lPixel + 1] - aNativeWavelengths[lPixel];
                float lFraction = lSpan == 0 ? 0 : (lWavelength - aNativeWavelengths[lPixel]) / lSpan;
                aOutput[k] = aInput[lPixel] + lFraction * (aInput[lPixel + 1] - aInput[lPixel]);
            }
        }

        /// <summary>
        /// Writes the 5-point quadratic Savitzky-Golay first derivative of aInput into aOutput.
        /// The two points at each end, which the window cannot reach, stay 0.
        /// </summary>
        public static void CalculateSmoothed1stDerivativeAbsorbanceSpectra(float[] aOutput, float[] aInput)
        {
            for (int i = 2; i < aInput.Length - 2 && i < aOutput.Length; i++)
            {
                aOutput[i] = (-2 * aInput[i - 2] - aInput[i - 1] + aInput[i + 1] + 2 * aInput[i + 2]) / 10.0f;
            }
        }

        /// <summary>
        /// Writes the 5-point quadratic Savitzky-Golay second derivative of aInput into aOutput.
        /// The two points at each end, which the window cannot reach, stay 0.
        /// </summary>
        public static void CalculateSmoothed2ndDerivativeAbsorbanceSpectra(float[] aOutput, float[] aInput)
        {
            for (int i = 2; i < aInput.Length - 2 && i < aOutput.Length; i++)
            {
                aOutput[i] = (2 * aInput[i - 2] - aInput[i - 1] - 2 * aInput[i] - aInput[i + 1] + 2 * aInput[i + 2]) / 7.0f;
            }
        }
    }
}
