/*
 * A screen label that shows the result of a formula over absorbances at chosen wavelengths,
 * rounded by Format and placed between a prefix and a suffix.
 */
using System;
using System.ComponentModel;

namespace ModelBuilder.DeviceView
{
    /// <summary>
    /// Shows a formula over absorbance values, each written A[wavelength in nm].
    /// </summary>
    [Serializable()]
    public class RatioIndexLabel : Label
    {
        /// <summary>
        /// The default divides the absorbance at 900 nm by the absorbance at 1000 nm.
        /// </summary>
        [Category("Data")]
        [Description("A C# expression in which A[nm] stands for the absorbance at that wavelength, e.g. A[900] / A[1000].")]
        public string Formula { get; set; } = "A[900] / A[1000]";

        [Category("Data")]
        [Description("D and a number rounds the result to that many decimals (D2).")]
        public string Format { get; set; } = "D2";

        [Category("Data")]
        [Description("Text shown before the value.")]
        public string Prefix { get; set; } = "";

        [Category("Data")]
        [Description("Text shown after the value.")]
        public string Suffix { get; set; } = "";
    }
}
