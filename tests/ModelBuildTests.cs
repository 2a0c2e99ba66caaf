/*
 * Exercises model building from the fitting code up to the form. The NIPALS and wavelength-hunt
 * tests feed small synthetic data whose answers are known in advance: a reference value that needs
 * exactly two components, or a band of five wavelengths that alone tracks the reference. They then
 * check the fitted statistics against independent calculations. The form tests import a generated
 * training set and reference values, press Build through reflection and wait for the analysis tab.
 * They then inspect the charts, the component picker and the exported device model byte by byte.
 * Progress handlers and cancel flags are static, so WithProgress swaps and restores them around
 * each call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using CenterSpace.NMath.Core;
using CenterSpace.NMath.Stats;
using DeviceDataLibrary;
using ModelBuilder;
using ModelBuilder.Data;
using ModelBuilder.Utils;
using Xunit;

namespace Tests
{
    public class ModelBuildTests
    {
        /// <summary>
        /// xUnit creates a new instance for every test, so each test writes into its own temporary
        /// folder.
        /// </summary>
        private readonly string folder = MeasurementFile.TempFolder();

        /// <summary>
        /// Six specimens of three rows whose spectra carry two latent values a and b; the reference
        /// value a + 3b needs two components. The last row's reference value is missing.
        /// </summary>
        private static void TwoComponentData(out DoubleMatrix aSpectra, out DoubleVector aReferences, out int[] aSpecimens)
        {
            // a and b are each specimen's latent values, and first and second are their spectral
            // profiles. Specimen 1 has reference 1 + 3·3 = 10, specimen 6 has 6 + 3·9 = 33.
            double[] a = { 1, 2, 3, 4, 5, 6 }, b = { 3, 1, 4, 1, 5, 9 };
            double[] first = { 1, 0.5, 0, 0.2, 0.1, 0, 0.3, 0.4 }, second = { 0, 0.3, 1, 0.1, 0, 0.6, 0.2, 0 };
            // The fixed seed keeps the ±0.005 noise, and with it the asserted errors, the same on
            // every run.
            Random noise = new Random(1);
            aSpectra = new DoubleMatrix(19, 8);
            aReferences = new DoubleVector(19);
            aSpecimens = new int[19];
            for (int i = 0; i < 19; i++)
            {
                // Rows go three to a specimen. The clamp puts rows 15 to 18 all in specimen 6, and
                // row 18 is the one with the NaN reference.
                int s = Math.Min(i / 3, 5);
                aSpecimens[i] = s + 1;
                aReferences[i] = i == 18 ? double.NaN : a[s] + 3 * b[s];
                for (int j = 0; j < 8; j++)
                    aSpectra[i, j] = 1 + a[s] * first[j] + b[s] * second[j] + 0.01 * (noise.NextDouble() - 0.5);
            }
        }

        private static NIPALSUtils.NIPALSResults[] Execute(DoubleMatrix aSpectra, DoubleVector aReferences, int[] aSpecimens, int aMinPCs, int aMaxPCs)
        {
            // Replaces the two static arrays with fresh one-element arrays before each run, so
            // values an earlier test left in them are gone.
            NIPALSUtils.fixedNipalsSpectraMatrix = new DoubleMatrix[1];
            NIPALSUtils.fixedNipalsReferenceValuesVector = new DoubleVector[1];
            return NIPALSUtils.ExecuteNIPALS("Value", 0, aSpecimens, aSpecimens.Select(s => "#" + s).ToArray(), aSpectra, aReferences, aMinPCs, aMaxPCs);
        }

        /// <summary>
        /// Runs aAction with only aHandler listening to the progress of the build (or search, when
        /// aSearch), not the forms other tests started.
        /// </summary>
        private static void WithProgress(bool aSearch, Action<string, double> aHandler, Action aAction)
        {
            // Both current handlers are saved and restored in finally. A throwing aAction, as in
            // the cancel tests, therefore still leaves the static handlers as they were.
            var nipals = NIPALSUtils.ProgressChanged;
            var search = SearchSpectra.ProgressChanged;
            // The other static event is set to null for the call, so only the chosen one reaches
            // aHandler.
            NIPALSUtils.ProgressChanged = aSearch ? null : new NIPALSUtils.ProgressChangedEventHandler(aHandler);
            SearchSpectra.ProgressChanged = aSearch ? new SearchSpectra.ProgressChangedEventHandler(aHandler) : null;
            try
            {
                aAction();
            }
            finally
            {
                NIPALSUtils.ProgressChanged = nipals;
                SearchSpectra.ProgressChanged = search;
            }
        }

        [Fact]
        public void ExecuteNIPALS_FindsTheComponentCountThatExplainsTheReferenceValues()
        {
            DoubleMatrix spectra; DoubleVector references; int[] specimens;
            TwoComponentData(out spectra, out references, out specimens);

            NIPALSUtils.NIPALSResults[] results = null;
            WithProgress(false, (status, progress) => { }, () => results = Execute(spectra, references, specimens, 1, 6));

            // The range 1 to 6 is expected to give five results, with result 1 holding the
            // two-component fit.
            Assert.Equal(5, results.Length);
            Assert.Equal(new[] { 2 }, results.Where(r => r.IsBest).Select(r => r.PrincipleComponents));
            // Row 18's NaN reference is expected to be dropped. That leaves 18 values and 18 score
            // rows, with specimen 6 at index 17.
            Assert.Equal(18, results[1].ReferenceValues.Length);
            // One component cannot carry both latent values, so its cross-validated error stays
            // above 1. Two components fit to within the noise.
            Assert.True(results[0].RMSECV > 1, "one component should not fit: " + results[0].RMSECV);
            Assert.True(results[1].RMSEC < 0.05 && results[1].RMSECV < 0.1, results[1].RMSEC + " " + results[1].RMSECV);
            Assert.True(results[1].GoodnessOfFit > 0.999 && results[1].CVGoodnessOfFit > 0.99);
            Assert.Equal(references[4], results[1].PredictedValues[4], 1);
            Assert.Equal(references[4], results[1].CVPredictedValues[4], 1);
            Assert.Equal(6, results[1].SpecimenIDs[17]);
            Assert.Equal(new[] { 18, 2 }, new[] { results[1].Scores.Rows, results[1].Scores.Cols });
        }

        [Fact]
        public void ExecuteNIPALS_StopsOnCancelAndWhenNoComponentCountFits()
        {
            DoubleMatrix spectra; DoubleVector references; int[] specimens;
            TwoComponentData(out spectra, out references, out specimens);
            // The handler sets Cancel on the first progress report. The run must throw "User
            // cancelled!", and Cancel must be false again afterwards.
            WithProgress(false, (status, progress) => NIPALSUtils.Cancel = true, () =>
                Assert.Equal("User cancelled!", Assert.Throws<Exception>(() => Execute(spectra, references, specimens, 1, 6)).Message));
            Assert.False(NIPALSUtils.Cancel);

            // Nine or more components cannot be fitted on eight wavelengths.
            WithProgress(false, (status, progress) => { }, () =>
                Assert.Equal("Error finding best number of components", Assert.Throws<Exception>(() => Execute(spectra, references, specimens, 9, 11)).Message));
        }

        /// <summary>
        /// Eight specimens whose spectra follow the reference value at 585 to 597 nm (indexes 100 to
        /// 104) and vary independently of it elsewhere.
        /// </summary>
        private static F750ModelFileData HuntingModel()
        {
            F750ModelFileData model = new F750ModelFileData();
            model.KnownValueColumns.Add(new KnownValueColumn(model, "Brix"));
            model.SpectraRangeRows.Add(new SpectraRangeRow(model, model.KnownValueColumns[0].ID));
            for (int s = 1; s <= 8; s++)
            {
                float[] spectra = new float[308];
                // Indexes 100 to 104 hold 0.2s plus a small s % 3 term: for s = 2 that is 0.402,
                // against a reference of 3. All other indexes are seeded random draws that differ
                // per specimen.
                for (int k = 0; k < spectra.Length; k++)
                    spectra[k] = k >= 100 && k <= 104 ? 0.2f * s + 0.001f * (s % 3) : (float)new Random(k * 31 + s).NextDouble();
                model.TrainingSetRows.Add(new TrainingSetRow(model) { SpecimenNumber = s, Spectra = spectra });
                model.KnownValueRows.Add(new KnownValueRow(model, new[] { 1.5f * s }, s));
            }
            return model;
        }

        [Fact]
        public void WavelengthHunt_FindsTheCorrelatedWavelengthsAndTheirRanges()
        {
            MainForm form = App.Start();
            form.currentModel = HuntingModel();
            List<SearchSpectra.WavelengthHuntResults>[] hunt = null;
            WithProgress(true, (status, progress) => { }, () => hunt = SearchSpectra.WavelengthHunt(form.currentModel));

            // One spectra range row yields one result list of 306 entries. Index 100 is 285 +
            // 3·100 = 585 nm.
            Assert.Single(hunt);
            Assert.Equal(306, hunt[0].Count);
            Assert.Equal(585f, hunt[0][100].Pixel);
            Assert.All(hunt[0].Skip(100).Take(5), r => Assert.True(r.R2 > 0.99, r.Pixel + ": " + r.R2));
            // Fewer than ten of the random wavelengths may reach R² 0.9 by chance.
            Assert.True(hunt[0].Where((r, i) => i < 100 || i > 104).Count(r => r.R2 > 0.9) < 10);

            form.currentModel.huntingResults = hunt;
            form.currentModel.SpectraRangeRows[0].WavelengthHuntMinimumR2 = 0.95f;
            // With the minimum R² at 0.95, only indexes 100 to 104 (585 to 597 nm) are expected to
            // become a spectra range. The slider and its label follow the setting.
            App.Call(form, "ApplyHuntResults", 0);
            Assert.Contains("585 - 597 nm", form.currentModel.SpectraRangeRows[0].SpectraRanges.Select(r => r.Range));
            Assert.True(App.Get<TrackBar>(form, "trkMinimumR2").Enabled);
            Assert.Equal("0.95", App.Get<Label>(form, "lblMinimumR2Value").Text);

            // The worst specimen is the one whose held-out error is largest, counted among the
            // rows left in the model.
            form.currentModel.TrainingSetRows[0].Exclude = true;
            // Adding 2 to specimen 6's reference breaks its linear fit. With specimen 1 excluded,
            // specimen 6 should be reported worst at the band's first wavelength.
            form.currentModel.KnownValueRows[5].Values[0] += 2;
            WithProgress(true, (status, progress) => { }, () => hunt = SearchSpectra.WavelengthHunt(form.currentModel));
            Assert.Equal(6, hunt[0][100].worstSpecimen);

            // Each fit keeps the coefficients of the fit on every row and predicts each row from
            // the others.
            DoubleMatrix x = new DoubleMatrix(8, 1);
            DoubleVector y = new DoubleVector(8);
            for (int s = 0; s < 8; s++)
            {
                // x takes index 100 of all eight rows, the excluded one included, so the direct
                // PLS1 fits below see the same data as WindowHuntingUtils.
                x[s, 0] = form.currentModel.TrainingSetRows[s].Spectra[100];
                y[s] = form.currentModel.KnownValueRows[s].Values[0];
            }
            WindowHuntingUtils.NIPALSResults fit = WindowHuntingUtils.ExecuteNIPALS(x, y, 1, 1);
            PLS1NipalsAlgorithm full = new PLS1NipalsAlgorithm(), others = new PLS1NipalsAlgorithm();
            // full fits all eight rows, and restFit fits rows 1 to 7 and predicts row 0. These
            // must match the returned coefficient and the held-out prediction for row 0.
            new PLS1(full).Calculate(x, y, 1);
            DoubleMatrix rest = new DoubleMatrix(7, 1);
            DoubleVector restY = new DoubleVector(7);
            for (int s = 1; s < 8; s++)
            {
                rest[s - 1, 0] = x[s, 0];
                restY[s - 1] = y[s];
            }
            PLS1 restFit = new PLS1(others);
            restFit.Calculate(rest, restY, 1);
            Assert.Equal(full.RegressionVector[0], fit.RegressionCoefficients[0], 6);
            Assert.Equal(restFit.Predict(new DoubleVector(new[] { x[0, 0] })), fit.CVPredictedValues[0], 4);
            // IndividualRMSEC for a row is its absolute calibration residual, not a squared or
            // averaged error.
            Assert.Equal(Math.Abs(y[0] - fit.PredictedValues[0]), fit.IndividualRMSEC[0], 5);

            // A hunt with no positive R² leaves the slider disabled.
            form.currentModel.huntingResults = new[] { hunt[0].Select(r => new SearchSpectra.WavelengthHuntResults(r.Pixel, -1, -1, -1, -1)).ToList() };
            // With every R² at -1, the slider is expected to be disabled.
            App.Call(form, "ApplyHuntResults", 0);
            Assert.False(App.Get<TrackBar>(form, "trkMinimumR2").Enabled);
        }

        [Fact]
        public void WavelengthHunt_StopsOnCancel()
        {
            // Same cancel contract as ExecuteNIPALS, but through SearchSpectra's own Cancel flag
            // and event.
            WithProgress(true, (status, progress) => SearchSpectra.Cancel = true, () =>
                Assert.Equal("User cancelled!", Assert.Throws<Exception>(() => SearchSpectra.WavelengthHunt(HuntingModel())).Message));
            Assert.False(SearchSpectra.Cancel);
        }

        private MainForm FormWithTrainingSet(int aSpecimens, int aReferenceRows)
        {
            MainForm form = App.Start();
            string values = Path.Combine(folder, "values.csv");
            // Reference rows are s, s + 1, 4.6 + 0.6s for s from 1 to aReferenceRows, so specimen
            // 1 has Dry Matter 2 and TSS 5.2. Specimens beyond aReferenceRows get no reference
            // values.
            File.WriteAllLines(values, new[] { "Specimen #,Dry Matter,TSS" }.Concat(Enumerable.Range(1, aReferenceRows).Select(s => s + "," + (s + 1) + "," + (4.6 + s * 0.6))));
            ModelDataTests.Import(form, () =>
            {
                // Each spectrum value gets up to 0.0001 of seeded noise on top of TrainingSet's
                // linear pattern.
                form.currentModel.ImportTrainingSetV2(ExportDataUtils.ExportType.SecondDerivativeAbsorbanceSpectra, false, new[] { ModelDataTests.TrainingSet(Path.Combine(folder, "set.f750ts"), aSpecimens, 0.0001f) }, true, false, 2, 0);
                form.currentModel.ImportReferenceValues(values, true, true);
            });
            return form;
        }

        [Fact]
        public void Build_RefusesTrainingSetsItCannotModel()
        {
            MainForm form = FormWithTrainingSet(1, 1);
            // A single specimen is refused first. Then two specimens with one reference row are
            // refused, naming specimen 2.
            Assert.Contains("There must be at least two specimen represented in the Training Set.", App.Answering(() => App.Call(form, "mnuBuild_Click", null, null)));

            form = FormWithTrainingSet(2, 1);
            Assert.Contains("There must be at least one Reference Value for each Specimen in the Training Set.\n\nSpecimen #2 exists in the Training Set but has no Reference Value.",
                App.Answering(() => App.Call(form, "mnuBuild_Click", null, null)));
            // Four tabs remain, so a refused build adds no analysis page.
            Assert.Equal(4, App.Get<TabControl>(form, "tcModel").TabCount);
        }

        /// <summary>
        /// Builds from the Build menu and waits for the worker to show the analysis page.
        /// </summary>
        private static List<string> Build(MainForm aForm)
        {
            TabControl tabs = App.Get<TabControl>(aForm, "tcModel");
            TabPage analysis = App.Get<TabPage>(aForm, "tpModelAnalysis");
            List<string> messages = App.Answering(() =>
            {
                App.Call(aForm, "mnuBuild_Click", null, null);
                // DoEvents keeps the UI thread processing messages while waiting, for up to 60
                // seconds. The assert after the loop turns a timeout into a failure instead of a
                // hang.
                DateTime end = DateTime.Now.AddSeconds(60);
                while (tabs.SelectedTab != analysis && DateTime.Now < end)
                    Application.DoEvents();
            });
            Assert.Same(analysis, tabs.SelectedTab);
            return messages;
        }

        [Fact]
        public void Build_ShowsTheAnalysisOfEveryReferenceValueAndExportsTheDeviceModel()
        {
            MainForm form = FormWithTrainingSet(5, 5);
            TabPage analysis = App.Get<TabPage>(form, "tpModelAnalysis");
            // Dry Matter is in units whose errors are above one.
            ModelDataTests.Import(form, () => form.currentModel.KnownValueRows.ForEach(r => r.Values[0] *= 10000));

            // The build must finish without App.Answering returning any message.
            Assert.Empty(Build(form));
            ComboBox graphs = App.Get<ComboBox>(form, "cboAnalysisGraph");
            ComboBox referenceValues = App.Get<ComboBox>(form, "cboAnalysisReferenceValues");
            Assert.Equal(new[] { "Dry Matter", "TSS" }, referenceValues.Items.Cast<string>());
            var results = App.Get<NIPALSUtils.NIPALSResults[][]>(form, "results");
            // Each reference value gets its own result array with exactly one best component
            // count.
            Assert.All(results, r => Assert.Single(r, x => x.IsBest));
            Assert.True(results[1].First(x => x.IsBest).CVGoodnessOfFit > 0.9);
            // For both reference values, every entry of the graph selector must show exactly one
            // visible chart that has points.
            foreach (int reference in new[] { 1, 0 })
            {
                referenceValues.SelectedIndex = reference;
                for (int graph = 0; graph < graphs.Items.Count; graph++)
                {
                    graphs.SelectedIndex = graph;
                    Chart shown = analysis.Controls.OfType<Chart>().Single(c => c.Visible);
                    Assert.NotEmpty(shown.Series);
                    Assert.NotEmpty(shown.Series[0].Points);
                }
            }
            Assert.Equal("Wavelength Influence", graphs.Items[7]);
            Assert.Same(App.Get<Chart>(form, "chartWavelengthInfluence"), analysis.Controls.OfType<Chart>().Single(c => c.Visible));

            // The error/deviation ratio divides by the standard error as it is.
            referenceValues.SelectedIndex = 0;
            graphs.SelectedIndex = 5;
            Series ratio = App.Get<Chart>(form, "chartRPD").Series[1];
            // With a standard error above 1, a ratio taken with its square or square root would
            // differ visibly from this one. The tolerance is 0.1 % of the plotted ratio.
            Assert.True(results[0][0].StandardError > 1, "standard error " + results[0][0].StandardError);
            Assert.Equal(MathUtils.StandardDeviation(results[0][0].ReferenceValues.ToArray()) / results[0][0].StandardError, ratio.Points[0].YValues[0], 1e-3 * ratio.Points[0].YValues[0]);

            // Negative predictions stay inside the prediction error plot.
            App.Call(form, "SetupPredictionErrorGraph", new[] { -2f, 1f }, new[] { -2.5f, 1f }, new[] { -1f, 2f });
            Axis errorAxis = App.Get<Chart>(form, "chartPredictionError").ChartAreas[0].AxisY;
            // The Y axis must reach below -2.5 and above 2, and the X axis below -1, so every
            // value passed in lies on the plot.
            Assert.True(errorAxis.Minimum < -2.5 && errorAxis.Maximum > 2, errorAxis.Minimum + " " + errorAxis.Maximum);
            Assert.True(App.Get<Chart>(form, "chartPredictionError").ChartAreas[0].AxisX.Minimum < -1);

            // Picking 3 components in the list redraws with that count and exports it.
            graphs.SelectedIndex = 4;
            App.Get<CheckBox>(form, "chkDrawPrincipleComponents").Checked = true;
            ComboBox components = App.Get<ComboBox>(form, "lstPrincipleComponents");
            Assert.Equal(results[0].Length, components.Items.Count);
            // List index 2 stands for 3 components. The choice is stored for the first reference
            // value, and the coefficient chart then draws three series named PC.
            components.SelectedIndex = 2;
            Assert.Equal(3, App.Get<int[]>(form, "userSelectedPCs")[0]);
            Assert.Equal(3, App.Get<Chart>(form, "chartRegressionCoefficients").Series.Count(s => s.Name.StartsWith("PC")));

            string path = Path.Combine(folder, "device.model");
            // The export is read back field by field: version byte 3, the length-prefixed model
            // name, two single bytes, the length-prefixed reference title, then the intercept of
            // the three-component result.
            App.Call(form, "ExportV3", form.currentModel, path, "Fruit");
            using (BinaryReader reader = new BinaryReader(File.OpenRead(path)))
            {
                Assert.Equal(3, reader.ReadByte());
                Assert.Equal("Fruit", new string(reader.ReadChars(reader.ReadByte())));
                Assert.Equal(1, reader.ReadByte());
                Assert.Equal(2, reader.ReadByte());
                Assert.Equal("Dry Matter", new string(reader.ReadChars(reader.ReadByte())));
                Assert.Equal((float)results[0][2].InterceptCoefficient, reader.ReadSingle());
                Assert.Equal(83, reader.ReadUInt16());
                Assert.Equal(3, reader.ReadUInt16());
                // 729 and 83 match the default 729 - 975 nm range, which covers (975 − 729) / 3 +
                // 1 = 83 pixels on the 3 nm grid.
                Assert.Equal(729, reader.ReadUInt16());
                reader.ReadSingle();
                reader.ReadSingle();
                // After two skipped floats comes the first regression coefficient, again from the
                // three-component result.
                Assert.Equal((float)results[0][2].RegressionCoefficients[0], reader.ReadSingle());
            }
        }

        [Fact]
        public void Build_CrossValidationPressIsTheMeanSquaredErrorOfTheHeldOutPredictions()
        {
            MainForm form = FormWithTrainingSet(5, 5);
            Assert.Empty(Build(form));

            // Only results flagged IsGood are checked.
            foreach (NIPALSUtils.NIPALSResults result in App.Get<NIPALSUtils.NIPALSResults[][]>(form, "results").SelectMany(r => r).Where(r => r.IsGood))
            {
                // CVPRESS is expected to equal the mean, not the sum, of the squared held-out
                // residuals.
                double meanSquaredError = result.ReferenceValues.Select((reference, i) => Math.Pow(reference - result.CVPredictedValues[i], 2)).Average();
                // The predictions are kept as floats, so the two agree to within their rounding.
                Assert.Equal(meanSquaredError, result.CVPRESS, Math.Max(meanSquaredError * 0.01, 1e-9));
                for (int i = 0; i < result.ReferenceValues.Length; i++)
                {
                    // Per-row errors are absolute residuals. The tolerance grows with the
                    // reference: 1e-3 × (1 + 5.2) = 0.0062 for a value of 5.2.
                    Assert.Equal(Math.Abs(result.ReferenceValues[i] - result.CVPredictedValues[i]), result.IndividualRMSECV[i], 1e-3 * (1 + Math.Abs(result.ReferenceValues[i])));
                    Assert.Equal(Math.Abs(result.ReferenceValues[i] - result.PredictedValues[i]), result.IndividualRMSEC[i], 1e-3 * (1 + Math.Abs(result.ReferenceValues[i])));
                }
            }
        }
    }
}
