/*
 * Handles the main form's menu, tab and chart events, and runs the background jobs for wavelength
 * hunting and model building. The training-set import collects choices from dialogs and the
 * transform menu, passes them to currentModel, then refreshes the UI. Both DoWork methods do the
 * heavy computation on the worker thread and make every control change through synchronous Invoke
 * calls; when they finish they swap the progress tab back for the normal tab pages. The build
 * worker stores its output in the shared results field. UpdateCharts reads that field by reference
 * value and principal-component count to fill the analysis charts, and a user's PC choice takes
 * priority over the IsBest flag.
 */
namespace ModelBuilder
{
    using System;
    using System.IO;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Data;
    using System.Drawing;
    using System.Linq;
    using System.Windows.Forms;
    using Microsoft.Win32;
    using System.Windows.Forms.DataVisualization.Charting;
    using ModelBuilder.Data;
    using ModelBuilder.Controls;
    using static ModelBuilder.Utils.MathUtils;
    using System.Deployment.Application;
    using ModelBuilder.Utils;
    using static ModelBuilder.Utils.NIPALSUtils;

    public partial class MainForm : System.Windows.Forms.Form
    {
        #region ---- menu event handlers ---- 

        #region Import
       
        /// <summary>
        /// Nothing happens unless the open dialog returns OK. The overwrite and auto-increment
        /// questions are asked only when the grid holds more than one row; otherwise both flags
        /// stay false.
        /// </summary>
        private void mnuSetupTrainingSetupImport_Click(object sender, EventArgs e)
        {
            if (importTrainingSetDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // Each Retry checks the lock again, so this loop ends only when the file is free
                // or the user cancels the import.
                while (FileUtils.IsFileLocked(new FileInfo(importTrainingSetDialog.FileName)))
                {
                    if (MessageBox.Show("The specified file is currently locked by another app or process.", "Error importing training set", MessageBoxButtons.RetryCancel) == DialogResult.Cancel)
                    {
                        return;
                    }
                }

                bool wantDelete = false;
                bool wantAutoInc = false;
                // Stays 0 unless the user picks auto-increment; it is the base value handed to
                // ImportTrainingSet. For cells "3", "17" and "abc" it ends at 17.
                int nextTrainingSetSpecimenNumber = 0;

                if (gridTrainingSet.Rows.Count > 1)
                {
                    wantDelete = MessageBox.Show("Would you like to overwrite the existing training set?", this.Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.Yes;

                    if (!wantDelete)
                    {
                        wantAutoInc = MessageBox.Show("Would you like to increment specimen numbers automatically?", this.Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.Yes;

                        if (wantAutoInc)
                        {

                            //find the next specimen number
                            foreach (DataGridViewRow dr in gridTrainingSet.Rows)
                            {
                                // A cell that is not a string, is null or does not parse throws
                                // here; the exception is swallowed and that row is skipped.
                                try
                                {
                                    if (int.Parse((string)dr.Cells[SPECIMEN_NO].Value) > nextTrainingSetSpecimenNumber)
                                    {
                                        nextTrainingSetSpecimenNumber = int.Parse((string)dr.Cells[SPECIMEN_NO].Value);
                                    }
                                }
                                catch (Exception) { }
                            }

                        }
                    }
                }

                bool deleteEmptyRecords = false;

                // The file's empty records are counted before the import, so the user can choose
                // whether to exclude them.
                int emptyRecordsFound = currentModel.GetEmptyTrainingSetRowCount(importTrainingSetDialog.FileName);
                if (emptyRecordsFound > 0)
                {
                    deleteEmptyRecords = MessageBox.Show(emptyRecordsFound + " empty records were found in this training set.  Would you like to exclude these empty records?", this.Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.Yes;
                }

                // Maps the checked transform menu item to codes 0, 1 or 2. Because the checks run
                // in order, ABS wins if several items are checked, and the code stays 0 if none
                // is.
                int transformOption = 0;
                if (mnuTransformABS.Checked)
                {
                    transformOption = 0;
                }
                else if (mnuTransform1DA.Checked)
                {
                    transformOption = 1;
                }
                else if (mnuTransform2DA.Checked)
                {
                    transformOption = 2;
                }

                // The auto-increment choice reaches the model only through
                // nextTrainingSetSpecimenNumber, which is still 0 when the user chose to
                // overwrite.
                currentModel.ImportTrainingSet(importTrainingSetDialog.FileName, wantDelete, deleteEmptyRecords, transformOption, nextTrainingSetSpecimenNumber);

                UpdateUIWithModel();

                // Moves to the training set tab, so the imported rows are in view.
                tcModel.SelectedTab = tpTrainingSet;

            }
        }
        
        #endregion
        #endregion

        #region ---- click event handlers ---- 

        #region selected_index_changed

        /// <summary>
        /// The tab control is disabled and a wait cursor shown while the menus are swapped. The
        /// context menu matching the new tab becomes visible, and any tab not listed here shows
        /// none. Then cleanup runs for the tab being left.
        /// </summary>
        private void tcModel_SelectedIndexChanged(object sender, EventArgs e)
        {
            this.Cursor = Cursors.WaitCursor;
            tcModel.Enabled = false;
            this.UseWaitCursor = true;
            
            // Pumping messages here lets the wait cursor and the disabled state paint before the
            // work below runs.
            Application.DoEvents();

            mnuTrainingSetMenu.Visible = false;
            mnuModelSpectra.Visible = false;
            mnuReferenceValueMenu.Visible = false;
            mnuDeviceViewMenu.Visible = false;

            if (tcModel.SelectedTab == tpReferenceValues)
            {
                mnuReferenceValueMenu.Visible = true;
            }
            else if (tcModel.SelectedTab == tpTrainingSet)
            {
                mnuTrainingSetMenu.Visible = true;
            }
            else if (tcModel.SelectedTab == tpModelSpectra)
            {
                mnuModelSpectra.Visible = true;
            }
            else if (tcModel.SelectedTab == tpDeviceView)
            {
                mnuDeviceViewMenu.Visible = true;
            }
            
            Application.DoEvents();
            picSpectraGraph.Invalidate();
            
            // Uses previousTabPage so the cleanup matches the tab that was left. When leaving
            // reference values, the grid edits are pushed into the model first, and only then is
            // the model spectra grid synced from that updated model.
            if (previousTabPage == tpReferenceValues)
            {
                ApplyReferenceValueGridChanges();
                SyncModelSpectraGridWithModel();
            }
            else if (previousTabPage == tpModelSpectra)
            {
                HideWavelengthHuntDialog();
            }

            // This must stay after the checks above; if it came first they would see the new tab
            // instead of the one being left.
            previousTabPage = tcModel.SelectedTab;

            tcModel.Enabled = true;
            this.UseWaitCursor = false;
            this.Cursor = Cursors.Default;
            Application.DoEvents();
        }

        #endregion

        #endregion

        #region ---- chart event handlers ---- 

        #region MouseMove

        /// <summary>
        /// MouseMove can fire repeatedly at the same point, so an unchanged position returns early
        /// and the tooltip is not rebuilt.
        /// </summary>
        private void chart_MouseMove(object sender, MouseEventArgs e)
        {
            var pos = e.Location;
            if (prevPosition.HasValue && pos == prevPosition.Value)
                return;
            // Clearing before the hit test makes the tooltip vanish once the pointer leaves every
            // data point.
            tooltip.RemoveAll();
            prevPosition = pos;
            // Only data points are hit-tested. The tooltip shows the point's axis label and its
            // first Y value formatted with "#.####", so 12.345678 appears as 12.3457. It sits 25
            // pixels right of and above the pointer.
            var results = ((Chart)sender).HitTest(pos.X, pos.Y, false,
                                            ChartElementType.DataPoint);
            foreach (var result in results)
            {

                if (result.ChartElementType == ChartElementType.DataPoint)
                {
                    var prop = result.Object as System.Windows.Forms.DataVisualization.Charting.DataPoint;

                    if (prop != null)
                    {
                        var pointXPixel = result.ChartArea.AxisY.ValueToPixelPosition(prop.YValues[0]);

                        tooltip.Show(prop.AxisLabel + "\r\n" + prop.YValues[0].ToString("#.####"), (Chart)sender,
                            pos.X + 25, pos.Y - 25);
                    }

                }
            }
        }


        #endregion

        #region Load

        /// <summary>
        /// Sets the save filter and, if the app was started with activation data, loads the first
        /// argument as a file path. After that it builds the colour tables from bitmaps, removes
        /// leftover temp folders and wires the handlers.
        /// </summary>
        private void Form1_Load(object sender, EventArgs e)
        {
            saveModelDialog.Filter = "F-751 Model Builder Files (*.modelBuilder) | *.modelBuilder";

            if (AppDomain.CurrentDomain.SetupInformation.ActivationArguments != null  && AppDomain.CurrentDomain.SetupInformation.ActivationArguments.ActivationData != null)
            {
                string[] arguments = AppDomain.CurrentDomain.SetupInformation.ActivationArguments.ActivationData;

                // The first argument is read as a URI and its LocalPath is used. The file is
                // loaded only if it exists and its extension matches .modelbuilder in any letter
                // case.
                if (arguments.Length > 0 )
                {
                    Uri url = new Uri(arguments[0]);
                    string filePath = url.LocalPath;

                    if (File.Exists(filePath) && (Path.GetExtension(filePath).ToLower().Equals(".modelbuilder", StringComparison.InvariantCultureIgnoreCase)))
                    {
                        // The form is disabled with a wait cursor while LoadFilePath runs, and
                        // restored after it returns.
                        this.Enabled = false;
                        this.Cursor = Cursors.WaitCursor;
                        LoadFilePath(filePath);
                        this.Cursor = Cursors.Default;
                        this.Enabled = true;
                    }

                }
            }
            else
            {
                // Runs only when there is no activation data: the spectra graph is drawn empty at
                // zoom 1 with its view at the origin. When activation data exists but holds no
                // arguments, neither branch draws it.
                RenderSpectraGraph();
                picSpectraGraph.Zoom = 1.0;
                picSpectraGraph.currentY = 0;
                picSpectraGraph.currentX = 0;
            }

            // Each colour table copies pixel row 1 of its bitmap, one colour per pixel column, so
            // a table's length equals the bitmap's width. The bitmap needs at least two rows.
            Bitmap b = Properties.Resources.blazeImage;

            blaze = new Color[b.Width];
            for (int i = 0; i < b.Width; i++)
            {
                blaze[i] = b.GetPixel(i, 1);
            }

            Bitmap b2 = Properties.Resources.gradient1;

            blaze2 = new Color[b2.Width];
            for (int i = 0; i < b2.Width; i++)
            {
                blaze2[i] = b2.GetPixel(i, 1);
            }

            Bitmap b3 = Properties.Resources.blaze_proportional;

            blaze3 = new Color[b3.Width];
            for (int i = 0; i < b3.Width; i++)
            {
                blaze3[i] = b3.GetPixel(i, 1);
            }

            //remove temp folders
            string[] toDeleteDirs = Directory.GetDirectories(AppDomain.CurrentDomain.BaseDirectory, "TEMP_*");
            // Deletes every TEMP_* directory under the application base directory, with its
            // contents. A failed delete is ignored so that one locked folder does not stop
            // startup.
            foreach (string d in toDeleteDirs)
            {
                try
                {
                    Directory.Delete(d, true);
                }
                catch (Exception x) { }
            }

            // These handlers are attached at the end of load, so ValueChanged events raised
            // earlier during start-up never reach trkMaxError_ValueChanged.
            trkMaxError.ValueChanged += new EventHandler(trkMaxError_ValueChanged);
            saveModelDialog.FileOk += new System.ComponentModel.CancelEventHandler(saveModelDialog_FileOk);
        }

        #endregion

        #region ValueChanged

        /// <summary>
        /// Redraws the scores graph from the four arrays that UpdateCharts last filled, using the
        /// overload that takes no PC count.
        /// </summary>
        void trkMaxError_ValueChanged(object sender, EventArgs e)
        {
            SetupScoresGraph(RMSEC, RMSECV, CVPRESS, PRESS);
        }

        #endregion

        #endregion
        
        #region ---- key press event handlers ---- 
        
        #region KeyUp

        private void picSpectraGraph_KeyUp(object sender, KeyEventArgs e)
        {
            // Sets the graph's cursor back to SizeAll whenever a key is released.
            picSpectraGraph.Cursor = Cursors.SizeAll;
        }
            
        #endregion

        #endregion


        #region Chart Updating Functions 

        #region UpdateCharts

        /// <summary>
        /// A value of -1 means no reference value is selected, and nothing is redrawn.
        /// </summary>
        private void UpdateCharts(int aReferenceValue)
        {
            if (aReferenceValue == -1)
                return;

            // Each array gets one slot per result for this reference value. The loop below writes
            // slot i-1 for PC count i, so result entry i-1 must belong to i PCs. For example, five
            // results with PCs 1 to 5 fill slots 0 to 4.
            RMSEC = new float[results[aReferenceValue].Count()];
            RMSECV = new float[results[aReferenceValue].Count()];
            CVPRESS = new float[results[aReferenceValue].Count()];
            PRESS = new float[results[aReferenceValue].Count()];

            int bestPCs = -1;
            
            //within a reference value, loop through all possibly pc's and get everything up to date
            for (int i = 1; i <= results[aReferenceValue].Max(x => x.PrincipleComponents); i++)
            {
                // If several entries are flagged IsBest, the last one wins.
                if (results[aReferenceValue][i - 1].IsBest)
                {
                    bestPCs = i;
                }

                RMSEC[i - 1] = (float)results[aReferenceValue][i - 1].RMSEC;
                RMSECV[i - 1] = (float)results[aReferenceValue][i - 1].RMSECV;
                CVPRESS[i - 1] = (float)results[aReferenceValue][i - 1].CVPRESS;
                PRESS[i - 1] = (float)results[aReferenceValue][i - 1].PRESS;
            }

            // A user's PC choice other than -1 overrides the IsBest pick.
            if (userSelectedPCs[aReferenceValue] != -1)
                bestPCs = userSelectedPCs[aReferenceValue];

            // bestPCs is a 1-based PC count and bestPCs-1 picks the result entry. A value of 0 is
            // raised to 1 so that index stays at 0.
            if (bestPCs == 0)
                bestPCs = 1;

            SetupExplainedVarianceGraph(RMSEC, RMSECV, CVPRESS, PRESS, bestPCs);
            SetupRootMeanSquareErrorGraph(RMSEC, RMSECV, bestPCs, CVPRESS, PRESS);
            SetupModelLinearityGraph(RMSEC, RMSECV, bestPCs, CVPRESS, PRESS);
            // The prediction, regression and influence graphs use only the chosen PC count's
            // entry. The variance, error, linearity, RPD and scores graphs receive the whole
            // arrays along with that count.
            SetupPredictionErrorGraph(results[aReferenceValue][bestPCs - 1].PredictedValues, results[aReferenceValue][bestPCs - 1].CVPredictedValues, results[aReferenceValue][bestPCs - 1].ReferenceValues);
            SetupRPDGraph(RMSEC, RMSECV, bestPCs, CVPRESS, PRESS);
            SetupScoresGraph(RMSEC, RMSECV, bestPCs, CVPRESS, PRESS);
            SetupRegressionCoefficientsGraph(results[aReferenceValue][bestPCs - 1].Wavelengths, results[aReferenceValue][bestPCs - 1].RegressionCoefficients.ToArray(), results[aReferenceValue][bestPCs - 1].PrincipleComponentRegressionCoefficients);
            SetupWavelengthInfluenceGraph(results[aReferenceValue][bestPCs - 1].Wavelengths, results[aReferenceValue][bestPCs - 1].RegressionCoefficientWeights);
        }

        #endregion

        #endregion

        #region Model Searching Methods

        #region Background Worker DoWork

        
        /// <summary>
        /// Runs on the worker thread. Invoke waits for the UI thread, so the progress bar is reset
        /// and the hunt dialog hidden before WavelengthHunt starts. Everything after the hunt runs
        /// inside one Invoke on the UI thread.
        /// </summary>
        private void searchSpectraBackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            this.Invoke(new MethodInvoker(() => {
                pbSearchProgress.Value = 0;
                HideWavelengthHuntDialog();
            }));

            currentModel.huntingResults = SearchSpectra.WavelengthHunt(currentModel);

            this.Invoke(new MethodInvoker(() =>
            {
                // Each control is invalidated and refreshed right away, so "Search Complete!" and
                // the disabled cancel button are painted before the pause below.
                lblSearchStatus.Text = "Search Complete!";
                this.btnCancelSearch.Enabled = false;
                pbSearchProgress.Invalidate();
                pbSearchProgress.Refresh();
                btnCancelSearch.Invalidate();
                btnCancelSearch.Refresh();
                lblSearchStatus.Invalidate();
                lblSearchStatus.Refresh();
                tpSearch.Invalidate();
                tpSearch.Refresh();

                // 25 rounds of 50 ms keep the finished state on screen for about 1.25 seconds. The
                // UI thread sleeps between the message pumps.
                for (int i = 0; i < 25; i++)
                {
                    Application.DoEvents();
                    System.Threading.Thread.Sleep(50);
                }

                // The search tab is swapped for the normal tabs; the order of the Add calls sets
                // their left-to-right order.
                this.tcModel.TabPages.Remove(tpSearch);
                this.tcModel.TabPages.Add(tpTrainingSet);
                this.tcModel.TabPages.Add(tpReferenceValues);
                this.tcModel.TabPages.Add(tpModelSpectra);
                this.tcModel.TabPages.Add(tpDeviceView);

                gridModelSpectra.ClearSelection();
                this.tcModel.SelectTab(tpModelSpectra);

                for (int i = 0; i < 25; i++)
                {
                    Application.DoEvents();
                    System.Threading.Thread.Sleep(10);
                }

                // The model spectra grid is synced only after its tab is selected and the messages
                // have been pumped.
                SyncModelSpectraGridWithModel();

                cboHuntingReferenceValues.Items.Clear();

                foreach (KnownValueColumn r in currentModel.KnownValueColumns)
                {
                    cboHuntingReferenceValues.Items.Add(r.Title);
                }

                //select defaults and display the hunt buttons overlay
                for (int i = 0; i < currentModel.KnownValueColumns.Count; i++)
                {
                    //minimum r2 is noise
                    currentModel.SpectraRangeRows[i].WavelengthHuntMinimumR2 =0.15f;

                    // SpectraRangeRows is indexed alongside KnownValueColumns. Each row's minimum
                    // R2 is set to 0.15 just before ApplyHuntResults uses the hunt results for
                    // that index.
                    ApplyHuntResults(i);
                }

                //calculate default suggested R2s from the hunt results
                currentModel.DefaultSuggestSpectraR2s.Clear();
                // Both lists are rebuilt with one entry per hunting result, kept in step with each
                // other.
                currentModel.SelectedSuggestSpectraR2s.Clear();
                for (int i = 0; i < currentModel.huntingResults.Length; i++)
                {
                    double min = 0.0, max = 0.0, diff = 0.0, selected = 0.0;

                    try
                    {
                        // The minimum covers only positive R2 values and the maximum covers all of
                        // them. The suggestion is min + 75% of the range: for R2 from 0.2 to 0.6
                        // it is 0.2 + 0.75 × 0.4 = 0.5. If there is no positive R2, Min throws and
                        // every value falls back to 0.0.
                        min = currentModel.huntingResults[i].Where(o => o.R2 > 0).Min(r => r.R2);
                        max = currentModel.huntingResults[i].Max(r => r.R2);


                        diff = max - min;

                        selected = diff * 0.75 + min;

                    }
                    catch (Exception x) {
                        min = 0.0;
                        max = 0.0;
                        diff = 0.0;
                        selected = 0.0;
                    }

                    currentModel.DefaultSuggestSpectraR2s.Add(selected);
                    // Each reference value starts with -1 here, next to its default suggestion.
                    currentModel.SelectedSuggestSpectraR2s.Add(-1);
                }
               
                cboHuntingReferenceValues.SelectedIndex = 0;

                // Enabled is read after ApplyHuntResults and the combo selection, so the warning
                // reflects the state those steps left.
                if (!trkMinimumR2.Enabled)
                {
                    MessageBox.Show("ModelBuilder was unable to find a linear correlation between the spectra and your reference values.", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }

                try
                {
                    // The slider works in hundredths, so a suggestion of 0.5 sets it to 50. If the
                    // value is outside the slider's range or the list is empty, the exception is
                    // swallowed and the slider keeps its value.
                    trkMinimumR2.Value = (int)((currentModel.DefaultSuggestSpectraR2s[0]) * 100);
                }
                catch { }


                // The first grid row is selected before the graph is rendered and the hunt dialog
                // opened on top of it.
                gridModelSpectra.Rows[0].Selected = true;

                RenderSpectraGraph();
                ShowWavelengthHuntDialog();

                for (int i = 0; i < 25; i++)
                {
                    Application.DoEvents();
                    System.Threading.Thread.Sleep(10);
                }

                // enable the controls
                mnuToolbar.Enabled = true;
                // The controls are enabled again only after the tabs, grid, graph and dialog are
                // in place.
                tcModel.Enabled = true;
                picSpectraGraph.Enabled = true;
            }));
            

        }

        /// <summary>
        /// The whole body sits in a try block. Control.Invoke rethrows exceptions from its delegate
        /// on this thread, so a failure in BuildModel or in the UI update below ends up in the
        /// catch.
        /// </summary>
        private void buildProcessBackgroundWorker_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {

            
            try
            {
                this.Invoke(new MethodInvoker(() =>
                {
                    buildProgress.Value = 0;
                }));

                // The shared results field is replaced here; UpdateCharts reads it later.
                results = BuildModel();

                int spectraIndex = 0;

                bool hasGoodFit = false;

                //within a reference value, loop through all possibly pc's and check the fit
                for (int i = 1; i <= results[spectraIndex].Max(x => x.PrincipleComponents); i++)
                {
                    if (!hasGoodFit)
                    {
                        hasGoodFit = results[spectraIndex][i - 1].CVGoodnessOfFit > 0.50;
                    }
                }

                this.Invoke(new MethodInvoker(() =>
                {
                    lblBuildStatus.Text = "Model Built Successfully!";
                    buildProgress.Invalidate();
                    buildProgress.Refresh();
                    btnCancel.Invalidate();
                    btnCancel.Refresh();
                    lblBuildStatus.Invalidate();
                    lblBuildStatus.Refresh();
                    tpBuild.Invalidate();
                    tpBuild.Refresh();

                    for (int i = 0; i < 25; i++)
                    {
                        Application.DoEvents();
                        System.Threading.Thread.Sleep(50);
                    }

                    // Setting a ComboBox to its current index raises no SelectedIndexChanged
                    // event. When the index is already 0 the handler is called directly; otherwise
                    // setting it to 0 raises the event. Either way the analysis is redrawn.
                    if (cboAnalysisReferenceValues.SelectedIndex == 0)
                    {
                        cboReferenceValues_SelectedIndexChanged(null, null);
                    }
                    else
                    {
                        cboAnalysisReferenceValues.SelectedIndex = 0;
                    }

                    if (cboAnalysisGraph.SelectedIndex == 0)
                    {
                        cboGraph_SelectedIndexChanged(null, null);
                    }
                    else
                    {
                        this.cboAnalysisGraph.SelectedIndex = 0;
                    }
                    
                    // The build tab is replaced by the normal tabs plus model analysis, which is
                    // then selected.
                    this.tcModel.TabPages.Remove(tpBuild);
                    Application.DoEvents();
                    this.tcModel.TabPages.Add(tpTrainingSet);
                    this.tcModel.TabPages.Add(tpReferenceValues);
                    this.tcModel.TabPages.Add(tpModelSpectra);
                    this.tcModel.TabPages.Add(tpDeviceView);
                    this.tcModel.TabPages.Add(tpModelAnalysis);
                    this.tcModel.SelectTab(tpModelAnalysis);

                    // The repeated DoEvents and Refresh calls let the new tab layout paint before
                    // a warning box can block the UI thread.
                    Application.DoEvents();
                    Application.DoEvents();

                    tcModel.Refresh();

                    Application.DoEvents();
                    Application.DoEvents();

                    // The poor-fit warning comes only after the analysis tab is in view.
                    if (!hasGoodFit)
                    {
                        MessageBox.Show("None of the variations of this model have a cross validation prediciton R² (Goodness of Fit) over 0.50.  This indicates the model is not usable.", "This model appears to be invalid", MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
                    }

                    // enable the controls
                    btnCancel.Enabled = false;
                    this.UseWaitCursor = false;
                    mnuToolbar.Enabled = true;
                    tcModel.Enabled = true;
                    picSpectraGraph.Enabled = true;
                }));
                
            }
            catch (Exception x)
            {
                // This recovery runs on the UI thread. It restores the normal tabs, leaves model
                // analysis out (removing it if present), selects the training set and re-enables
                // the controls.
                MethodInvoker buildErrored = new MethodInvoker(() =>
                {
                    this.tcModel.TabPages.Remove(tpBuild);
                    Application.DoEvents();
                    this.tcModel.TabPages.Add(tpTrainingSet);
                    this.tcModel.TabPages.Add(tpReferenceValues);
                    this.tcModel.TabPages.Add(tpModelSpectra);
                    this.tcModel.TabPages.Add(tpDeviceView);

                    if (this.tcModel.TabPages.Contains(tpModelAnalysis)) {
                        tcModel.TabPages.Remove(tpModelAnalysis);
                    }

                    this.tcModel.SelectTab(tpTrainingSet);

                    Application.DoEvents();
                    Application.DoEvents();

                    tcModel.Refresh();

                    Application.DoEvents();
                    Application.DoEvents();

                    // enable the controls
                    btnCancel.Enabled = false;
                    this.UseWaitCursor = false;
                    mnuToolbar.Enabled = true;
                    tcModel.Enabled = true;
                    picSpectraGraph.Enabled = true;
                });
                this.Invoke(buildErrored);
                
                // Invoke has finished by this point, so the error box appears only after the tabs
                // are restored.
                MessageBox.Show("Fatal error building model.\n\nError: "+ x.Message, "Model Builder", MessageBoxButtons.OK);
            }

        }

        #endregion
     
        #region SetupRegressionCoefficientsGraph
        /// <summary>
        /// X positions are point indexes 0 to n-1, each with a custom label spanning [i, i+1) that
        /// shows its wavelength. The blue line draws aValues, and one line per PC is drawn from
        /// aPrincipleComponentReCos.
        /// </summary>
        private void SetupRegressionCoefficientsGraph(float[] aWavelengths, double[] aValues, List<double[]> aPrincipleComponentReCos)
        {
            chartRegressionCoefficients.Series.Clear();
            chartRegressionCoefficients.Titles.Clear();
            chartRegressionCoefficients.ChartAreas[0].AxisX.MajorGrid.Enabled = false;
            chartRegressionCoefficients.ChartAreas[0].AxisX.MinorGrid.Enabled = false;
            chartRegressionCoefficients.ChartAreas[0].AxisY.MajorGrid.Enabled = false;
            chartRegressionCoefficients.ChartAreas[0].AxisY.MinorGrid.Enabled = false;
            
            chartRegressionCoefficients.ChartAreas[0].AxisY.ScaleView.Zoomable = true;
            chartRegressionCoefficients.ChartAreas[0].AxisY.LabelStyle.Format = "##.##";

            chartRegressionCoefficients.ChartAreas[0].AxisX.ScaleView.Zoomable = true;
            chartRegressionCoefficients.ChartAreas[0].AxisX.LabelStyle.Format = "##.##";

            Series runningTotal = new Series("Regression Coefficients");
            runningTotal.ChartType = SeriesChartType.Line;
            runningTotal.Color = Color.FromArgb(255, Color.Blue);
            runningTotal.MarkerStyle = MarkerStyle.Circle;
            runningTotal.MarkerSize = 3;
            runningTotal.BorderWidth = 3;
            runningTotal.MarkerColor = System.Drawing.Color.Blue;

            Series barPlaceHolder = new Series("Bars");
            barPlaceHolder.IsVisibleInLegend = false;
            barPlaceHolder.Color = Color.FromArgb(64, Color.Silver);

            chartRegressionCoefficients.Series.Add(runningTotal);
            
            //list of PCs
            List<Series> PCs = new List<Series>();

            // A series is built for every PC, but it is added to the chart only when
            // chkDrawPrincipleComponents is checked; its points are filled either way.
            for (int i = 0; i < aPrincipleComponentReCos.Count; i++)
            {
                float thisPC = (float) (i + 1);

                Series thisPCSeries = new Series("PC " + thisPC);
                thisPCSeries.ChartType = SeriesChartType.Line;
                thisPCSeries.MarkerStyle = MarkerStyle.Circle;
                
                // Later PCs get a lower proportion, reaching 0 at PC 12 and beyond. PC 1 gives 1 -
                // 1/12 ≈ 0.917 and alpha 255 - 29 = 226, PC 6 gives 0.5 and alpha 239, and PC 12
                // gives alpha 255.
                float proportion = 1.0f - (float) Math.Max(Math.Min(thisPC / 12f, 1f), 0.01f);
                thisPCSeries.Color = Color.FromArgb(255 - (int) (32f * proportion), getColorForBrightness3(proportion));
                thisPCSeries.BorderWidth = 2;
                thisPCSeries.MarkerSize = 2;

                PCs.Add(thisPCSeries);

                if (chkDrawPrincipleComponents.Checked)
                {
                    chartRegressionCoefficients.Series.Add(thisPCSeries);
                }
            }

            chartRegressionCoefficients.ChartAreas[0].AxisX.CustomLabels.Clear();
            // Every PC array and aWavelengths must have at least aValues.Length entries, since the
            // same index i reads all of them.
            for (int i = 0; i < aValues.Length; i++)
            {
                for (int pc = 0; pc < PCs.Count; pc++)
                {
                    PCs[pc].Points.AddXY(i, aPrincipleComponentReCos[pc][i]);
                }

                runningTotal.Points.AddXY(i, aValues[i]);
                barPlaceHolder.Points.AddXY(aWavelengths[i], aValues[i]);
                barPlaceHolder.Points.AddXY(i, aValues[i]);
                chartRegressionCoefficients.ChartAreas[0].AxisX.CustomLabels.Add((double) i, (double) (i + 1), (aWavelengths[i]).ToString());
            }

            chartRegressionCoefficients.ChartAreas[0].AxisX.Title = "Wavelength";
            chartRegressionCoefficients.ChartAreas[0].AxisY.Title = "Regression Coefficient Value";
            // The X axis runs from -1 to the wavelength count, which leaves one empty unit on each
            // side of the n points.
            chartRegressionCoefficients.ChartAreas[0].AxisX.Minimum = -1;
            chartRegressionCoefficients.ChartAreas[0].AxisX.Maximum = aWavelengths.Count();
            // The Y bounds come from aValues alone; the PC series play no part in them.
            chartRegressionCoefficients.ChartAreas[0].AxisY.Minimum = aValues.Min();
            chartRegressionCoefficients.ChartAreas[0].AxisY.Maximum = aValues.Max();
            chartRegressionCoefficients.ChartAreas[0].AxisX.LabelStyle.Enabled = false;
            chartRegressionCoefficients.ChartAreas[0].AxisX.LabelStyle.Format = "#.## nm";
        }
        #endregion

        #endregion
    }
}
