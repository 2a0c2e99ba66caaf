/*
 * Runs a compiled plugin assembly by reflection and keeps what it produced in static fields.
 * ExceuteModelCode copies the current model's simulated device state, its predictions and the
 * first training row's spectra into public static fields of Plugin.Model. It then calls the static
 * Run and reads the output arrays back into the arrays here, which callers read after a true
 * return. ExecuteTransform calls the static Execute of Plugin.TransformMacro and keeps its float
 * array. Both catch any failure, store it in LastExecutionError and return false.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using ModelBuilder.Data;
using ModelBuilder.DeviceView;

namespace ModelBuilder.Utils
{
    /// <summary>
    /// Runs the compiled plugin: the screen code of ModelTemplateCode.cs.txt (class Plugin.Model) and
    /// the custom spectra transform (class Plugin.TransformMacro).
    /// </summary>
    public static class AssemblyUtils
    {
        /// <summary>
        /// The screen the last run of the model code produced, one entry per shown element.
        /// </summary>
        public static string[] Text = new string[0];
        public static string[] ElementName = new string[0];
        public static int[] Left = new int[0];
        public static int[] Top = new int[0];
        public static int[] FontSize = new int[0];
        public static bool[] AlignRight = new bool[0];
        public static bool[] Hidden = new bool[0];
        public static int[] Beeps = new int[0];

        /// <summary>
        /// Set only on failure and never cleared on success, so after a true return it may still
        /// hold an earlier run's exception.
        /// </summary>
        public static Exception LastExecutionError;
        public static float[] TransformResults = new float[0];

        /// <summary>
        /// Loads the plugin, feeds it the simulated device state and the first training row's
        /// spectra, runs it and keeps the screen it produced.
        /// </summary>
        public static bool ExceuteModelCode(string dll)
        {
            try
            {
                // Loading from bytes leaves the file itself unlocked; if the Plugin.Model type is
                // missing, this throws and ends in the catch.
                Type model = Assembly.Load(File.ReadAllBytes(dll)).GetType("Plugin.Model", true);
                F750ModelFileData currentModel = Program.MainForm.currentModel;
                SimulatedEnvironment se = currentModel.SimulatedEnvironment;
                // Each public property declared on SimulatedEnvironment itself fills the Model
                // static field of the same name, if there is one. The value is converted to that
                // field's type under the current culture, and a value that cannot be converted
                // throws and fails the run.
                foreach (PropertyInfo property in typeof(SimulatedEnvironment).GetProperties())
                {
                    FieldInfo field = model.GetField(property.Name);
                    if (field != null && property.DeclaringType == typeof(SimulatedEnvironment))
                        field.SetValue(null, Convert.ChangeType(property.GetValue(se, null), field.FieldType, CultureInfo.CurrentCulture));
                }
                // float.Parse uses the current culture and throws on empty or non-numeric text. If
                // a Model field is missing, GetField gives null and the call on it throws.
                model.GetField("Predictions").SetValue(null, new[] { float.Parse(se.Prediction1), float.Parse(se.Prediction2) });
                model.GetField("ModelFits").SetValue(null, new[] { float.Parse(se.Prediction1Fit), float.Parse(se.Prediction2Fit) });
                // With no training rows, a newly constructed row is used so the spectra fields are
                // still assigned.
                TrainingSetRow row = currentModel.TrainingSetRows.FirstOrDefault() ?? new TrainingSetRow();
                model.GetField("FirstWavelength").SetValue(null, (int)currentModel.ModelWavelengths[0]);
                model.GetField("AbsorbanceSpectra").SetValue(null, row.AbsorbanceSpectra);
                model.GetField("FirstDerivativeSpectra").SetValue(null, row.FirstDerivativeSpectra);
                model.GetField("SecondDerivativeSpectra").SetValue(null, row.SecondDerivativeSpectra);
                model.GetField("MacroSpectra").SetValue(null, row.Spectra);

                model.GetMethod("Run").Invoke(null, null);

                // The outputs are copied one by one, so if a later read throws, the earlier arrays
                // already hold this run's values even though false is returned.
                Text = (string[])model.GetField("Text").GetValue(null);
                ElementName = (string[])model.GetField("ElementName").GetValue(null);
                Left = (int[])model.GetField("Left").GetValue(null);
                Top = (int[])model.GetField("Top").GetValue(null);
                FontSize = (int[])model.GetField("FontSize").GetValue(null);
                AlignRight = (bool[])model.GetField("AlignRight").GetValue(null);
                Hidden = (bool[])model.GetField("Hidden").GetValue(null);
                Beeps = (int[])model.GetField("Beeps").GetValue(null);
                return true;
            }
            catch (Exception ex)
            {
                LastExecutionError = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
                return false;
            }
        }

        /// <summary>
        /// Runs the transform macro on one row's spectra and keeps its result in TransformResults.
        /// </summary>
        public static bool ExecuteTransform(string dll, int firstWavelength, float[] absorbance, float[] first, float[] second)
        {
            try
            {
                Type transform = Assembly.Load(File.ReadAllBytes(dll)).GetType("Plugin.TransformMacro", true);
                TransformResults = (float[])transform.GetMethod("Execute").Invoke(null, new object[] { firstWavelength, absorbance, first, second });
                // A null result is kept in TransformResults and reported as false without any
                // error being stored.
                return TransformResults != null;
            }
            catch (Exception ex)
            {
                LastExecutionError = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
                return false;
            }
        }
    }
}
