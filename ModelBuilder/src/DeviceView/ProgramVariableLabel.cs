/*
 * A screen label bound to one value the device program knows, picked from ProgramVariableType and
 * shown with an optional format, prefix and suffix. Each enum member carries a readable
 * Description text. ScreenRule uses the same enum for the value it tests. SimulatedEnvironment
 * declares a string property with the same name as each of the 14 members.
 */
using System;
using System.ComponentModel;

namespace ModelBuilder.DeviceView
{
    /// <summary>
    /// Shows a value the device program knows after a measurement.
    /// </summary>
    [Serializable()]
    public class ProgramVariableLabel : Label
    {
        /// <summary>
        /// The member names are pasted into the generated plugin code as identifiers.
        /// </summary>
        public enum ProgramVariableType
        {
            /// <summary>
            /// Underlying values follow declaration order: 0 for Prediction1 through 13 for
            /// Prediction1LotStandardDeviation.
            /// </summary>
            [Description("Prediction 1")] Prediction1,
            [Description("Prediction 2")] Prediction2,
            [Description("Prediction 1 Model Fit")] Prediction1Fit,
            [Description("Prediction 2 Model Fit")] Prediction2Fit,
            [Description("Measurement Number and Count")] MeasurementNumberAndCount,
            [Description("Model Name")] ModelName,
            [Description("GPS Location")] GPSLocation,
            [Description("File Name")] FileName,
            [Description("Created Date and Time")] CreatedDateTime,
            [Description("Sample Number and Lot Number")] SampleNumberAndLotNumber,
            [Description("Sample Number")] SampleNumber,
            [Description("Lot Number")] LotNumber,
            [Description("Prediction 1 Lot Average")] Prediction1LotAverage,
            [Description("Prediction 1 Lot Standard Deviation")] Prediction1LotStandardDeviation
        };

        [Category("Data")]
        [Description("The program value shown.")]
        [TypeConverter(typeof(EnumTypeConverter))]
        public ProgramVariableType Variable { get; set; } = ProgramVariableType.Prediction1;

        /// <summary>
        /// Going by this description, D2 shows 12.3456 as 12.35 and T5 shows "Measurement" as
        /// "Measu". Empty by default.
        /// </summary>
        [Category("Data")]
        [Description("D and a number rounds to that many decimals (D2), T and a number keeps that many characters (T5); Created Date and Time takes a date format.")]
        public string Format { get; set; } = "";

        [Category("Data")]
        [Description("Text shown before the value.")]
        public string Prefix { get; set; } = "";

        [Category("Data")]
        [Description("Text shown after the value.")]
        public string Suffix { get; set; } = "";
    }
}
