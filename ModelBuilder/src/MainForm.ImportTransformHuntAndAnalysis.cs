/*
 * Lets the user load reference values, run a background spectra search and review its wavelength
 * hunt, apply a compiled custom transform macro to the training set, and view and copy model
 * analysis charts, all on the state of currentModel. A reference values CSV is checked for shape
 * and numeric content, and its header row is detected, before the model reads the file. The custom
 * transform is compiled and test-run on a dummy ramp first, and only then run on every training
 * row. Hunt results are turned into spectra ranges by applying an R² threshold that the trackbar
 * sets and each row stores. The analysis handlers pick one chart by list position, and they pick
 * its component count from userSelectedPCs or from the result flagged IsBest.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using ModelBuilder.Data;
using ModelBuilder.Utils;
using static ModelBuilder.Utils.SearchSpectra;

namespace ModelBuilder
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Checks the chosen file before anything reaches the model: lock check, equal field
        /// counts, header detection, and at least one all-numeric data line. Only then does it call
        /// currentModel.ImportReferenceValues.
        /// </summary>
        private void mnuImportReferenceValue_Click(object sender, EventArgs e)
        {
            if (importReferenceValuesDialog.ShowDialog() == DialogResult.OK)
            {
                // Keeps asking while the file is locked. Retry checks again and Cancel abandons
                // the import, so the file is read only once it is free.
                while (Utils.FileUtils.IsFileLocked(new FileInfo(importReferenceValuesDialog.FileName)))
                {
                    if (MessageBox.Show("The specified file is currently locked by another app or process." , "Error importing reference values", MessageBoxButtons.RetryCancel) == DialogResult.Cancel)
                    {
                        return;
                    }
                }
                string[] lines = System.IO.File.ReadAllLines(importReferenceValuesDialog.FileName);
                bool hasHeaderRow = false;
                bool hasInvalidFormat = false;
                // A file of fewer than two lines is rejected outright, even when its one line is a
                // valid data row.
                if (lines.Length < 2)
                {
                    hasInvalidFormat = true;
                }
                else
                {
                    List<int> fieldCounts = new List<int>();
                    foreach (string line in lines)
                    {
                        fieldCounts.Add(line.Split(new char[] { ',' }).Length);
                    }
                    // Every line must split into the same number of comma fields. For counts of 3,
                    // 3 and 2 there are two distinct values, so the file is invalid. A blank line
                    // counts as one field and also breaks this.
                    hasInvalidFormat = fieldCounts.Distinct().Count() != 1;
                }
                if (!hasInvalidFormat)
                {
                    float value;
                    string[] all;
                    int nonNumericHeaderFields = 0;
                    all = lines[0].Split(new char[] { ',' });
                    for (int j = 0; j < all.Length; j++)
                    {
                        if (!float.TryParse(all[j], out value))
                        {
                            nonNumericHeaderFields++;
                        }
                    }
                    // The first line is taken as a header if any of its fields fails float
                    // parsing. "Specimen #, Dry Matter, TSS" fails on all three, so hasHeaderRow
                    // is true, while "1, 3.1, 5.6" parses fully and is treated as data.
                    hasHeaderRow = nonNumericHeaderFields > 0;
                    int lineIndex = 0;
                    int nonNumericLines = 0;
                    foreach (string line in lines)
                    {
                        // The first line is skipped only when it was detected as a header;
                        // otherwise it is checked like any other line.
                        if ((lineIndex != 0) || !hasHeaderRow)
                        {
                            all = line.Split(new char[] { ',' });
                            for (int k = 0; k < all.Length; k++)
                            {
                                // The break makes each line count at most once, at its first
                                // unparseable field, so nonNumericLines counts lines, not fields.
                                if (!float.TryParse(all[k], out value))
                                {
                                    nonNumericLines++;
                                    break;
                                }
                            }
                        }
                        lineIndex++;
                    }
                    // The file is rejected only when no fully numeric data line is left. With 5
                    // lines, a header and 4 bad lines, 5 - 1 - 4 = 0 and the file is invalid. With
                    // one good line it passes, and the bad lines still go to the model.
                    if ((lines.Length - (hasHeaderRow ? 1 : 0) - nonNumericLines) == 0)
                    {
                        hasInvalidFormat = true;
                    }
                }
                if (hasInvalidFormat)
                {
                    MessageBox.Show("The reference values file does not appear to be valid.  Values must be stored in CSV format.  For example...\n\nSpecimen #, Dry Matter, TSS\n1, 3.1, 5.6\n2, 3.5, 5.8\n3, 3.6, 5.9\n4, 3.9, 6.3\n\nThese files can be viewed using MS Excel but must be saved as CSV files.", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Hand);
                }
                else if (MessageBox.Show("Would you like to overwrite the existing reference values?", this.Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    this.currentModel.ImportReferenceValues(importReferenceValuesDialog.FileName, true, hasHeaderRow);
                    this.SyncReferenceValuesGridWithModel();
                    this.tcModel.SelectedTab = this.tpReferenceValues;
                }
                else
                {
                    this.currentModel.ImportReferenceValues(importReferenceValuesDialog.FileName, false, hasHeaderRow);
                    this.SyncReferenceValuesGridWithModel();
                    this.tcModel.SelectedTab = this.tpReferenceValues;
                }
            }
        }

        
        /// <summary>
        /// Replaces the working tabs with the search tab, disables the toolbar and starts a fresh
        /// BackgroundWorker on each click. The completion handler is wired before RunWorkerAsync,
        /// so it cannot be missed.
        /// </summary>
        private void mnuSuggestSpectra_Click(object sender, EventArgs e)
        {
            this.mnuToolbar.Enabled = false;
            this.tcModel.TabPages.Remove(this.tpTrainingSet);
            this.tcModel.TabPages.Remove(this.tpReferenceValues);
            this.tcModel.TabPages.Remove(this.tpModelSpectra);
            this.tcModel.TabPages.Remove(this.tpModelAnalysis);
            this.tcModel.TabPages.Remove(this.tpDeviceView);
            this.pbSearchProgress.Value = 0;
            this.btnCancelSearch.Enabled = true;
            this.lblSearchStatus.Text = "Initializing...";
            this.tcModel.TabPages.Add(this.tpSearch);
            this.tpSearch.Invalidate();
            this.tpSearch.Refresh();
            // Pumps pending messages so that the search tab and its "Initializing..." status paint
            // before the worker starts.
            Application.DoEvents();
            this.searchSpectraBackgroundWorker = new BackgroundWorker();
            this.searchSpectraBackgroundWorker.DoWork += new DoWorkEventHandler(this.searchSpectraBackgroundWorker_DoWork);
            this.searchSpectraBackgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.searchSpectraBackgroundWorker_RunWorkerCompleted);
            this.searchSpectraBackgroundWorker.RunWorkerAsync();
        }
        private void mnuLoadDefaultTemplate_Click(object sender, EventArgs e)
        {
            this.LoadDefaultScreen();
        }
        /// <summary>
        /// A non-null e means a menu click: the macro editor opens first. A null e, as passed by
        /// other code, skips the editor and recompiles and reapplies the stored macro. The form
        /// stays disabled with a wait cursor until the end, or until the early return.
        /// </summary>
        private void mnuTransformCustom_Click(object sender, EventArgs e)
        {
            this.Enabled = false;
            this.UseWaitCursor = true;
            if (e != null)
            {
                this.UpdateModelWithUI();
                // The "(empty)" placeholder is swapped for the template file in the application
                // folder, so the editor opens on a starting macro instead of the placeholder text.
                if (this.currentModel.TransformMacro == "(empty)")
                {
                    this.currentModel.TransformMacro = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BlankTransformTemplate.cs.txt"));
                }
                Dialog dialog = new Dialog("Transform Macro", this.currentModel.TransformMacro, true) {
                    ShowIcon = false,
                    ShowInTaskbar = false,
                    StartPosition = FormStartPosition.CenterParent
                };
                dialog.fctb.Text = this.currentModel.TransformMacro;
                dialog.ShowDialog();
                // Closing the editor without saving turns the macro off and returns at once. The
                // UI is restored here because the restore at the end of the method is skipped.
                if (dialog.saveChanges)
                {
                    this.currentModel.TransformMacro = dialog.fctb.Text;
                }
                else
                {
                    this.UseWaitCursor = false;
                    this.Enabled = true;
                    this.currentModel.TransformMacroEnabled = false;
                    return;
                }
            }
            // An empty macro just disables the transform. Nothing is compiled, and the menu checks
            // and row spectra are left as they were.
            if (this.currentModel.TransformMacro == "")
            {
                this.currentModel.TransformMacroEnabled = false;
            }
            else
            {
                bool transformWorks;
                try
                {
                    this.currentModel.TransformMacroEnabled = true;
                    transformWorks = this.CompileModelCode();
                    if (transformWorks)
                    {
                        // Test run on a 0 to 307 ramp, passed as all three spectra with the same
                        // 285 argument used for the real rows. A false return or any exception
                        // from the compile or the run marks the macro unusable.
                        float[] y = new float[308];
                        for (int i = 0; i < 308; i++)
                        {
                            y[i] = i;
                        }
                        transformWorks = Utils.AssemblyUtils.ExecuteTransform(CompilerUtils.resultingDLL, 285, y, y, y);
                    }
                }
                catch
                {
                    transformWorks = false;
                }
                this.currentModel.TransformMacroEnabled = transformWorks;
                if (transformWorks)
                {
                    // Applies the macro to each training row. A missing spectrum is replaced by
                    // 308 zeros, and Clone hands the macro its own array, so changes it makes to
                    // its inputs do not reach the stored row spectra.
                    foreach (Data.TrainingSetRow row in this.currentModel.TrainingSetRows)
                    {
                        float[] absorbance = null;
                        float[] first = null;
                        float[] second = null;
                        if (row.AbsorbanceSpectra == null)
                        {
                            absorbance = new float[308];
                        }
                        else
                        {
                            absorbance = (float[])row.AbsorbanceSpectra.Clone();
                        }
                        if (row.FirstDerivativeSpectra == null)
                        {
                            first = new float[308];
                        }
                        else
                        {
                            first = (float[])row.FirstDerivativeSpectra.Clone();
                        }
                        if (row.SecondDerivativeSpectra == null)
                        {
                            second = new float[308];
                        }
                        else
                        {
                            second = (float[])row.SecondDerivativeSpectra.Clone();
                        }
                        // TransformResults holds the output of the last ExecuteTransform call, so
                        // it is read right after this row's run. A failed run zero-fills just that
                        // row and the loop goes on.
                        if (Utils.AssemblyUtils.ExecuteTransform(CompilerUtils.resultingDLL, 285, absorbance, first, second))
                        {
                            row.Spectra = Utils.AssemblyUtils.TransformResults;
                        }
                        else
                        {
                            row.Spectra = new float[308];
                        }
                    }
                    // Records Custom as the model's spectra type, locks the training grid and
                    // leaves only the Custom menu checked before refreshing the UI and the graph.
                    this.currentModel.CurrentSpectraType = Data.F750ModelFileData.SpectraTransform.Custom.ToString();
                    this.gridTrainingSet.ReadOnly = true;
                    this.mnuTransformCustom.Checked = true;
                    this.mnuTransform1DA.Checked = false;
                    this.mnuTransform2DA.Checked = false;
                    this.mnuTransformABS.Checked = false;
                    this.UpdateUIWithModel();
                    this.RenderSpectraGraph();
                }
                else
                {
                    this.gridTrainingSet.ReadOnly = false;
                    // If the failing macro was the active transform, the model is switched to
                    // second derivative. Its menu handler is invoked with null event args so the
                    // spectra are recomputed for that type.
                    if (this.mnuTransformCustom.Checked)
                    {
                        this.currentModel.TransformMacroEnabled = false;
                        this.mnuTransformCustom.Checked = false;
                        this.mnuTransform1DA.Checked = false;
                        MessageBox.Show("Invalid custom transform.  The Transform Macro must compile successfully before it can be applied.  The current transform will now be changed to Second Derivative since this custom transform is not usable.", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        this.mnuTransform2DA.Checked = true;
                        this.mnuTransformABS.Checked = false;
                        this.mnuTransformSpectra_Click(this.mnuTransform2DA, null);
                    }
                    else
                    {
                        MessageBox.Show("Invalid custom transform.  The Transform Macro must compile successfully before it can be applied.", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    }
                }
            }
            this.UseWaitCursor = false;
            this.Enabled = true;
        }

        /// <summary>
        /// Maps the checked transform menu to an export type. When none of the three is checked,
        /// for instance with Custom active, the AbsorbanceSpectra default stays.
        /// </summary>
        private void mnuImportTrainingSet_Click(object sender, EventArgs e)
        {
            this.Enabled = false;
            this.UseWaitCursor = true;
            DeviceDataLibrary.ExportDataUtils.ExportType exportType = DeviceDataLibrary.ExportDataUtils.ExportType.AbsorbanceSpectra;
            if (this.mnuTransformABS.Checked)
            {
                exportType = DeviceDataLibrary.ExportDataUtils.ExportType.AbsorbanceSpectra;
            }
            else if (this.mnuTransform1DA.Checked)
            {
                exportType = DeviceDataLibrary.ExportDataUtils.ExportType.FirstDerivativeAbsorbanceSpectra;
            }
            else if (this.mnuTransform2DA.Checked)
            {
                exportType = DeviceDataLibrary.ExportDataUtils.ExportType.SecondDerivativeAbsorbanceSpectra;
            }
            ImportMeasurementsAndTrainingSets(exportType);
            this.RenderSpectraGraph();
            this.picSpectraGraph.Invalidate();
            this.Enabled = true;
            this.UseWaitCursor = false;
        }

        /// <summary>
        /// The Focused test limits redraws to changes made by the user; selection changes set from
        /// code while the control has no focus do not redraw.
        /// </summary>
        private void lstStartWavelength_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (this.lstStartWavelength.Focused)
            {
                this.RenderSpectraGraph();
                this.picSpectraGraph.Invalidate();
            }
        }

        private void lstEndWavelength_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (this.lstEndWavelength.Focused)
            {
                this.RenderSpectraGraph();
                this.picSpectraGraph.Invalidate();
            }
        }

        /// <summary>
        /// Skipped while the form is disabled, as it is during the transform and import handlers,
        /// so row removals made then do not trigger applying the grid changes and redrawing.
        /// </summary>
        private void gridTrainingSet_RowsRemoved(object sender, DataGridViewRowsRemovedEventArgs e)
        {
            if (this.Enabled)
            {
                this.ApplyTrainingSetGridChanges();
                this.RenderSpectraGraph();
                this.picSpectraGraph.Invalidate();
            }
        }

        /// <summary>
        /// Returns the widest item text measured in the combo's font plus 10 pixels. An empty combo
        /// gives 10.
        /// </summary>
        private int DropDownWidth(ToolStripComboBox myCombo)
        {
            int width = 0;
            foreach (object item in myCombo.Items)
            {
                int itemWidth = TextRenderer.MeasureText(item.ToString(), myCombo.Font).Width;
                if (itemWidth > width)
                {
                    width = itemWidth;
                }
            }
            return (width + 10);
        }

        private void mnuFileImportTrainingset_Click(object sender, EventArgs e)
        {
        }

        private void mnuFileImportReferenceValues_Click(object sender, EventArgs e)
        {
        }

        #region Wavelength Hunt Panel

        private void ShowWavelengthHuntDialog()
        {
            splitWavelengthHunt.Visible = true;
            pnlWavelengthHunt.Visible = true;
            picSpectraGraph.Invalidate();
        }

        private void HideWavelengthHuntDialog()
        {
            pnlWavelengthHunt.Visible = false;
            splitWavelengthHunt.Visible = false;
            picSpectraGraph.Invalidate();
        }

        /// <summary>
        /// Replaces the reference value's spectra ranges by the runs of consecutive model wavelengths
        /// whose hunt R² reaches the row's minimum R², leaving out its excluded wavelengths.
        /// </summary>
        private void ApplyHuntResults(int referenceValue)
        {
            SpectraRangeRow row = currentModel.SpectraRangeRows[referenceValue];
            List<WavelengthHuntResults> hunt = currentModel.huntingResults[referenceValue];
            // Excluded wavelengths are stored in groups, and they are flattened into one list so
            // each hunt entry can be checked against it.
            List<float> excluded = row.ExcludedWavelengths.SelectMany(x => x).ToList();

            row.SpectraRanges.Clear();
            int runStart = -1;
            // The loop runs one step past the end. At i == hunt.Count the entry counts as
            // uncorrelated, which closes a run that reaches the last entry. For R² of 0.2, 0.8,
            // 0.9, 0.3, 0.85 with a minimum of 0.7, the runs are entries 1 to 2 and 4 to 4.
            for (int i = 0; i <= hunt.Count; i++)
            {
                bool correlated = i < hunt.Count && hunt[i].R2 >= row.WavelengthHuntMinimumR2 && !excluded.Contains(hunt[i].Pixel);
                if (correlated && runStart == -1)
                {
                    runStart = i;
                }
                else if (!correlated && runStart != -1)
                {
                    SpectraRange range = new SpectraRange(row);
                    // Pixel holds a wavelength value that is mapped to its position in
                    // ModelWavelengths. A value missing from that array gives -1 from
                    // Array.IndexOf.
                    range.FirstPixel = Array.IndexOf(currentModel.ModelWavelengths, hunt[runStart].Pixel);
                    range.LastPixel = Array.IndexOf(currentModel.ModelWavelengths, hunt[i - 1].Pixel);
                    row.SpectraRanges.Add(range);
                    runStart = -1;
                }
            }

            // With no positive R² there is nothing for the slider to choose from.
            trkMinimumR2.Enabled = hunt.Any(x => x.R2 > 0);
            lblMinimumR2Value.Text = row.WavelengthHuntMinimumR2.ToString("0.00");

            SyncModelSpectraGridWithModel();
            RenderSpectraGraph();
            picSpectraGraph.Invalidate();
        }

        private void cboHuntingReferenceValues_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Needs a selection, hunt results, and a spectra range row for this index before
            // anything is read.
            int index = cboHuntingReferenceValues.SelectedIndex;
            if (index == -1 || currentModel.huntingResults == null || index >= currentModel.SpectraRangeRows.Count)
                return;

            SpectraRangeRow row = currentModel.SpectraRangeRows[index];
            // The flag makes trkMinimumR2_ValueChanged ignore this value set from code, so the
            // stored R² is not rewritten and the ranges are not rebuilt just by switching
            // reference values.
            ignoreSuggestSpectraR2Change = true;
            trkMinimumR2.Enabled = currentModel.huntingResults[index].Any(x => x.R2 > 0);
            // The stored R² becomes a clamped trackbar position: 0.756 rounds to 76, and a value
            // past either end is clamped to Minimum or Maximum.
            trkMinimumR2.Value = Math.Max(trkMinimumR2.Minimum, Math.Min(trkMinimumR2.Maximum, (int)Math.Round(row.WavelengthHuntMinimumR2 * 100)));
            ignoreSuggestSpectraR2Change = false;

            lblMinimumR2Value.Text = row.WavelengthHuntMinimumR2.ToString("0.00");
            lblReferenceValueContent.Text = currentModel.KnownValueColumns[index].Title;
            txtExcludedWavelengths.Text = string.Join(", ", row.ExcludedWavelengths.SelectMany(x => x));
            gridModelSpectra.ClearSelection();
            // Highlights the model spectra grid row with the same index, when such a row exists.
            if (index < gridModelSpectra.Rows.Count)
                gridModelSpectra.Rows[index].Selected = true;
            picSpectraGraph.Invalidate();
        }

        private void trkMinimumR2_ValueChanged(object sender, EventArgs e)
        {
            int index = cboHuntingReferenceValues.SelectedIndex;
            if (ignoreSuggestSpectraR2Change || index == -1 || currentModel.huntingResults == null)
                return;

            // Trackbar positions are hundredths, so 65 gives 0.65. The value is written to
            // SelectedSuggestSpectraR2s only when that list reaches this index, always to the row,
            // and then the ranges are rebuilt from it.
            float minimumR2 = trkMinimumR2.Value / 100f;
            if (index < currentModel.SelectedSuggestSpectraR2s.Count)
                currentModel.SelectedSuggestSpectraR2s[index] = minimumR2;
            currentModel.SpectraRangeRows[index].WavelengthHuntMinimumR2 = minimumR2;
            ApplyHuntResults(index);
        }

        private void btnCancelSearch_Click(object sender, EventArgs e)
        {
            // Sets the static flag on SearchSpectra; the click only requests the stop, and the
            // running search decides when it ends.
            SearchSpectra.Cancel = true;
        }

        /// <summary>
        /// A search that was cancelled or failed puts the working tabs back.
        /// </summary>
        private void searchSpectraBackgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // A run that ends without an exception leaves the tabs as they are in this handler.
            if (e.Error == null)
                return;
            tcModel.TabPages.Remove(tpSearch);
            // Puts back the four working tabs, removed when the search began, opens the model
            // spectra tab and re-enables the controls.
            tcModel.TabPages.AddRange(new[] { tpTrainingSet, tpReferenceValues, tpModelSpectra, tpDeviceView });
            tcModel.SelectTab(tpModelSpectra);
            mnuToolbar.Enabled = true;
            tcModel.Enabled = true;
            picSpectraGraph.Enabled = true;
        }

        #endregion

        #region Model Analysis

        private void btnCancel_Click(object sender, EventArgs e)
        {
            // Sets the static cancel flag on NIPALSUtils; the click only requests the stop.
            NIPALSUtils.Cancel = true;
        }

        private void cboReferenceValues_SelectedIndexChanged(object sender, EventArgs e)
        {
            // A change of reference value runs the same path as a change of graph, so visibility,
            // the component list and the charts stay in step.
            cboGraph_SelectedIndexChanged(sender, e);
        }

        /// <summary>
        /// Shows the chosen analysis chart with its own controls and redraws the charts for the
        /// chosen reference value.
        /// </summary>
        private void cboGraph_SelectedIndexChanged(object sender, EventArgs e)
        {
            int graph = cboAnalysisGraph.SelectedIndex;
            int referenceValue = cboAnalysisReferenceValues.SelectedIndex;
            if (graph == -1)
                return;

            // The order follows cboAnalysisGraph's list.
            Chart[] charts = { chartRMSE, chartModelLinearity, chartPredictionError, chartExplainedVariance, chartRegressionCoefficients, chartRPD, chartScores, chartWavelengthInfluence };
            for (int i = 0; i < charts.Length; i++)
            {
                // Only the chart at the selected list position stays visible.
                charts[i].Visible = (i == graph);
            }
            // The component pickers and the max error slider are shown only with the scores chart,
            // and the principal component checkbox only with the regression coefficients chart.
            lblPCs.Visible = lstPC1.Visible = lstPC2.Visible = (charts[graph] == chartScores);
            lblMaxError.Visible = trkMaxError.Visible = (charts[graph] == chartScores);
            chkDrawPrincipleComponents.Visible = (charts[graph] == chartRegressionCoefficients);

            // With no reference value or no results yet, only chart visibility changes.
            if (referenceValue == -1 || results == null)
                return;

            // A userSelectedPCs value of -1 means no user choice, so the first result flagged
            // IsBest is used, as a one-based count. IsBest at index 2 gives 3 components.
            int bestPCs = userSelectedPCs[referenceValue];
            for (int i = 0; bestPCs == -1 && i < results[referenceValue].Length; i++)
            {
                if (results[referenceValue][i].IsBest)
                    bestPCs = i + 1;
            }

            // Filled with its handler detached, so the refill is not taken for the user's pick.
            lstPrincipleComponents.SelectedIndexChanged -= lstPrincipleComponents_SelectedIndexChanged;
            lstPrincipleComponents.Items.Clear();
            for (int i = 1; i <= results[referenceValue].Length; i++)
            {
                lstPrincipleComponents.Items.Add(i);
            }
            // If no result is flagged, bestPCs stays -1, and Math.Max(-1, 1) - 1 = 0 selects the
            // first entry.
            lstPrincipleComponents.SelectedIndex = Math.Max(bestPCs, 1) - 1;
            lstPrincipleComponents.SelectedIndexChanged += lstPrincipleComponents_SelectedIndexChanged;

            UpdateCharts(referenceValue);
            picSpectraGraph.Invalidate();
        }

        /// <summary>
        /// Percentage of the reference values' variance explained by the fit and by the
        /// cross-validation for each number of components.
        /// </summary>
        private void SetupExplainedVarianceGraph(float[] aRMSEC_PCs, float[] aRMSECV_PCs, float[] aCVPRESS, float[] aPRESS, int aSelectedPC)
        {
            chartExplainedVariance.Series.Clear();
            chartExplainedVariance.ChartAreas[0].AxisX.MajorGrid.Enabled = false;
            chartExplainedVariance.ChartAreas[0].AxisX.MinorGrid.Enabled = false;
            chartExplainedVariance.ChartAreas[0].AxisY.MajorGrid.Enabled = false;
            chartExplainedVariance.ChartAreas[0].AxisY.MinorGrid.Enabled = false;
            chartExplainedVariance.Legends[0].HeaderSeparator = LegendSeparatorStyle.DoubleLine;
            var userSelection = new Series("User Selection");
            var pressSeries = new Series("Prediction Explained Variance");
            var cvpressSeries = new Series("Cross Validation Explained Variance");
            pressSeries.ChartType = SeriesChartType.Line;
            pressSeries.Color = Color.FromArgb(196, Color.Blue);
            cvpressSeries.ChartType = SeriesChartType.Line;
            cvpressSeries.Color = Color.FromArgb(196, Color.Red);

            chartExplainedVariance.ChartAreas[0].AxisY.ScaleView.Zoomable = true;
            chartExplainedVariance.ChartAreas[0].AxisY.LabelStyle.Format = "##.##";
            chartExplainedVariance.ChartAreas[0].AxisX.ScaleView.Zoomable = true;
            chartExplainedVariance.ChartAreas[0].AxisX.LabelStyle.Format = "##.##";

            // PRESS and CVPRESS are mean squared errors, so they are compared with the variance of
            // the reference values.
            float[] referenceValues = results[cboAnalysisReferenceValues.SelectedIndex][aSelectedPC - 1].ReferenceValues;
            // Population variance, dividing by n. For values 1, 2 and 3 the mean is 2 and the
            // variance (1 + 0 + 1) / 3 ≈ 0.667.
            double variance = referenceValues.Select(x => Math.Pow(x - referenceValues.Average(), 2)).Average();
            for (var index = 0; index < aPRESS.Length; index++)
            {
                // The selection band has height 100 at every component. Only the selected point
                // gets a visible color later on, and the rest are made fully transparent.
                userSelection.Points.AddXY(index + 1, 100);
                // Explained variance is 100 × (1 − PRESS / variance), floored at 0. A PRESS of 0.5
                // against a variance of 2 gives 75%, and a PRESS above the variance gives 0
                // instead of a negative value.
                pressSeries.Points.AddXY(index + 1, Math.Max(0, 100 * (1 - aPRESS[index] / variance)));
                cvpressSeries.Points.AddXY(index + 1, Math.Max(0, 100 * (1 - aCVPRESS[index] / variance)));
            }

            // The x axis runs from 0.5 to n + 0.5, so the integer component numbers sit centred,
            // half a unit in from each edge.
            chartExplainedVariance.ChartAreas[0].AxisX.Minimum = 0.5;
            chartExplainedVariance.ChartAreas[0].AxisX.Maximum = aPRESS.Length + 0.5;
            chartExplainedVariance.ChartAreas[0].AxisX.IntervalOffset = 0.5;
            chartExplainedVariance.ChartAreas[0].AxisY.Minimum = 0;
            chartExplainedVariance.ChartAreas[0].AxisY.Maximum = 100;
            chartExplainedVariance.ChartAreas[0].AxisX.Title = "Principle Components";
            chartExplainedVariance.ChartAreas[0].AxisY.Title = "Explained Variance (%)";

            // Series[0] is the selection band and [1] and [2] the curves, as the common PC chart
            // mouse handlers expect.
            chartExplainedVariance.Series.Add(userSelection);
            chartExplainedVariance.Series.Add(pressSeries);
            chartExplainedVariance.Series.Add(cvpressSeries);
            chartExplainedVariance.Series[0].Color = Color.FromArgb(128, SystemColors.Highlight);

            // The selected component gets larger markers and two-decimal value labels in each
            // curve's color, and every other point gets small markers.
            for (var index = 0; index < aPRESS.Length; index++)
            {
                chartExplainedVariance.Series[1].Points[index].MarkerStyle = MarkerStyle.Circle;
                chartExplainedVariance.Series[2].Points[index].MarkerStyle = MarkerStyle.Circle;
                if (index == (aSelectedPC - 1))
                {
                    chartExplainedVariance.Series[1].Points[index].MarkerSize = 10;
                    chartExplainedVariance.Series[2].Points[index].MarkerSize = 10;
                    chartExplainedVariance.Series[0].Points[index].Color = Color.FromArgb(128, SystemColors.Highlight);
                    chartExplainedVariance.Series[1].Points[index].Label = chartExplainedVariance.Series[1].Points[index].YValues[0].ToString("F2");
                    chartExplainedVariance.Series[1].Points[index].LabelForeColor = chartExplainedVariance.Series[1].Color;
                    chartExplainedVariance.Series[2].Points[index].Label = chartExplainedVariance.Series[2].Points[index].YValues[0].ToString("F2");
                    chartExplainedVariance.Series[2].Points[index].LabelForeColor = chartExplainedVariance.Series[2].Color;
                }
                else
                {
                    chartExplainedVariance.Series[0].Points[index].Color = Color.FromArgb(0, SystemColors.Highlight);
                    chartExplainedVariance.Series[1].Points[index].MarkerSize = 5;
                    chartExplainedVariance.Series[2].Points[index].MarkerSize = 5;
                }
            }
        }

        /// <summary>
        /// Subtracts element by element, changing aFrom in place.
        /// </summary>
        private void SubtractOneArrayFromAnother(double[] aFrom, double[] aSubtract)
        {
            // Walks the length of aFrom, so aSubtract must be at least that long.
            for (int i = 0; i < aFrom.Length; i++)
            {
                aFrom[i] -= aSubtract[i];
            }
        }

        private void mnuCopyReCoData_Click(object sender, EventArgs e)
        {
            string strCSV = "Wavelength, Regression Coefficient\r\n";
            // Points are plotted by index; the custom label of each index holds its wavelength.
            for (int ii = 0; ii < chartRegressionCoefficients.Series[0].Points.Count; ii++)
            {
                // Needs one custom label per point, in the same order, since both are read at
                // index ii.
                strCSV += chartRegressionCoefficients.ChartAreas[0].AxisX.CustomLabels[ii].Text + "," +
                          chartRegressionCoefficients.Series[0].Points[ii].YValues[0] + "\r\n";
            }
            Clipboard.SetText(strCSV);
        }

        private void copyPCsToClipboard_Click(object sender, EventArgs e)
        {
            // The menu is shared by the PC charts; Series[1] and Series[2] are their two curves.
            Chart chart = (Chart)copyPCData.SourceControl;
            string strCSV = "Principle Components, " + chart.Series[1].Name + ", " + chart.Series[2].Name + "\r\n";
            for (int ii = 0; ii < chart.Series[1].Points.Count; ii++)
            {
                strCSV += chart.Series[1].Points[ii].XValue + "," + chart.Series[1].Points[ii].YValues[0] + "," + chart.Series[2].Points[ii].YValues[0] + "\r\n";
            }
            Clipboard.SetText(strCSV);
        }

        private void menuCopyPredictionErrorToClipboard_Click(object sender, EventArgs e)
        {
            string strCSV = "Specimen #, Title, Reference Value, Prediction, Cross Validation Prediction\r\n";
            // Rows follow the length of the stored reference value array. IDs and titles come from
            // the first component's result for the selected reference value and are quoted, so
            // commas inside them do not split fields.
            for (int ii = 0; ii < PredictionErrorGraphReferenceValues.Length; ii++)
            {
                strCSV += "\" " + results[cboAnalysisReferenceValues.SelectedIndex][0].SpecimenIDs[ii] + "\",\" " +
                          results[cboAnalysisReferenceValues.SelectedIndex][0].SpecimenTitles[ii] + "\"," +
                          PredictionErrorGraphReferenceValues[ii] + "," + PredictionErrorGraphPredictionValues[ii] + "," +
                          PredictionErrorGraphCVPredictionValues[ii] + "\r\n";
            }
            Clipboard.SetText(strCSV);
        }

        #endregion

        #region Spectra Graph

        private void graphRedrawOnDelay_Tick(object sender, EventArgs e)
        {
            // The timer is switched off before redrawing, so it fires once each time it is
            // enabled, and a burst of changes costs only one redraw.
            graphRedrawOnDelay.Enabled = false;
            RenderSpectraGraph();
            picSpectraGraph.Invalidate();
        }

        private void mnuResetView_Click(object sender, EventArgs e)
        {
            ResetSpectraGraphView();
        }

        #endregion

        protected override void Dispose(bool disposing)
        {
            // The designer's components container is disposed only on an explicit Dispose call,
            // not when running from the finalizer.
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
