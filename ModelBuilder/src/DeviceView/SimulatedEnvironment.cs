/*
 * Sample device values for the screen preview. Each is a string property with the same name as a
 * ProgramVariableType member, listed in the property grid under Simulated Values. Values stay as
 * text. Where a value must be a number, a whole number or a date and time, its Description tells
 * the user so. The defaults give every variable something to show.
 */
using System;
using System.ComponentModel;

namespace ModelBuilder.DeviceView
{
    /// <summary>
    /// The device state the screen preview runs with: one value per program variable.
    /// </summary>
    [Serializable()]
    public class SimulatedEnvironment : ScreenElement
    {
        /// <summary>
        /// Not a code identifier, so it is kept apart from the checked name of the other elements.
        /// </summary>
        [System.ComponentModel.Description("The name of this screen element.")]
        [Category("")]
        public new string Name { get; set; }

        /// <summary>
        /// Defaults such as 12.34 and fit 0.95 match the lot average of 12.1 and standard deviation
        /// of 0.25 below.
        /// </summary>
        [Category("Simulated Values")] [Description("A number.")] public string Prediction1 { get; set; } = "12.34";
        [Category("Simulated Values")] [Description("A number.")] public string Prediction2 { get; set; } = "5.67";
        [Category("Simulated Values")] [Description("A number.")] public string Prediction1Fit { get; set; } = "0.95";
        [Category("Simulated Values")] [Description("A number.")] public string Prediction2Fit { get; set; } = "0.9";
        [Category("Simulated Values")] [Description("A whole number.")] public string MeasurementNumberAndCount { get; set; } = "1";
        [Category("Simulated Values")] public string ModelName { get; set; } = "Model";
        [Category("Simulated Values")] public string GPSLocation { get; set; } = "45.5000000, -122.2500000";
        [Category("Simulated Values")] public string FileName { get; set; } = "Measurement_0001.f750dat";
        /// <summary>
        /// Written year-month-day with a 24-hour time.
        /// </summary>
        [Category("Simulated Values")] [Description("A date and time.")] public string CreatedDateTime { get; set; } = "2020-01-31 12:00:00";
        /// <summary>
        /// Sample number and lot number joined by a slash.
        /// </summary>
        [Category("Simulated Values")] public string SampleNumberAndLotNumber { get; set; } = "1/1";
        [Category("Simulated Values")] [Description("A whole number.")] public string SampleNumber { get; set; } = "1";
        [Category("Simulated Values")] [Description("A whole number.")] public string LotNumber { get; set; } = "1";
        [Category("Simulated Values")] [Description("A number.")] public string Prediction1LotAverage { get; set; } = "12.1";
        [Category("Simulated Values")] [Description("A number.")] public string Prediction1LotStandardDeviation { get; set; } = "0.25";
    }
}
