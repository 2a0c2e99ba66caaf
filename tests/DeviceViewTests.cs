/*
 * Drives the main form's device-screen designer through App's reflection helpers. Each test adds
 * screen elements by calling menu handlers, changes their properties, redraws the preview and
 * reads the controls placed on the preview panel. The macro and custom transform tests open the
 * code editor through App.Answering, which sets its text before saving. They then check that the
 * compiled code runs in the preview and is embedded in the saved model file, or is replaced by the
 * second derivative when it does not compile. Each test starts its own form with App.Start, whose
 * blank model supplies the default elements the asserts name.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using DeviceDataLibrary;
using ModelBuilder;
using ModelBuilder.Controls;
using ModelBuilder.DeviceView;
using Xunit;

namespace Tests
{
    public class DeviceViewTests
    {
        /// <summary>
        /// Source typed into the macro editor. Execute returns twice the first prediction and the
        /// model name, and the saved plugin holds the class as Plugin.Macro_11, the element's name.
        /// </summary>
        private const string MacroSource = @"using System;
namespace Plugin
{
    public class %MacroName%
    {
        public string Execute(ref float[] Predictions, int MeasurementNumberAndCount, string ModelName, float[] ModelFits, string GPSLocation,
            string FileName, DateTime CreatedDateTime, string SampleNumberAndLotNumber, int SampleNumber, int LotNumber, float Prediction1LotAverage,
            float Prediction1LotStandardDeviation, int FirstWavelength, float[] AbsorbanceSpectra, float[] FirstDerivativeSpectra,
            float[] SecondDerivativeSpectra, float[] MacroSpectra)
        {
            return ""Twice "" + (Predictions[0] * 2) + "" of "" + ModelName;
        }
    }
}";

        /// <summary>
        /// Returns the preview control with that Name, or null when the preview did not render the
        /// element; SingleOrDefault throws if two controls share the name.
        /// </summary>
        private static Control Shown(MainForm aForm, string aName)
        {
            return App.Get<Panel>(aForm, "picPreview").Controls.Cast<Control>().SingleOrDefault(c => c.Name == aName);
        }

        /// <summary>
        /// Calls a menu click handler with null sender and arguments, then returns the element it
        /// appended last to the model's screen element list.
        /// </summary>
        private static T Add<T>(MainForm aForm, string aMenuHandler) where T : ScreenElement
        {
            App.Call(aForm, aMenuHandler, null, null);
            return (T)aForm.currentModel.ScreenElements.Last();
        }

        [Fact]
        public void DeviceView_AddsEditsRemovesAndDragsScreenElements()
        {
            MainForm form = App.Start();
            App.Get<TabControl>(form, "tcModel").SelectedTab = App.Get<TabPage>(form, "tpDeviceView");
            ToolStripComboBox list = App.Get<ToolStripComboBox>(form, "lstScreenElements");

            StaticTextLabel text = Add<StaticTextLabel>(form, "mnuAddStaticText_Click");
            // The blank model holds ten elements, so the new one is numbered 11 and sits at index
            // 10 of the toolbar list.
            Assert.Equal("StaticText_11", text.Name);
            Assert.Equal(10, list.SelectedIndex);
            Assert.Equal("Static Text", Shown(form, "StaticText_11").Text);
            ProgramVariableLabel variable = Add<ProgramVariableLabel>(form, "mnuAddProgramVariable_Click");
            variable.Variable = ProgramVariableLabel.ProgramVariableType.Prediction2;
            variable.Format = "D1";
            variable.Prefix = "P2 = ";
            RatioIndexLabel ratio = Add<RatioIndexLabel>(form, "mnuAddRatioIndex_Click");
            ratio.Location = new Point(200, 200);
            ScreenRule rule = Add<ScreenRule>(form, "mnuAddRule_Click");
            // Under the rule's default condition, the value 5 holds for the simulated state, so
            // ModelNameVariable is hidden; setting Prediction1 to 4 below stops it from holding.
            rule.Action = ScreenRule.ScreenRuleActionType.HideScreenElement;
            ((ScreenRule.HideScreenElementAction)rule.ActionDetails).ElementToHide = "ModelNameVariable";
            rule.Value = "5";
            App.Call(form, "ReDrawPreview");

            // The ten default elements plus the four added here.
            Assert.Equal(14, list.Items.Count);
            Assert.Equal("P2 = 5.7", Shown(form, variable.Name).Text);
            // A ratio index with its default formula shows NaN for the simulated state.
            Assert.Equal("NaN", Shown(form, ratio.Name).Text);
            Assert.False(Shown(form, "ModelNameVariable").Visible);
            Assert.True(Shown(form, "ModelFitScoreVariable").Visible);

            // A rule that no longer holds shows the element again.
            form.currentModel.SimulatedEnvironment.Prediction1 = "4";
            App.Call(form, "ReDrawPreview");
            Assert.True(Shown(form, "ModelNameVariable").Visible);

            // A rule that holds for an element the preview leaves out still renders, and quotes
            // and backslashes show as typed.
            rule.Condition = ScreenRule.ScreenRuleConditionType.LessThan;
            ((ScreenRule.HideScreenElementAction)rule.ActionDetails).ElementToHide = text.Name;
            App.Call(form, "ReDrawPreview");
            // An empty error on the panel means the screen rendered even though the hidden static
            // text has no control on the preview.
            Assert.Equal("", App.Get<ErrorProvider>(form, "errDeviceView").GetError(App.Get<Panel>(form, "picPreview")));
            Assert.Null(Shown(form, "StaticText_11"));
            ((ScreenRule.HideScreenElementAction)rule.ActionDetails).ElementToHide = "ModelNameVariable";
            text.Text = "say \"hi\" \\ bye";
            App.Call(form, "ReDrawPreview");
            Assert.Equal("say \"hi\" \\ bye", Shown(form, "StaticText_11").Text);

            // Names must be identifiers, and unique while edited in the property grid.
            Assert.Equal("Names can only contain alphanumeric values (A-Z and 0-9).  Underscores \"_\" are also allowed but only when used to concatenate.",
                Assert.Throws<Exception>(() => text.Name = "two words").Message);
            // Once the property grid has focus, the uniqueness check applies and compares names
            // regardless of case. Renaming an element to its own name in another case is still
            // allowed.
            form.pgScreenElements.Focus();
            Assert.True(form.pgScreenElements.Focused);
            Assert.Equal("This name is already being used by another element.", Assert.Throws<Exception>(() => text.Name = "modelnamevariable").Message);
            text.Name = "STATICTEXT_11";
            Assert.Equal("STATICTEXT_11", text.Name);
            text.Name = "StaticText_11";

            // Removal acts on the element selected in the toolbar list.
            list.SelectedIndex = list.Items.IndexOf(text.Name);
            App.Call(form, "mnuRemoveScreenElement_Click", null, null);
            Assert.DoesNotContain(text, form.currentModel.ScreenElements);
            Assert.Null(Shown(form, "StaticText_11"));

            Control lotLabel = Shown(form, "LotAndSampleVariable");
            // Pressing at (5,5) and releasing at (25,15) drags the label 20 right and 10 down, so
            // it ends at (28,139) from (8,129).
            App.Call(form, "newLabel_MouseDown", lotLabel, new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0));
            App.Call(form, "newLabel_MouseMove", lotLabel, new MouseEventArgs(MouseButtons.Left, 0, 25, 15, 0));
            App.Call(form, "newLabel_MouseUp", lotLabel, new MouseEventArgs(MouseButtons.Left, 1, 25, 15, 0));
            Assert.Equal(new Point(28, 139), ((ModelBuilder.DeviceView.Label)form.currentModel.ScreenElements.Single(e => e.Name == "LotAndSampleVariable")).Location);

            // A design without a simulated device state still renders.
            list.SelectedIndex = list.Items.IndexOf("Simulated Device State");
            App.Call(form, "mnuRemoveScreenElement_Click", null, null);
            Assert.DoesNotContain(form.currentModel.ScreenElements, e => e is SimulatedEnvironment);
            Assert.Equal("", App.Get<ErrorProvider>(form, "errDeviceView").GetError(App.Get<Panel>(form, "picPreview")));
        }

        [Fact]
        public void Preview_ShowsTheCompilersResponseWhenTheScreenDoesNotCompile()
        {
            MainForm form = App.Start();
            // The unclosed bracket in the formula makes the generated screen code fail to compile.
            Add<RatioIndexLabel>(form, "mnuAddRatioIndex_Click").Formula = "A[900 / 2";

            App.Call(form, "ReDrawPreview");

            string error = App.Get<ErrorProvider>(form, "errDeviceView").GetError(App.Get<Panel>(form, "picPreview"));
            // The error text carries the compiler's output, which holds a CS error code.
            Assert.StartsWith("Error rendering screen preview!\r\n\r\nCompiler Response:\r\n", error);
            Assert.Contains("error CS", error);
        }

        [Fact]
        public void Macro_EditedInTheCodeEditorRunsInThePreviewAndIsSavedInThePlugin()
        {
            MainForm form = App.Start();
            Macro macro = Add<Macro>(form, "macroToolStripMenuItem_Click");
            macro.Location = new Point(8, 100);
            macro.Save = true;
            // The Value property is edited through its UITypeEditor, as the property grid would do
            // it. EditValue opens the code editor, where Answering puts MacroSource and saves.
            PropertyDescriptor value = TypeDescriptor.GetProperties(macro)["Value"];
            var editor = (System.Drawing.Design.UITypeEditor)value.GetEditor(typeof(System.Drawing.Design.UITypeEditor));
            App.Answering(() => value.SetValue(macro, editor.EditValue(null, null, macro.Value)), aEditor: dialog => dialog.fctb.Text = MacroSource);
            App.Call(form, "ReDrawPreview");

            // The simulated first prediction 12.34 doubled is 24.68, and the blank model is named
            // Model.
            Assert.Equal("Twice 24.68 of Model", Shown(form, "Macro_11").Text);

            string path = Path.Combine(MeasurementFile.TempFolder(), "macro.modelBuilder");
            // Saving must raise no message box.
            Assert.Empty(App.Answering(() => App.Call(form, "SaveModel", path)));
            byte[] file = File.ReadAllBytes(path);
            // The file is one byte, then a 32-bit model length at offset 1, the model, then a
            // 32-bit plugin length and the plugin. For a 100-byte model the plugin length sits at
            // offset 105 and the plugin starts at 109.
            int modelLength = BitConverter.ToInt32(file, 1);
            int pluginLength = BitConverter.ToInt32(file, 5 + modelLength);
            byte[] plugin = file.Skip(9 + modelLength).Take(pluginLength).ToArray();
            // The embedded plugin is exactly the assembly the compiler last wrote, and it loads
            // and contains the macro class.
            Assert.Equal(File.ReadAllBytes(CompilerUtils.resultingPE), plugin);
            Assert.NotNull(Assembly.Load(plugin).GetType("Plugin.Macro_11"));
        }

        [Fact]
        public void CustomTransform_AppliesCompiledCodeOrFallsBackToTheSecondDerivative()
        {
            MainForm form = App.Start();
            // Imports a one-specimen training set as second-derivative spectra through
            // ModelDataTests' helpers.
            ModelDataTests.Import(form, () => form.currentModel.ImportTrainingSetV2(ExportDataUtils.ExportType.SecondDerivativeAbsorbanceSpectra, false,
                new[] { ModelDataTests.TrainingSet(Path.Combine(MeasurementFile.TempFolder(), "set.f750ts"), 1) }, true, false, 2, 0));
            ToolStripMenuItem custom = App.Get<ToolStripMenuItem>(form, "mnuTransformCustom");
            string template = null;

            App.Answering(() => App.Call(form, "mnuTransformCustom_Click", custom, EventArgs.Empty), aEditor: dialog =>
            {
                template = dialog.fctb.Text;
                // The template's copy line is replaced, so each point becomes ten times its
                // absorbance plus the first wavelength.
                dialog.fctb.Text = dialog.fctb.Text.Replace("result[i] = SecondDerivativeSpectra[i];", "result[i] = AbsorbanceSpectra[i] * 10 + FirstWavelength;");
            });

            // The editor opens on the blank transform template read from the output folder.
            Assert.Equal(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BlankTransformTemplate.cs.txt")), template);
            Assert.Equal("Custom", form.currentModel.CurrentSpectraType);
            Assert.True(custom.Checked);
            // With absorbance 0.6 at point 10 and first wavelength 285, the custom result is 0.6 ×
            // 10 + 285 = 291.
            Assert.Equal(0.6f * 10 + 285, form.currentModel.TrainingSetRows[0].Spectra[10], 4);
            Assert.True(App.Get<CustomDataGridView>(form, "gridTrainingSet").ReadOnly);

            // Code that does not compile raises exactly this message and reverts the model to the
            // second derivative, 1.2 at point 10, twice the absorbance 0.6.
            var messages = App.Answering(() => App.Call(form, "mnuTransformCustom_Click", custom, EventArgs.Empty), aEditor: dialog => dialog.fctb.Text = "not code");

            Assert.Equal(new[] { "Invalid custom transform.  The Transform Macro must compile successfully before it can be applied.  The current transform will now be changed to Second Derivative since this custom transform is not usable." }, messages);
            Assert.False(form.currentModel.TransformMacroEnabled);
            Assert.Equal("SecondDerivative", form.currentModel.CurrentSpectraType);
            Assert.Equal(1.2f, form.currentModel.TrainingSetRows[0].Spectra[10], 4);
        }
    }
}
