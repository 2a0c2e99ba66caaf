using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace ModelBuilder
{
    public partial class MainForm : Form
    {
        private void mnuImportReferenceValue_Click(object sender, EventArgs e)
        {
            if (importReferenceValuesDialog.ShowDialog() == DialogResult.OK)
            {
                // Loops until the file is free or the user cancels. Cancelling leaves the import
                // before anything is read.
                while (Utils.FileUtils.IsFileLocked(new FileInfo(importReferenceValuesDialog.FileName)))
                {
                    if (MessageBox.Show("The specified file is currently locked by another app or process." , "Error importing reference values", MessageBoxButtons.RetryCancel) == DialogResult.Cancel)
                    {
                        return;
                    }
                }
                string[] strArray = System.IO.File.ReadAllLines(importReferenceValuesDialog.FileName);
                bool hasHeaderRow = false;
                bool hasInvalidFormat = false;
                // At least two lines are needed, either a header plus one row or two data rows.
                if (strArray.Count<string>() < 2)
                {
                    hasInvalidFormat = true;
                }
                else
                {
                    List<int> source = new List<int>();
                    foreach (string str in strArray)
                    {
                        source.Add(str.Split(new char[] { ',' }).Length);
                    }
                    // Every line must split into the same number of comma-separated fields. For
                    // example, "1, 3.1, 5.6" gives 3 but a blank line gives 1, so a blank line
                    // rejects the file. Quoted commas are not treated specially.
                    hasInvalidFormat = source.Distinct<int>().Count<int>() != 1;
                }
                if (!hasInvalidFormat)
                {
                    float num;
                    string[] all = new string[0];
                    num = 0f;
                    int num4 = 0;
                    // The first line is taken as a header if any of its fields fails to parse as a
                    // float, as "Specimen #" would. Surrounding spaces such as " 3.1" still parse.
                    all = strArray[0].Split(new char[] { ',' });
                    for (int j = 0; j < all.Length; j++)
                    {
                        if (!float.TryParse(all[j], out num))
                        {
                            num4++;
                        }
                    }
                    hasHeaderRow = num4 > 0;
                    int num2 = 0;
                    int num5 = 0;
                    // Counts the data lines that have at least one non-numeric field. A detected
                    // header line is skipped.
                    foreach (string str5 in strArray)
                    {
                        if ((num2 != 0) || !hasHeaderRow)
                        {
                            all = str5.Split(new char[] { ',' });
                            num = 0f;
                            for (int k = 0; k < all.Length; k++)
                            {
                                if (!float.TryParse(all[k], out num))
                                {
                                    num5++;
                                    break;
                                }
                            }
                        }
                        num2++;
                    }
                    if ((strArray.Count<string>() - num5) == 0)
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

        
        private void mnuSuggestSpectra_Click(object sender, EventArgs e)
        {
            // The toolbar and the other tabs stay unavailable while the search runs, so only the
            // search tab is reachable.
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
            // The search tab is painted and pending messages are processed before the worker
            // starts, so "Initializing..." is visible.
            this.tpSearch.Invalidate();
            this.tpSearch.Refresh();
            Application.DoEvents();
            // A new worker is created on each click.
            this.searchSpectraBackgroundWorker = new BackgroundWorker();
            this.searchSpectraBackgroundWorker.DoWork += new DoWorkEventHandler(this.searchSpectraBackgroundWorker_DoWork);
            this.searchSpectraBackgroundWorker.RunWorkerAsync();
        }
        private void mnuLoadDefaultTemplate_Click(object sender, EventArgs e)
        {
            this.LoadDefaultScreen();
        }
        private void mnuTransformCustom_Click(object sender, EventArgs e)
        {
            this.Enabled = false;
            this.UseWaitCursor = true;
            // A null e skips the editor and reapplies the stored macro as it is.
            if (e != null)
            {
                this.UpdateModelWithUI();
                // "(empty)" is replaced with the blank template from the application folder.
                // ReadAllText throws if that file is absent.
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
            // Empty macro text disables the transform without compiling anything.
            if (this.currentModel.TransformMacro == "")
            {
                this.currentModel.TransformMacroEnabled = false;
            }
            else
            {
                bool flag3;
                try
                {
                    // Provisional value, overwritten below with the result of the compile and
                    // trial run.
                    this.currentModel.TransformMacroEnabled = true;
                    flag3 = this.CompileModelCode();
                    if (flag3)
                    {
                        // Trial run on a ramp 0..307, passed as all three inputs, before any row
                        // is touched. The length 308 matches the spectra arrays built below.
                        float[] y = new float[308];
                        for (int i = 0; i < 308; i++)
                        {
                            y[i] = i;
                        }
                        flag3 = Utils.AssemblyUtils.ExceuteTransform(CompilerUtils.resultingDLL, 0x11d, y, y, y);
                    }
                }
                catch
                {
                    flag3 = true;
                }
                this.currentModel.TransformMacroEnabled = flag3;
                if (flag3)
                {
                    // Each row's inputs are cloned so the transform works on copies of the stored
                    // arrays. A missing spectrum is replaced with 308 zeros.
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
                        if (Utils.AssemblyUtils.ExceuteTransform(CompilerUtils.resultingDLL, 0x11d, absorbance, first, second))
                        {
                            // The result is read immediately after this row's call.
                            row.Spectra = Utils.AssemblyUtils.TransformResults;
                        }
                        else
                        {
                            // A failing row gets 308 zeros rather than keeping its previous
                            // spectra.
                            row.Spectra = new float[308];
                        }
                    }
                    this.currentModel.CurrentSpectraType = Data.F750ModelFileData.SpectraTransform.Custom.ToString();
                    // The grid stays read-only while the custom transform is applied and becomes
                    // editable again when it fails.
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
                    // If custom was the active transform, the code falls back to second derivative
                    // and reapplies it through its menu handler.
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

        private void mnuImportTrainingSet_Click(object sender, EventArgs e)
        {
            // The form is disabled during import. gridTrainingSet_RowsRemoved ignores row removals
            // while Enabled is false.
            this.Enabled = false;
            this.UseWaitCursor = true;
            // Absorbance is used when none of the three standard transforms is checked, for
            // example when custom is active.
            DeviceDataLibrary.ExportDataUtils.ExportType exportType = DeviceDataLibrary.ExportDataUtils.ExportType.SpectraAbsorbanceNIR;
            if (this.mnuTransformABS.Checked)
            {
                exportType = DeviceDataLibrary.ExportDataUtils.ExportType.SpectraAbsorbanceNIR;
            }
            else if (this.mnuTransform1DA.Checked)
            {
                exportType = DeviceDataLibrary.ExportDataUtils.ExportType.SpectraFirstDerivativeNIR;
            }
            else if (this.mnuTransform2DA.Checked)
            {
                exportType = DeviceDataLibrary.ExportDataUtils.ExportType.SpectraSecondDerivativeNIR;
            }
            ImportMeasurementsAndTrainingSets(exportType);
            this.RenderSpectraGraph();
            this.picSpectraGraph.Invalidate();
            this.Enabled = true;
            this.UseWaitCursor = false;
        }

        private void lstStartWavelength_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Only a focused list, meaning a user change, redraws. Changes made in code to the
            // selection do not.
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

        private void gridTrainingSet_RowsRemoved(object sender, DataGridViewRowsRemovedEventArgs e)
        {
            // Row removals made while the form is disabled, such as during import or a transform,
            // do not trigger apply and redraw.
            if (this.Enabled)
            {
                this.ApplyTrainingSetGridChanges();
                this.RenderSpectraGraph();
                this.picSpectraGraph.Invalidate();
            }
        }

        private int DropDownWidth(ToolStripComboBox myCombo)
        {
            // Width of the widest item text in the combo's font, plus 10 pixels of padding. An
            // empty list gives 10.
            int width = 0;
            foreach (object obj2 in myCombo.Items)
            {
                int num = TextRenderer.MeasureText(obj2.ToString(), myCombo.Font).Width;
                if (num > width)
                {
                    width = num;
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

        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }    
    }
}
