/*
 * Runs the main form's file, build, export, zoom, screen-element and help commands. Saving pulls
 * pending UI edits into currentModel and compiles the model's plugin code. It writes a binary
 * summary of the build results to a temporary file with ExportV3, passes both to
 * F750ModelFileData.Save, then deletes the temporary file. Opening goes through LoadFilePath,
 * which replaces currentModel, rebuilds its screen element list and reapplies the stored spectra
 * transform. Building validates the model, leaves only the build tab and starts a
 * BackgroundWorker; the results array and userSelectedPCs later decide which component count
 * ExportV3 writes for each reference value.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

using ModelBuilder.Controls;
using ModelBuilder.Data;
using ModelBuilder.DeviceView;
using ModelBuilder.Utils;
using System.Xml.Serialization;
using System.Linq;
using System.Deployment.Application;

namespace ModelBuilder
{
    public partial class MainForm : Form
    {
        #region Screen Element Layout Commands
        /// <summary>
        /// Shows the chosen screen element in the property grid and sets whether it may be removed;
        /// the selected list index is used directly as an index into currentModel.ScreenElements.
        /// </summary>
        void lstScreenElements_SelectedIndexChanged(object sender, EventArgs e)
        {
            // With nothing selected, only the remove item changes; the property grid keeps
            // whatever object it showed before.
            if (lstScreenElements.SelectedIndex == -1) { this.mnuRemoveScreenElement.Enabled = false; return; }
            this.mnuRemoveScreenElement.Enabled = true;
            currentlySelectedScreenElement = lstScreenElements.SelectedIndex;

            pgScreenElements.SelectedObject = currentModel.ScreenElements[currentlySelectedScreenElement];

            // The element named RecordNumberVariable is made read-only by disabling the whole
            // property grid rather than single properties.
            if (currentModel.ScreenElements[currentlySelectedScreenElement].Name == "RecordNumberVariable") { pgScreenElements.Enabled = false; }
            else { pgScreenElements.Enabled = true; }

            // The check compares exact types, so a subclass of ScreenRule or SimulatedEnvironment
            // would take the final branch and have its grid collapsed.
            if (currentModel.ScreenElements[currentlySelectedScreenElement].GetType() == typeof(ScreenRule))
            {
                pgScreenElements.ExpandAllGridItems();
                // After expanding, the selection moves to the first child of the selected item's
                // parent, which puts the first entry of that group in view.
                pgScreenElements.SelectedGridItem = pgScreenElements.SelectedGridItem.Parent.GridItems[0];
            }
            else if (currentModel.ScreenElements[currentlySelectedScreenElement].GetType() == typeof(SimulatedEnvironment))
            {
                // A SimulatedEnvironment element cannot be removed, and its grid is left neither
                // expanded nor collapsed.
                this.mnuRemoveScreenElement.Enabled = false;
            }
            else
            {
                pgScreenElements.CollapseAllGridItems();
            }
        }

        /// <summary>
        /// Any property edit refreshes the grid and redraws the device preview, so the preview
        /// follows each change right away.
        /// </summary>
        void visualLayout_PropertyValueChanged(object s, PropertyValueChangedEventArgs e)
        {
            this.pgScreenElements.Refresh();
            this.ReDrawPreview();
        }

        #endregion

        #region Zoom / Misc Commands
        private void mnuZoomIn_Click(object sender, EventArgs e)
        {
            // Each step multiplies the zoom by 1.45; for example 1.0 becomes 1.45, and 1.45
            // becomes 2.1025.
            this.picSpectraGraph.Zoom = this.picSpectraGraph.Zoom + this.picSpectraGraph.Zoom * 0.45;
        }

        private void mnuZoomOut_Click(object sender, EventArgs e)
        {
            // Each step multiplies the zoom by 0.55, so 1.45 becomes 0.7975; a step in followed by
            // a step out gives 0.7975 of the starting zoom.
            this.picSpectraGraph.Zoom = picSpectraGraph.Zoom - this.picSpectraGraph.Zoom * 0.45;
        }
        #endregion

        #region Initial Save Commands

        /// <summary>
        /// Exports the current model as a CSV file chosen by the user; a cancelled dialog exports
        /// nothing.
        /// </summary>
        void mnuExport_Click(object sender, EventArgs e)
        {
            if (this.exportModelDialog.ShowDialog() != DialogResult.OK)
                return;

            try
            {
                string outputLogPath = this.exportModelDialog.FileName;
                // Uncommitted UI edits are moved into currentModel first, so the export includes
                // them.
                this.UpdateModelWithUI();
                F750ModelFileData exportClone = this.currentModel;
                // Retries until the target file is free, or stops quietly when the user picks
                // Cancel.
                while (ModelBuilder.Utils.FileUtils.IsFileLocked(new FileInfo(exportModelDialog.FileName)))
                {
                    if (MessageBox.Show("The specified file is currently locked by another app or process.", "Error exporting model file", MessageBoxButtons.RetryCancel) == DialogResult.Cancel)
                    {
                        return;
                    }
                }
                this.ExportCSV(exportClone, outputLogPath, Path.GetFileNameWithoutExtension(outputLogPath));
            }
            catch (Exception)
            {
                // Any exception, from the lock check or from ExportCSV, ends in the same generic
                // error message.
                MessageBox.Show("Error saving model!", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
 
        /// <summary>
        /// Writes one header line followed by one line per training set row, each ended with CRLF.
        /// With reference columns Moisture and Fat and wavelengths 900 and 905, the header reads
        /// "Specimen, Name, Moisture, Fat, 900, 905". File.Create replaces any existing file at the
        /// path.
        /// </summary>
        private void ExportCSV(F750ModelFileData aModel, string aPath, string modelName)
        {
            FileStream fileStream = File.Create(aPath);

            StringBuilder oSB = new StringBuilder();
            oSB.Append("Specimen, Name");
            var vals = aModel.KnownValueColumns.Count;
            for (int i = 0; i < vals; i++)
            {
                string title = aModel.KnownValueColumns[i].Title;
                oSB.Append(", " + title);
            }

            for (int i = 0; i < aModel.ModelWavelengths.Length; i++)
            { 
                oSB.Append(", " + aModel.ModelWavelengths[i].ToString());
            }
            oSB.Append("\r\n");
            foreach (TrainingSetRow row in aModel.TrainingSetRows)
            {
                // Each line begins with the specimen number. The name cell is "Untitled" when the
                // name is empty and otherwise takes the form "#12 - Sample A".
                oSB.Append(row.SpecimenNumber + ",");
                
                if (row.Name.Length == 0)
                    oSB.Append("Untitled");
                else
                    oSB.Append("#" + row.SpecimenNumber + " - " + row.Name);

                // Reference values are written for each known-value row with the row's specimen
                // number; a specimen with none gets empty cells, and a duplicate specimen gets
                // extra ones.
                for(int i = 0; i < vals; i ++)
                {
                    // The outer loop runs over columns and the inner loop over known-value rows.
                    // When two rows share a specimen, their values for each column come out next
                    // to each other rather than row after row.
                    for (int j = 0; j < aModel.KnownValueRows.Count; j++)
                    {
                        if (aModel.KnownValueRows[j].SpecimenNumber == row.SpecimenNumber)
                            oSB.Append(", " + aModel.KnownValueRows[j].Values[i].ToString());
                    }
                }
                // Padding example: with vals = 2 and no matching row, ", , " is appended. This
                // keeps the spectra cells under their wavelength headers.
                if (!aModel.KnownValueRows.Any(k => k.SpecimenNumber == row.SpecimenNumber))
                    oSB.Append(string.Concat(Enumerable.Repeat(", ", vals)));
                for (int i = 0; i < row.Spectra.Length; i++)
                {
                    oSB.Append(", " + row.Spectra[i].ToString());
                }
                oSB.Append("\r\n");
            }

            {
                // The whole text is encoded in one step; Encoding.UTF8.GetBytes adds no byte-order
                // mark, so the file starts straight with "Specimen".
                byte[] info = Encoding.UTF8.GetBytes(oSB.ToString());
                fileStream.Write(info, 0, info.Length);
                fileStream.Flush();
                fileStream.Close();
            }
        }

        /// <summary>
        /// Writes the binary model summary that SaveModel packs into the model file. It first picks
        /// one component count per reference column, then writes a header and, when build results
        /// exist, a section for each column.
        /// </summary>
        void ExportV3(F750ModelFileData aModel, string aPath, string modelName)
        {
            // PCs holds a 1-based component count per reference column and indexes results[q] as
            // PCs[q] - 1; entries that are never set stay 0.
            int[] PCs = new int[aModel.KnownValueColumns.Count];
            try
            {
                for (int i = 0; i < aModel.KnownValueColumns.Count; i++)
                {
                    // A user choice is taken unless its entry is -1, which mnuBuild_Click stores
                    // to mean "no choice".
                    if (userSelectedPCs != null && userSelectedPCs[i] != -1)
                    {
                        PCs[i] = userSelectedPCs[i];
                    }
                    else
                    {
                        // Otherwise the first entry flagged IsBest wins. For example, if
                        // results[i][2] is best, k reaches 3 and PCs[i] = 3.
                        int k = 1;
                        while (k <= results[i].Max(x => x.PrincipleComponents))
                        {
                            if (results[i][k - 1].IsBest)
                            {
                                PCs[i] = k;
                                break;
                            }

                            k++;
                        }
                    }
                }
            }
            catch { }

            // The file is closed even when writing fails, so the save can still read it.
            using (FileStream oFileStream = File.Create(aPath))
            {
                // BinaryWriter writes numbers little-endian: UInt16 as 2 bytes and float as 4
                // bytes.
                BinaryWriter oFileWriter = new BinaryWriter(oFileStream);

                byte leadmodelByte = 3;
                string modelCode = "";
                string allowed = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789!@#$%^&*()_+-={}|[]\\:\";'<>? ./~` êçãáâéôõó";
                // Characters outside the allowed set are dropped from the name, not replaced.
                foreach (char c in modelName)
                {
                    if (allowed.IndexOf(c) > -1)
                        modelCode = modelCode + c;
                }

                // The name is cut to 20 characters. Accented letters take two UTF-8 bytes each, so
                // the name can reach 40 bytes, which still fits the single length byte written
                // below.
                if (modelCode.Length > 20)
                    modelCode = modelCode.Substring(0, 20);

                var modelNameBytes = Encoding.UTF8.GetBytes(modelCode);
                // The column count is stored in one byte; mnuBuild_Click refuses models with more
                // than 10 reference values.
                byte columnCount = (byte)aModel.KnownValueColumns.Count;

                oFileWriter.Write(leadmodelByte);

                // The name is length-prefixed with one byte and written without a terminator.
                oFileWriter.Write((byte)modelNameBytes.Length);
                oFileWriter.Write(modelNameBytes);

                // Flag byte: 0 when no build results exist, 1 otherwise; only built models get the
                // per-column section below.
                if (results == null)
                    oFileWriter.Write((byte)0);
                else
                    oFileWriter.Write((byte)1);

                oFileWriter.Write(columnCount);

                // Each section holds the column title, prefixed with its byte length. Then come
                // the intercept as a float, the wavelength count and component count as UInt16,
                // the per-wavelength data, the row count, the per-row values and the spectra
                // matrix.
                for (int q = 0; results != null && q < aModel.KnownValueColumns.Count; q++)
                {
                    var refName = aModel.KnownValueColumns[q].Title;
                    var refNameBytes = Encoding.UTF8.GetBytes(refName);

                    oFileWriter.Write((byte)refNameBytes.Length);
                    oFileWriter.Write(refNameBytes);
                    oFileWriter.Write((float)results[q][PCs[q] - 1].InterceptCoefficient);
                    oFileWriter.Write((UInt16)results[q][PCs[q] - 1].Wavelengths.ToArray().Count());
                    oFileWriter.Write((UInt16)results[q][PCs[q] - 1].PrincipleComponents);

                    float[] wavelengths = results[q][PCs[q] - 1].Wavelengths.ToArray();

                    // For each wavelength, the fractional part is cut off before it is stored as a
                    // UInt16, so 905.7 is written as 905. Its minimum, maximum, coefficient,
                    // weight and one float per component follow. With 3 components, each
                    // wavelength takes 2 + 16 + 12 = 30 bytes.
                    for (int i = 0; i < wavelengths.Count(); i++)
                    {
                        oFileWriter.Write((UInt16)wavelengths[i]);
                        oFileWriter.Write((float)results[q][PCs[q] - 1].SpectraPixelMinimums[i]);
                        oFileWriter.Write((float)results[q][PCs[q] - 1].SpectraPixelMaximums[i]);
                        oFileWriter.Write((float)results[q][PCs[q] - 1].RegressionCoefficients[i]);
                        oFileWriter.Write((float)results[q][PCs[q] - 1].RegressionCoefficientWeights[i]);

                        for (int k = 0; k < results[q][PCs[q] - 1].PrincipleComponents; k++)
                        {
                            oFileWriter.Write((float)(results[q][PCs[q] - 1].PrincipleComponentRegressionCoefficients[k][i]));
                        }
                    }

                    // The row count comes from NIPALSUtils.fixedNipalsSpectraMatrix for the same
                    // column. It bounds both the prediction triples and the matrix rows below.
                    oFileWriter.Write((UInt16)NIPALSUtils.fixedNipalsSpectraMatrix[q].Rows);

                    // write three floats per row, reference, prediction, and cross validated prediction
                    for (int i = 0; i < NIPALSUtils.fixedNipalsSpectraMatrix[q].Rows; i++)
                    {
                        oFileWriter.Write((float)results[q][PCs[q] - 1].ReferenceValues[i]);
                        oFileWriter.Write((float)results[q][PCs[q] - 1].PredictedValues[i]);
                        oFileWriter.Write((float)results[q][PCs[q] - 1].CVPredictedValues[i]);
                    }

                    //write final spectra matrix
                    for (int i = 0; i < NIPALSUtils.fixedNipalsSpectraMatrix[q].Rows; i++)
                    {
                        // The matrix is written row by row, with as many floats per row as the
                        // chosen result has wavelengths.
                        for (int k = 0; k < wavelengths.Count(); k++)
                        {
                            oFileWriter.Write((float)NIPALSUtils.fixedNipalsSpectraMatrix[q][i, k]);
                        }
                    }
                }

                // Flushing the writer pushes its buffered bytes into the stream before the stream
                // is closed; the using block disposes it as well.
                oFileWriter.Flush();
                oFileStream.Flush();
                oFileStream.Close();
            }
        }

        /// <summary>
        /// The model name passed here becomes the short name embedded in the binary header.
        /// </summary>
        private void Export(F750ModelFileData aModel, string aPath, string modelName)
        {
            ExportV3(aModel, aPath, modelName);
        }

        /// <summary>
        /// Returns a square root that keeps the sign of its input: 9 gives 3, -9 gives -3, and 0
        /// gives 0.
        /// </summary>
        public static float Root(float value)
        {
            int positiveSpec = 1;

            if (value < 0f)
            {
                positiveSpec = -1;
            }

            return (float)Math.Sqrt(Math.Abs(value)) * positiveSpec;
        }
        #endregion

        #region Build Report Slider Labels

        /// <summary>
        /// Repaints the spectra graph so a new wavelength notation choice shows at once.
        /// </summary>
        private void mnuSetupAdvancedWavelengthNotationValue_SelectedIndexChanged(object sender, EventArgs e)
        {
            this.picSpectraGraph.Refresh();

            this.picSpectraGraph.Invalidate();
        }

        #endregion

        /// <summary>
        /// Builds the model: commits grid state, runs every validation, then hands the work to a
        /// background worker.
        /// </summary>
        void mnuBuild_Click(object sender, EventArgs e)
        {
            // cancel gathers the result of all checks. Each failing check shows its own message
            // before the method returns, except the two row loops, which stop after their first
            // message.
            bool cancel = false;

            // Any edit in progress is abandoned rather than committed. The editing control is
            // detached, with errors ignored, and the edit is cancelled, so text still being typed
            // in a cell is not taken into the model.
            if (this.gridModelSpectra.CurrentCell != null && this.gridModelSpectra.CurrentCell.IsInEditMode)
            {
                try
                {
                    this.gridModelSpectra.CurrentCell.DetachEditingControl();
                }
                catch (Exception)
                { }
                this.gridModelSpectra.CancelEdit();
            }

            if (this.gridTrainingSet.CurrentCell != null && this.gridTrainingSet.CurrentCell.IsInEditMode)
            {
                try
                {
                    this.gridTrainingSet.CurrentCell.DetachEditingControl();
                }
                catch (Exception)
                { }
                this.gridTrainingSet.CancelEdit();
            }

            if (this.gridReferenceValues.CurrentCell != null && this.gridReferenceValues.CurrentCell.IsInEditMode)
            {
                try
                {
                    this.gridReferenceValues.CurrentCell.DetachEditingControl();
                }
                catch (Exception)
                { }
                this.gridReferenceValues.CancelEdit();
            }

            // The model is updated from the UI only after the edits are cancelled. The spectra
            // grid is then resynced from the model.
            this.UpdateModelWithUI();
            this.SyncModelSpectraGridWithModel();

            mnuModelSpectra.Visible = false;
            mnuReferenceValueMenu.Visible = false;
            mnuTrainingSetMenu.Visible = false;

            // validations...
            if (this.currentModel.KnownValueColumns.Count > 10)
            {
                MessageBox.Show("This version only allows up to 10 Reference Values for each model.", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                cancel = true;
            }
            foreach (KnownValueRow row in this.currentModel.KnownValueRows)
            {
                // Every row's specimen number is counted across all rows, so any duplicate is
                // caught. One message is shown and the loop stops.
                if (this.currentModel.KnownValueRows.Count(x => x.SpecimenNumber == row.SpecimenNumber) > 1)
                {
                    MessageBox.Show("More than one reference value was specified for a single specimen number", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    cancel = true;
                    break;
                }
            }

            // Counts the spectra ranges that belong to each reference column, matched on
            // KnownValueID.
            int[] srangeCounts = new int[this.currentModel.KnownValueColumns.Count];
            for (int i = 0; i < this.currentModel.KnownValueColumns.Count; i++)
            {
                foreach (SpectraRangeRow range in this.currentModel.SpectraRangeRows)
                {
                    if (range.KnownValueID == this.currentModel.KnownValueColumns[i].ID)
                    {
                        srangeCounts[i] += range.SpectraRanges.Count();
                    }
                }
            }
            bool fail = false;
            for (int i = 0; i < this.currentModel.KnownValueColumns.Count; i++)
            {
                if (srangeCounts[i] < 1)
                {
                    fail = true;
                }
            }
            if (fail)
            {
                // Index 2 is the model spectra tab, given the order in which LoadFilePath adds the
                // tabs.
                this.tcModel.SelectedIndex = 2;
                MessageBox.Show("At least one Model Spectra Range must exist for each Reference Value.", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                cancel = true;
            }

            // This compares the number of columns with the number of distinct IDs among the range
            // rows. Three columns with ranges only for two IDs gives 3 > 2. It can show the same
            // message as the check above a second time.
            if (this.currentModel.KnownValueColumns.Count > this.currentModel.SpectraRangeRows.Select(x => x.KnownValueID).Distinct().Count())
            {
                this.tcModel.SelectedIndex = 2;
                MessageBox.Show("At least one Model Spectra Range must exist for each Reference Value.", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                cancel = true;
            }

            foreach (TrainingSetRow row in this.currentModel.TrainingSetRows)
            {
                // Excluded training rows need no reference value; the first included row without
                // one is reported, and tab 1 (reference values) is selected.
                if (!row.Exclude && this.currentModel.KnownValueRows.Count(x => x.SpecimenNumber == row.SpecimenNumber) == 0)
                {
                    this.tcModel.SelectedIndex = 1;
                    MessageBox.Show("There must be at least one Reference Value for each Specimen in the Training Set.\n\nSpecimen #" + row.SpecimenNumber + " exists in the Training Set but has no Reference Value.", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    cancel = true;
                    break;
                }
            }

            // Distinct specimen numbers are counted, so three rows that all have specimen 5 count
            // as one and fail.
            if (this.currentModel.TrainingSetRows.Select(x => x.SpecimenNumber).Distinct().Count() < 2)
            {
                this.tcModel.SelectedIndex = 1;
                MessageBox.Show("There must be at least two specimen represented in the Training Set.", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                cancel = true;
            }

            if (cancel)
                return;

            // ok, we're good, so...
            this.mnuToolbar.Enabled = false;
            this.UseWaitCursor = true;
            this.picSpectraGraph.Enabled = false;
            // All tabs are removed and only the build tab is added back. The repeated DoEvents
            // calls let the cleared and refreshed tab control repaint before the worker starts.
            this.tcModel.TabPages.Clear();
            
            Application.DoEvents();

            this.tcModel.Refresh();

            Application.DoEvents();
            Application.DoEvents();
            this.tcModel.TabPages.Add(this.tpBuild);
            this.tcModel.SelectTab(this.tcModel.TabPages.IndexOf(this.tpBuild));

            Application.DoEvents();
            Application.DoEvents();
            this.tcModel.Refresh();

            Application.DoEvents();
            Application.DoEvents();

            // The array is allocated here and again below, where each entry is set to -1 so
            // ExportV3 picks the IsBest result until the user makes a choice.
            userSelectedPCs = new int[this.currentModel.KnownValueColumns.Count()];
            // ClearAllSelections is a non-public ToolStrip method reached by reflection; Mono's
            // ToolStrip has none, and there nothing is cleared.
            MethodInfo clearMethod1 = typeof(ToolStrip).GetMethod("ClearAllSelections", BindingFlags.Instance | BindingFlags.NonPublic);
            clearMethod1?.Invoke(mnuToolbar, null);

            // The combo box gets the column titles in column order, so its item index matches the
            // reference column index.
            this.cboAnalysisReferenceValues.Items.Clear();
            for (int k = 0; k < this.currentModel.KnownValueColumns.Count(); k++)
                this.cboAnalysisReferenceValues.Items.Add(this.currentModel.KnownValueColumns[k].Title);

            // no user selections
            userSelectedPCs = new int[this.currentModel.KnownValueColumns.Count()];
            for (int k = 0; k < userSelectedPCs.Length; k++)
            {
                userSelectedPCs[k] = -1;
            }

            this.btnCancel.Enabled = true;
            // A new worker is created on every build, with only DoWork attached here.
            this.buildProcessBackgroundWorker = new BackgroundWorker();
            this.buildProcessBackgroundWorker.DoWork += new DoWorkEventHandler(buildProcessBackgroundWorker_DoWork);

            this.buildProcessBackgroundWorker.RunWorkerAsync();
        }

        private void mnuFileSave_Click(object sender, EventArgs e)
        {
            this.Save();
        }

        /// <summary>
        /// Returns true only when SaveModel succeeds. A cancelled dialog or a cancelled lock retry
        /// re-enables the form and returns false.
        /// </summary>
        private bool Save()
        {
            this.Enabled = false;
            this.UseWaitCursor = true;
            Application.DoEvents();

            // A blank or whitespace-only file name means the model has no file yet, so the user is
            // asked for one.
            if (currentFileName.Trim().Length == 0)
            {
                if (this.saveModelDialog.ShowDialog() != DialogResult.OK)
                {
                    this.Enabled = true;
                    this.UseWaitCursor = false;
                    Application.DoEvents();
                    return false;
                }
                while (ModelBuilder.Utils.FileUtils.IsFileLocked(new FileInfo(saveModelDialog.FileName)))
                {
                    if (MessageBox.Show("The specified file is currently locked by another app or process.", "Error saving model", MessageBoxButtons.RetryCancel) == DialogResult.Cancel)
                    {
                        this.Enabled = true;
                        this.UseWaitCursor = false;
                        Application.DoEvents();
                        return false;
                    }
                }
                currentFileName = this.saveModelDialog.FileName;
            }

            // SaveModel disables the form again and re-enables it when it finishes, on success or
            // on failure.
            return SaveModel(currentFileName);
        }

        /// <summary>
        /// The parameter has the same name as the field, so inside this method currentFileName
        /// always means the path passed in.
        /// </summary>
        private bool SaveModel(string currentFileName)
        {
            this.Enabled = false;
            this.UseWaitCursor = true;
            Application.DoEvents();

            bool ret = false;

            try
            {
                // The window title is set to the new file name before saving, and it stays set
                // even if the save fails.
                this.Text = Path.GetFileNameWithoutExtension(currentFileName) + " - " + getFormTitle();
                UpdateModelWithUI();

                // GetTempFileName creates an empty file. It stays empty if Export throws, because
                // that exception is ignored below.
                string outputLogPath = Path.GetTempFileName();
                byte[] sourceFile = new byte[0];

                // A failed compile produces a warning and an empty plugin byte array, and the save
                // still goes ahead.
                if (this.CompileModelCode())
                    sourceFile = File.ReadAllBytes(CompilerUtils.resultingPE);
                else
                {
                    MessageBox.Show("The plugin for this model failed to compile properly and will be ignored.");
                    sourceFile = new byte[0];
                }

                try
                {
                    Export(currentModel, outputLogPath, Path.GetFileNameWithoutExtension(currentFileName));
                }
                catch (Exception)
                {
                    // ignored
                }

                // The model, the path of the exported summary and the plugin bytes are combined
                // into the chosen file before the temporary file is deleted.
                F750ModelFileData.Save(currentFileName, currentModel, outputLogPath, sourceFile);
                File.Delete(outputLogPath);

                ret = true;
            }
            catch (Exception)
            {
                MessageBox.Show("Error saving model!", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);

                ret = false;
            }

            // The form is re-enabled whether the save succeeded or failed.
            this.Enabled = true;
            this.UseWaitCursor = false;
            Application.DoEvents();

            return ret;
        }

        private void mnuFileSaveAs_Click(object sender, EventArgs e)
        {
            // FilterIndex is 1-based, so picking the first filter in the dialog sets
            // Program.OutputDLLVersion to 1 below.
            if (this.saveModelDialog.ShowDialog() != DialogResult.OK)
                return;
            
            // output version follows the selected file type filter
            Program.OutputDLLVersion = saveModelDialog.FilterIndex;

            while (ModelBuilder.Utils.FileUtils.IsFileLocked(new FileInfo(saveModelDialog.FileName)))
            {
                if (MessageBox.Show("The specified file is currently locked by another app or process.", "Error saving model", MessageBoxButtons.RetryCancel) == DialogResult.Cancel)
                {
                    return;
                }
            }
            currentFileName = this.saveModelDialog.FileName;
            // The dialog's FileOk check has already rejected paths with symbols or accents. The
            // bool result is not used here.
            SaveModel(currentFileName);
        }

        private void mnuFileNew_Click(object sender, EventArgs e)
        {
            this.LoadBlankModel();
        }

        /// <summary>
        /// The form stays disabled while the dialog, the lock retries and the load run, and it is
        /// re-enabled on every path out.
        /// </summary>
        private void mnuFileOpen_Click(object sender, EventArgs e)
        {
            this.Enabled = false;

            if (this.openModelDialog.ShowDialog() == DialogResult.OK) 
            {
                while (ModelBuilder.Utils.FileUtils.IsFileLocked(new FileInfo(openModelDialog.FileName)))
                {
                    if (MessageBox.Show("The specified file is currently locked by another app or process.", "Error loading model", MessageBoxButtons.RetryCancel) == DialogResult.Cancel)
                    {
                        this.Enabled = true;
                        return;
                    }
                }

                this.LoadFilePath(this.openModelDialog.FileName);
            }
           
            this.Enabled = true;
        }

        /// <summary>
        /// Runs before the save dialog closes; setting e.Cancel keeps the dialog open so the user
        /// can pick another name.
        /// </summary>
        private void saveModelDialog_FileOk(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Despite the name this is the allowed set; the full path is checked, so a folder name
            // with a space-free symbol or accent is also refused. Both path separators are allowed.
            string blackList = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789_- :\\./";
            bool ok = true;
            // Checks each character of the full path. For example, a path with a folder named
            // "café" is refused because of the é.
            for (int i = 0; i < this.saveModelDialog.FileName.Length; i++)
            {
                if (!blackList.Contains(this.saveModelDialog.FileName.Substring(i, 1)))
                    ok = false;
            }
            e.Cancel = !ok;
            if (e.Cancel)
                MessageBox.Show("File names or File path cannot contain symbols or diacritic characters.", this.saveModelDialog.Title, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
        }

        /// <summary>
        /// Replaces currentModel with the file at the given path and rebuilds the UI around it. The
        /// tabs are cleared first and added back once the model is loaded.
        /// </summary>
        private void LoadFilePath(string aModel)
        {
            // reset the tabs
            this.tcModel.TabPages.Clear();

            // then, load the model
            this.currentModel = F750ModelFileData.Load(aModel);

            //make new list for ScreenElements
            currentModel.ScreenElements.Clear();
            // ScreenElements is rebuilt in a fixed order: rules, the simulated environment, static
            // labels, variable labels, ratio indices, then macros; the list box index maps straight
            // into this list.
            currentModel.ScreenElements.AddRange(currentModel.ScreenRules);
            currentModel.ScreenElements.Add(currentModel.SimulatedEnvironment);
            currentModel.ScreenElements.AddRange(currentModel.StaticTextLabels);
            currentModel.ScreenElements.AddRange(currentModel.ProgramVariableLabels);
            currentModel.ScreenElements.AddRange(currentModel.RatioIndices);
            currentModel.ScreenElements.AddRange(currentModel.Macros);
            // A model with no program variable labels gets LoadDefaultScreen after its element
            // list is rebuilt.
            if (currentModel.ProgramVariableLabels.Count() == 0)
                this.LoadDefaultScreen();

            this.Text = Path.GetFileNameWithoutExtension(aModel) + " - " + this.getFormTitle();

            // and finally, add the current tabs
            this.tcModel.TabPages.Add(this.tpTrainingSet);
            this.tcModel.TabPages.Add(this.tpReferenceValues);
            this.tcModel.TabPages.Add(this.tpModelSpectra);
            this.tcModel.TabPages.Add(this.tpDeviceView);

            // Grid selections and selectedRows are cleared so that row indices from the previous
            // model are not used with the new one.
            this.gridReferenceValues.ClearSelection();
            this.gridTrainingSet.ClearSelection();
            this.gridModelSpectra.ClearSelection();

            selectedRows.Clear();

            this.UpdateUIWithModel();
            // currentFileName is set only after the UI has been filled, so later saves go back to
            // the file that was opened.
            currentFileName = aModel;

            // Zoom and pan are reset so the new spectra are shown from the origin at scale 1.
            this.picSpectraGraph.Zoom = 1.0;
            this.picSpectraGraph.currentY = 0f;
            this.picSpectraGraph.currentX = 0f;

            tpTrainingSet.Focus();

            // The stored spectra type string is compared with the enum names. The matching menu
            // handler is called as if its item had been clicked, with null event arguments; any
            // other value applies no transform.
            if (
                this.currentModel.CurrentSpectraType
                == F750ModelFileData.SpectraTransform.Absorbance.ToString())
            {
                mnuTransformSpectra_Click(mnuTransformABS, null);
            }
            else if (
                this.currentModel.CurrentSpectraType
                == F750ModelFileData.SpectraTransform.FirstDerivative.ToString())
            {
                mnuTransformSpectra_Click(mnuTransform1DA, null);
            }
            else if (
                this.currentModel.CurrentSpectraType
                == F750ModelFileData.SpectraTransform.SecondDerivative.ToString())
            {
                mnuTransformSpectra_Click(mnuTransform2DA, null);
            }
            else if (
                this.currentModel.CurrentSpectraType
                == F750ModelFileData.SpectraTransform.Custom.ToString())
            {
                mnuTransformCustom_Click(mnuTransformCustom, null);
            }

            // Only the menu that belongs to the currently selected tab is shown.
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

            // The screen element list and the preview are rebuilt last, after the model and the
            // transform are in place.
            RefreshScreenElementsList();
            ReDrawPreview();
        }

        private void mnuFileExit_Click(object sender, EventArgs e)
        {
            Application.Exit();
        }

       
        #region Help Menu

        /// <summary>
        /// The save prompt appears only when the model has a file name; a failed or cancelled save
        /// stops the update check.
        /// </summary>
        void mnuCheckForUpdates_Click(object sender, EventArgs e)
        {
            if (currentFileName != "" && MessageBox.Show("Would you like to save changes before continuing?", this.Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                if (!Save())
                    return;
            }

            // The tabs and the toolbar are disabled while the update runs synchronously, and they
            // are enabled again afterwards.
            tcModel.Enabled = false;
            mnuToolbar.Enabled = false;
            Application.DoEvents();

            Program.InstallUpdateSyncWithInfo();

            Application.DoEvents();
            tcModel.Enabled = true;
            mnuToolbar.Enabled = true;
        }

        private void mnuReleaseNotes_Click(object sender, EventArgs e)
        {
            try
            {
                // The notes file is looked for in the application's startup folder. Any failure to
                // open it shows an error message.
                string releaseNotes = Path.Combine(System.Windows.Forms.Application.StartupPath, "ReleaseNotes.txt");
                // Mono's shell execute runs only programs, so on Linux the file goes to xdg-open.
                if (Environment.OSVersion.Platform == PlatformID.Unix)
                    System.Diagnostics.Process.Start("xdg-open", "\"" + releaseNotes + "\"");
                else
                    System.Diagnostics.Process.Start(releaseNotes);
            }
            catch (Exception)
            {
                MessageBox.Show("Error loading Release Notes.", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        #endregion
    }
}
