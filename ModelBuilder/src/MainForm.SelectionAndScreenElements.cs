/*
 * Handles user interaction on the main form: hover labels on the scores and wavelength-influence
 * charts, keeping the two score-axis pickers apart, cutting cells from the reference-value grid,
 * copying chart data to the clipboard as CSV, editing the list of device screen elements,
 * importing training sets and measurements, and switching the spectra transform. Most handlers
 * work on results[cboAnalysisReferenceValues.SelectedIndex] and resolve a component count from
 * userSelectedPCs, where -1 means no user pick and a result flagged IsBest is used instead. The
 * screen-element list mirrors currentModel.ScreenElements by position, and hovering the wavelength
 * chart passes a position to picSpectraGraph through chartPixel.
 */
using System;
using System.Linq;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using System.Linq.Expressions;
using System.IO;
using System.Xml.Serialization;
using System.Drawing.Imaging;
using System.Xml.Linq;
using System.Net.Mail;
using Microsoft.Win32;
using ModelBuilder.Utils;
using DeviceDataLibrary;
using static DeviceDataLibrary.ExportDataUtils;
using ModelBuilder.Data;
using ModelBuilder.DeviceView;
using ModelBuilder.Controls;
using static ModelBuilder.Utils.NIPALSUtils;

namespace ModelBuilder
{
public partial class MainForm : Form
    {
#region Training Set
        /// <summary>
        /// Labels the point under the mouse with its specimen number, name and two scores, and
        /// clears all other labels; hovering where there is no point clears every label.
        /// </summary>
        private void chartScores_MouseMove(object sender, MouseEventArgs e)
        {
            HitTestResult result = chartScores.HitTest(e.X, e.Y, ChartElementType.DataPoint);
            HitTestResult elementResult = chartScores.HitTest(e.X, e.Y);
            if ((elementResult.Series != null))
            {
                // Hovering another named series returns without touching labels, so a label from
                // an earlier move stays visible.
                if (!elementResult.Series.Name.StartsWith("Specimen Scores for Principle Components"))
                {
                    return;
                }
            }

            // elementResult matches any chart element and result only data points, and labelling needs
            // both. A series with an empty name counts as no hit.
            if (elementResult != null && elementResult.PointIndex != -1 && elementResult.Series != null && result.Series != null
                && elementResult.Series.Name.Length > 0)
            {
                this.chartScores.Series[0].SmartLabelStyle.IsMarkerOverlappingAllowed = false;

                // Only the point at result.PointIndex gets a label, and the same chart position is
                // used as the index into currentModel.TrainingSetRows.
                for (int i = 0; i < this.chartScores.Series[0].Points.Count(); i++)
                {
                    if (i == result.PointIndex)
                    {
                        string specimenText = "";

                        // A name that is blank after trimming is left out: specimen 12 named Leaf
                        // gives "#12 (Leaf) ", while an unnamed one gives "#12".
                        if (currentModel.TrainingSetRows[i].Name.Trim().Length > 0)
                        {
                            specimenText = "#" + currentModel.TrainingSetRows[i].SpecimenNumber.ToString() + " (" + currentModel.TrainingSetRows[i].Name.Trim() + ") ";
                        }
                        else
                        {
                            specimenText = "#" + currentModel.TrainingSetRows[i].SpecimenNumber.ToString();
                        }

                        string strYVal = "";
                        string strXVal = "";

                        // Both branches apply the same exponent format, so every value is shown in
                        // scientific notation.
                        if (this.chartScores.Series[0].Points[i].YValues[0] < 0.0001 && this.chartScores.Series[0].Points[i].YValues[0] > 0)
                        {
                            strYVal = this.chartScores.Series[0].Points[i].YValues[0].ToString("#0.00e+00");
                        }
                        else
                        {
                            strYVal = this.chartScores.Series[0].Points[i].YValues[0].ToString("#0.00e+00");
                        }

                        if (this.chartScores.Series[0].Points[i].YValues[0] < 0.0001 && this.chartScores.Series[0].Points[i].YValues[0] > 0)
                        {
                            double temp = this.chartScores.Series[0].Points[i].XValue;
                            strXVal = temp.ToString("#0.00e+00");
                        }
                        else
                        {
                            double temp = this.chartScores.Series[0].Points[i].XValue;
                            strXVal = temp.ToString("#0.00e+00");
                        }

                        // The label reads Y before X: the specimen text on the first line, then
                        // the Y score, " x " and the X score on the second.
                        this.chartScores.Series[0].Points[i].Label = "Specimen "
                        + specimenText + "\n"
                        + strYVal + " x "
                        + strXVal ;


                        this.chartScores.Series[0].SmartLabelStyle.AllowOutsidePlotArea = LabelOutsidePlotAreaStyle.Yes;
                        this.chartScores.Series[0].SmartLabelStyle.IsOverlappedHidden = false;
                        this.chartScores.Series[0].SmartLabelStyle.CalloutBackColor = Color.White;
                        this.chartScores.Series[0].SmartLabelStyle.CalloutStyle = LabelCalloutStyle.None;
                        this.chartScores.Series[0].SmartLabelStyle.IsMarkerOverlappingAllowed = false;
                        // int.MaxValue lets smart labelling move the label any distance to keep it
                        // off markers, and the settings above let it leave the plot area.
                        this.chartScores.Series[0].SmartLabelStyle.MaxMovingDistance = 2147483647;
                        this.chartScores.Series[0].Points[i].Font = new Font(this.chartScores.Series[0].Points[i].Font.FontFamily, 12F,
                                                                             FontStyle.Bold);

                        this.chartScores.Series[0].Points[i].LabelForeColor = Color.Red;
                    }
                    else
                    {
                        this.chartScores.Series[0].Points[i].Label = "";

                    }
                }
            }
            else
            {
                for (int i = 0; i < this.chartScores.Series[0].Points.Count(); i++)
                {
                    this.chartScores.Series[0].Points[i].Label = "";
                }
            }
        }

        /// <summary>
        /// Acts only on changes the user makes in a focused picker; changes made while
        /// SetupScoresGraph refills the pickers are skipped through updatingScoresPlot.
        /// </summary>
        private void lstPC1_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (((ComboBox)sender).Focused && !updatingScoresPlot)
            {
                int bestPCs = 0;

                // The count is the user's pick for this analysis, else the last result flagged
                // IsBest; result i-1 is read for count i and later matches overwrite earlier ones,
                // so best flags at 2 and 4 give 4.
                if (userSelectedPCs[this.cboAnalysisReferenceValues.SelectedIndex] != -1)
                {
                    bestPCs = userSelectedPCs[this.cboAnalysisReferenceValues.SelectedIndex];
                }

                if (bestPCs == 0)
                {
                    int i = 1;
                    int max = (results[this.cboAnalysisReferenceValues.SelectedIndex].Max(x => x.PrincipleComponents));
                    while (i <= max)
                    {
                        if (results[this.cboAnalysisReferenceValues.SelectedIndex][i - 1].IsBest)
                        {
                            bestPCs = i;
                        }
                        i++;
                    }
                }

                //Make sure they are not set to the same
                if (this.lstPC1.SelectedIndex == this.lstPC2.SelectedIndex)
                {
                    // If PC2 is on the last item, PC1 moves down one, else PC2 moves up one: with
                    // 4 items, both at index 3 puts PC1 on 2, and both at 1 puts PC2 on 2.
                    if (this.lstPC2.SelectedIndex == this.lstPC2.Items.Count - 1)
                    {
                        //Shift var 1 down
                        this.lstPC1.SelectedIndex = this.lstPC1.SelectedIndex - 1;
                    }
                    else
                    {
                        //Shift var 2 Up
                        this.lstPC2.SelectedIndex = this.lstPC2.SelectedIndex + 1;
                    }
                }

                // The redraw reads the new picker indexes; the error and PRESS arrays are passed
                // through unchanged.
                SetupScoresGraph(RMSEC, RMSECV, bestPCs, CVPRESS, PRESS);
            }
        }

        private void gridReferenceValues_KeyDown(object sender, KeyEventArgs e)
        {
            // Ctrl+X copies the selected cells to the clipboard, then writes an empty string into
            // each one, which gives cut behaviour.
            if (e.Control && e.KeyCode == System.Windows.Forms.Keys.X)
            {
                Clipboard.SetDataObject(this.gridReferenceValues.GetClipboardContent());
                
                for (int i = 0; i < this.gridReferenceValues.SelectedCells.Count; i++)
                {
                    this.gridReferenceValues[this.gridReferenceValues.SelectedCells[i].ColumnIndex, this.gridReferenceValues.SelectedCells[i].RowIndex].Value = "";
                }
                return;
            }
            else if (e.KeyCode == Keys.Delete)
            {
                if (gridReferenceValues.SelectionMode == DataGridViewSelectionMode.ColumnHeaderSelect)
                {
                    int col = this.gridReferenceValues.CurrentCell.ColumnIndex;
                }
            }
        }

        /// <summary>
        /// Copies the plotted scores as CSV, one row per point; the ID and title come from the
        /// first result of the current analysis at the same position as the point.
        /// </summary>
        private void mnuCopyScoresData_Click(object sender, EventArgs e)
        {
            string strCSV = "";
            strCSV += "Specimen #, Title, X, Y\r\n";
            for (int ii = 0; ii < this.chartScores.Series[0].Points.Count; ii++)
            {
                // IDs and titles are quoted with a space inside the opening quote, giving rows
                // like " 12"," Leaf",1.5,-0.3; the numbers use the default culture formatting.
                strCSV += "\" " + results[this.cboAnalysisReferenceValues.SelectedIndex][0].SpecimenIDs[ii] + "\",\" " +
                             results[this.cboAnalysisReferenceValues.SelectedIndex][0].SpecimenTitles[ii] + "\"," +
                             this.chartScores.Series[0].Points[ii].XValue + "," +
                             this.chartScores.Series[0].Points[ii].YValues[0] + "\r\n";


            }

            Clipboard.SetText(strCSV);
        }

        #endregion

        #region MLR Weightings

        private void picSpectraGraph_Load(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Redraws by running the graph selector handler with this control as the sender.
        /// </summary>
        private void chkDrawPrincipleComponents_CheckedChanged(object sender, EventArgs e)
        {
            this.cboGraph_SelectedIndexChanged(sender, e); 

        }

        
        #endregion
        
        #region Wavelength Selection
        private void lstPrincipleComponents_SelectedIndexChanged(object sender, EventArgs e)
        {
            // An empty selection is reset to item 0 and the method returns; setting SelectedIndex
            // raises this event again, and that second call does the work.
            if (lstPrincipleComponents.SelectedIndex == -1)
            {
                lstPrincipleComponents.SelectedIndex = 0;
                return;
            }

            if (lstPrincipleComponents.Visible)
            {

                // The item index becomes a 1-based component count, so item 2 stores 3; the graph
                // is redrawn only when the stored count changes.
                if (userSelectedPCs[this.cboAnalysisReferenceValues.SelectedIndex] != this.lstPrincipleComponents.SelectedIndex + 1)
                {
                    userSelectedPCs[this.cboAnalysisReferenceValues.SelectedIndex] = this.lstPrincipleComponents.SelectedIndex + 1;

                    this.Cursor = Cursors.WaitCursor;
                    this.cboGraph_SelectedIndexChanged(sender, e);
                    this.Cursor = Cursors.Default;
                }

                // Focus is returned to the list after the redraw.
                lstPrincipleComponents.Focus();
            }
        }
      
        /// <summary>
        /// Resets every point to marker size 5 with no label, sets chartPixel to -1 and invalidates
        /// picSpectraGraph so it repaints after the change.
        /// </summary>
        private void chartWavelengthInfluence_MouseLeave(object sender, EventArgs e)
        {
            for (int i = 0; i < this.chartWavelengthInfluence.Series[0].Points.Count(); i++)
            {
                 this.chartWavelengthInfluence.Series[0].Points[i].MarkerSize = 5;
                 this.chartWavelengthInfluence.Series[0].Points[i].Label = "";
            }

            this.chartPixel = -1;
            this.picSpectraGraph .Invalidate();
        }
        
        private void chartWavelengthInfluence_MouseMove(object sender, MouseEventArgs e)
        {
            HitTestResult result = chartWavelengthInfluence.HitTest(e.X, e.Y, ChartElementType.DataPoint);
            HitTestResult elementResult = chartWavelengthInfluence.HitTest(e.X, e.Y);
            // chartPixel is cleared on every move and set again only when a point is hit, so it
            // stays -1 everywhere else.
            chartPixel = -1;

            if (elementResult != null && elementResult.PointIndex != -1 && elementResult.ChartElementType != ChartElementType.Nothing)
            {
                this.chartWavelengthInfluence.Series[0].SmartLabelStyle.IsMarkerOverlappingAllowed = false;
                // Builds a component count for each analysis: the user's pick, else the last
                // result flagged IsBest, else 0, because a new int array starts at 0.
                int[] userPCs=new int[cboAnalysisReferenceValues.Items .Count ];
                
                for (int j = 0; j < cboAnalysisReferenceValues.Items .Count; j++)
                {
                
                if (userSelectedPCs[j] != -1)
                    {
                        userPCs[j] = userSelectedPCs[j];
                    }
                    else
                    {

                        int pc = 1;
                        int max = (results[j].Max(x => x.PrincipleComponents));
                        while (pc <= max)
                        {
                            if (results[j][pc - 1].IsBest)
                            {
                                userPCs[j] = pc;
                            }
                            pc++;
                        }
                    }
                }
                
                
                
                for (int i = 0; i < this.chartWavelengthInfluence.Series[0].Points.Count(); i++)
                {
                    if (i == result.PointIndex)
                    {
                        // userPCs is turned into an index into results. A stored 3 reads index 2.
                        // A count of 0 (no pick and no best result) reads index 0.
                        int useNumPCs = userPCs[this.cboAnalysisReferenceValues.SelectedIndex] - 1;
                        if (useNumPCs < 0)
                        {
                            useNumPCs = 0;
                        }
                        // The point's X value is an index into the selected result's Wavelengths
                        // array; a Y of 12.3456 at 550 nm reads "12.35% @ 550 nm".
                        this.chartWavelengthInfluence.Series[0].Points[i].Label =
                                this.chartWavelengthInfluence.Series[0].Points[i].YValues[0].ToString("F2") + "% @ " +
                                (results[this.cboAnalysisReferenceValues.SelectedIndex][useNumPCs].Wavelengths[(int)this.chartWavelengthInfluence.Series[0].Points[i].XValue]) + " nm";


                        // The wavelength's position in currentModel.ModelWavelengths, minus one,
                        // becomes chartPixel: position 40 gives 39, and a wavelength that is not
                        // found (IndexOf -1) gives -2.
                        int x = Array.IndexOf<float>(currentModel.ModelWavelengths, results[this.cboAnalysisReferenceValues.SelectedIndex][useNumPCs].Wavelengths[(int)this.chartWavelengthInfluence.Series[0].Points[i].XValue]);
                        this.chartPixel = x - 1;

                        this.chartWavelengthInfluence.Series[0].Points[i].Font = new Font(this.chartWavelengthInfluence.Series[0].Points[i].Font.FontFamily, 11F,
                                                                             FontStyle.Bold);
                        this.chartWavelengthInfluence.Series[0].Points[i].LabelForeColor = Color.Black;

                        this.picSpectraGraph.Invalidate();
                    }
                    else
                    {
                        this.chartWavelengthInfluence.Series[0].Points[i].Label = "";
                    }
                }
            }
            else
            {
                for (int i = 0; i < this.chartWavelengthInfluence.Series[0].Points.Count(); i++)
                {
                    this.chartWavelengthInfluence.Series[0].Points[i].Label = "";
                }
            
            }

        }

        /// <summary>
        /// Copies each wavelength and its regression coefficient weight as CSV for the current
        /// analysis; the count is the last IsBest result unless the user picked one, which
        /// overrides it.
        /// </summary>
        private void mnuWavelengthInfluenceContext_Click(object sender, EventArgs e)
        {
            int numPCs = -1;

            int i = 1;
            int max = (results[this.cboAnalysisReferenceValues.SelectedIndex].Max(x => x.PrincipleComponents));
            while (i <= max)
            {
                if (results[this.cboAnalysisReferenceValues.SelectedIndex][i - 1].IsBest)
                {
                    numPCs = i;
                }
                i++;
            }

            if (userSelectedPCs[this.cboAnalysisReferenceValues.SelectedIndex] != -1)
            {
                numPCs = userSelectedPCs[this.cboAnalysisReferenceValues.SelectedIndex];
            }

            string strData = "";
            strData += "Wavelength, Regression Coefficient Weights";
            strData += "\r\n";
            // numPCs is 1-based, so the result read is numPCs - 1.
            for (int ii = 0; ii < results[this.cboAnalysisReferenceValues.SelectedIndex][numPCs - 1].Wavelengths.Length; ii++)
            {
                strData += results[this.cboAnalysisReferenceValues.SelectedIndex][numPCs - 1].Wavelengths[ii].ToString() + ", ";
                strData += results[this.cboAnalysisReferenceValues.SelectedIndex][numPCs - 1].RegressionCoefficientWeights[ii];
                strData += "\r\n";
            }
            Clipboard.SetText(strData);
        }
        #endregion


        #region Screen and Calibrations

        /// <summary>
        /// An edit to Name replaces the list item at the selected position, which relies on list
        /// and ScreenElements positions matching; every edit redraws the preview.
        /// </summary>
        private void pgScreenElements_PropertyValueChanged(object s, PropertyValueChangedEventArgs e)
        {
            //The changed property is the name - reflect in the list view
            if (e.ChangedItem.Label == "Name")
            {
                this.lstScreenElements.Items[lstScreenElements.SelectedIndex] = e.ChangedItem.Value;
            }

            ReDrawPreview();
        }


        /// <summary>
        /// Appends a new element to currentModel.ScreenElements, named with a prefix and the list
        /// count plus one (four items give StaticText_5), rebuilds the list, selects the new last
        /// item and redraws. The add handlers below follow the same steps.
        /// </summary>
        private void mnuAddStaticText_Click(object sender, EventArgs e)
        {
            DeviceView.StaticTextLabel text = new DeviceView.StaticTextLabel();
            text.Name = "StaticText_" + (this.lstScreenElements.Items.Count + 1);
            currentModel.ScreenElements.Add(text);
            this.RefreshScreenElementsList();
            this.lstScreenElements.SelectedIndex = this.lstScreenElements.Items.Count - 1;
            ReDrawPreview();
        }

        private void mnuAddRatioIndex_Click(object sender, EventArgs e)
        {
            DeviceView.RatioIndexLabel label = new DeviceView.RatioIndexLabel();
            label.Name = "RatioIndex_" + (this.lstScreenElements.Items.Count + 1);
            currentModel.ScreenElements.Add(label);
            this.RefreshScreenElementsList();
            this.lstScreenElements.SelectedIndex = this.lstScreenElements.Items.Count - 1;
            ReDrawPreview();
        }

        private void mnuAddProgramVariable_Click(object sender, EventArgs e)
        {
            DeviceView.ProgramVariableLabel label = new DeviceView.ProgramVariableLabel();
            label.Name = "ProgramVariable_" + (this.lstScreenElements.Items.Count + 1);
            currentModel.ScreenElements.Add(label);
            this.RefreshScreenElementsList();
            this.lstScreenElements.SelectedIndex = this.lstScreenElements.Items.Count - 1;
            ReDrawPreview();
        }

        private void mnuAddRule_Click(object sender, EventArgs e)
        {
            DeviceView.ScreenRule label = new DeviceView.ScreenRule();
            label.Name = "Rule_" + (this.lstScreenElements.Items.Count + 1);
            currentModel.ScreenElements.Add(label);
            this.RefreshScreenElementsList();
            this.lstScreenElements.SelectedIndex = this.lstScreenElements.Items.Count - 1;
            ReDrawPreview();
        }

        private void macroToolStripMenuItem_Click(object sender, EventArgs e)
        {
            DeviceView.Macro label = new DeviceView.Macro();
            label.Name = "Macro_" + (this.lstScreenElements.Items.Count + 1);
            currentModel.ScreenElements.Add(label);
            this.RefreshScreenElementsList();
            this.lstScreenElements.SelectedIndex = this.lstScreenElements.Items.Count - 1;
            ReDrawPreview();
        }

        /// <summary>
        /// Rebuilds the list in ScreenElements order, so a list index is also an index into
        /// ScreenElements. Clearing the items drops the selection, so the first item is selected
        /// whenever elements exist; callers that want another item set it afterwards.
        /// </summary>
        private void RefreshScreenElementsList()
        {
            this.lstScreenElements.Items.Clear();

            foreach (DeviceView.ScreenElement se in currentModel.ScreenElements)
            {
                // The type check is exact, so only a SimulatedEnvironment itself, not a subtype,
                // is listed with the fixed caption instead of its Name.
                if (se.GetType() == typeof(DeviceView.SimulatedEnvironment))
                {
                    this.lstScreenElements.Items.Add("Simulated Device State");
                }
                else
                {
                    this.lstScreenElements.Items.Add(se.Name);
                }
            }

            if (this.lstScreenElements.SelectedIndex == -1 && this.lstScreenElements.Items.Count > 0)
            {
                this.lstScreenElements.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Removes the selected element and selects the one before it, e.g. removing index 3
        /// selects 2. Removing the first element selects the new first one, and removing the last
        /// remaining element disables removal and empties the property grid.
        /// </summary>
        private void mnuRemoveScreenElement_Click(object sender, EventArgs e)
        {
            int indexToRemove = this.lstScreenElements.SelectedIndex;
            currentModel.ScreenElements.RemoveAt(indexToRemove);
            this.RefreshScreenElementsList();
            if (indexToRemove > 0)
            {
                this.lstScreenElements.SelectedIndex = indexToRemove - 1;
            }
            else if (this.lstScreenElements.Items.Count > 0)
            {
                this.lstScreenElements.SelectedIndex = 0;
            }
            else
            {
                this.mnuRemoveScreenElement.Enabled = false;
                this.pgScreenElements.SelectedObject = null;
            }

            ReDrawPreview();
        }

        private void mnuDefaultTemplate_Click(object sender, EventArgs e)
        {
            LoadDefaultScreen();
        }

        private void pgScreenElements_Validating(object sender, CancelEventArgs e)
        {

        }

        /// <summary>
        /// Keeps CurrentMacro on the macro shown in the property grid; selecting an object that is
        /// not a macro leaves the previous value in place.
        /// </summary>
        private void pgScreenElements_SelectedObjectsChanged(object sender, EventArgs e)
        {
            if (this.pgScreenElements.SelectedObject != null && this.pgScreenElements.SelectedObject.GetType() == typeof(DeviceView.Macro))
            {
                CurrentMacro = (DeviceView.Macro)this.pgScreenElements.SelectedObject;
            }
        }

        #endregion

        private void button1_Click_1(object sender, EventArgs e)
        {

        }

        private void mnuABS_Click(object sender, EventArgs e)
        {

        }



        /// <summary>
        /// Imports one or more training set or measurement files into currentModel, can overwrite
        /// or renumber existing specimens, and then shows the training set tab.
        /// </summary>
        private void ImportMeasurementsAndTrainingSets(ExportType aType)
        {
                importTrainingSetDialog.Filter = "F750 Training Set and Measurements (*.f750dat; *.f750ts) | *.f750dat;*.f750ts";
            if (importTrainingSetDialog.ShowDialog() == DialogResult.OK)
            {
                // Retry repeats the lock check, and Cancel leaves before anything is changed.
                while (FileUtils.IsFileLocked(new FileInfo(importTrainingSetDialog.FileName)))
                {
                    if (MessageBox.Show("The specified file is currently locked by another app or process.", "Error importing", MessageBoxButtons.RetryCancel) == DialogResult.Cancel)
                    {
                        return;
                    }
                }

                this.Enabled = false;
                this.UseWaitCursor = true;

                // The form is enabled again even when the import fails.
                try
                {
                    bool isDERFile = false;
                    // A .f750dat extension in any letter case sets isDERFile, which is passed to
                    // ImportTrainingSetV2.
                    if (System.IO.Path.GetExtension(importTrainingSetDialog.FileName).Equals(".f750dat", StringComparison.InvariantCultureIgnoreCase))
                    {
                        isDERFile = true;
                    }

                    //Wait for file to come unlocked
                    while (FileUtils.IsFileLocked(new FileInfo(importTrainingSetDialog.FileName)))
                    {
                        if (MessageBox.Show("The specified file is currently locked by another app or process.", "Error importing training set", MessageBoxButtons.RetryCancel) == DialogResult.Cancel)
                        {
                            this.Enabled = true;
                            this.UseWaitCursor = false;
                            return;
                        }
                    }

                    // UpdateModelWithUI runs before the import and UpdateUIWithModel after it;
                    // keep that order around the import calls.
                    UpdateModelWithUI();
                    bool bOverWrite = false;
                    bool bIncrementSamples = false;
                    int startingSampleNumber=0;
                    // The questions are asked only when the grid has more than one row; otherwise
                    // both flags stay false and numbering starts from 0.
                    if (gridTrainingSet.Rows.Count > 1)
                    {
                        bOverWrite = MessageBox.Show("Would you like to overwrite the existing training set?", this.Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
                        if (bOverWrite == false)
                        {
                            bIncrementSamples = MessageBox.Show("Would you like to increment specimen numbers automatically?", this.Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
                            if (bIncrementSamples)
                            {
                                // startingSampleNumber becomes the largest specimen number in the
                                // grid; empty, non-string or non-integer cells throw and are
                                // skipped, so 3, 7 and abc give 7.
                                foreach (DataGridViewRow row in this.gridTrainingSet.Rows)
                                {
                                    try
                                    {
                                        if (int.Parse((String)(row.Cells[SPECIMEN_NO].Value)) > startingSampleNumber)
                                        {
                                            startingSampleNumber = int.Parse((String)(row.Cells[SPECIMEN_NO].Value));
                                        }
                                    }
                                    catch (Exception)
                                    {
                                        //Just skip it
                                    }
                                }
                            }
                        }
                    }

                    // This flag is set only on the legacy path, from the answer to the
                    // empty-records question, and is passed to both import calls as the exclusion
                    // choice.
                    bool numRecordsExceedsAppMax = false;
                    // Transform code: absorbance 0, first derivative 1, second derivative 2; if
                    // none of these is checked it stays 0.
                    int transform = 0;
                    if (mnuTransformABS.Checked)
                    {
                        transform = 0;
                    }
                    else if (mnuTransform1DA.Checked)
                    {
                        transform = 1;
                    }
                    else if (mnuTransform2DA.Checked)
                    {
                        transform = 2;
                    }

                    //Check to see if its a TS file we are attempting to open
                    if (Path.GetExtension(importTrainingSetDialog.FileName).Equals(".f750ts", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // The first byte is read as a format version: 3 or more takes the V2 path,
                        // and an empty file (ReadByte returns -1) takes the legacy path.
                        int newVersion = -1;
                        FileStream testFile = File.OpenRead(importTrainingSetDialog.FileName);
                        newVersion = testFile.ReadByte();
                        testFile.Close();

                        //This is the new TS file format, just import it directly
                        if (newVersion >= 3)
                        {
                            currentModel.ImportTrainingSetV2(aType, isDERFile, importTrainingSetDialog.FileNames, bOverWrite, numRecordsExceedsAppMax, transform, startingSampleNumber);
                        }
                        else
                        {
                            int emptyRecords = 0;

                            emptyRecords = this.currentModel.GetEmptyTrainingSetRowCount(importTrainingSetDialog.FileName);

                            if (emptyRecords > 0)
                            {
                                numRecordsExceedsAppMax = MessageBox.Show(emptyRecords + " empty records were found in this training set.  Would you like to exclude these empty records?", this.Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
                            }

                            currentModel.ImportTrainingSet(importTrainingSetDialog.FileName, bOverWrite, numRecordsExceedsAppMax, transform, startingSampleNumber);
                        }
                    }
                    else
                    {
                        // Files that are not .f750ts go to ImportTrainingSetV2, which receives
                        // every selected file name.
                        currentModel.ImportTrainingSetV2(aType, isDERFile, importTrainingSetDialog.FileNames, bOverWrite, numRecordsExceedsAppMax, transform, startingSampleNumber);
                    }

                    UpdateUIWithModel();

                    tcModel.SelectedTab = tpTrainingSet;
                }
                finally
                {
                    this.Enabled = true;
                    this.UseWaitCursor = false;
                }
            }
        }


        /// <summary>
        /// Works like a radio group: the clicked transform is checked and the other three cleared,
        /// while a click from any other item changes no checks. Each row's Spectra is then set from
        /// its stored absorbance, first derivative or second derivative spectra.
        /// </summary>
        private void mnuTransformSpectra_Click(object sender, EventArgs e)
        {
            this.Enabled = false;
            this.UseWaitCursor = true;

            //Unset all (except sender)
            if (sender == mnuTransformABS)
            {
                mnuTransform2DA.Checked = false;
                mnuTransform1DA.Checked = false;
                mnuTransformCustom.Checked = false;

                mnuTransformABS.Checked = true;
            }
            else if (sender == mnuTransform1DA)
            {
                mnuTransform2DA.Checked = false;
                mnuTransformABS.Checked = false;
                mnuTransformCustom.Checked = false;

                mnuTransform1DA.Checked = true;
            }
            else if (sender == mnuTransform2DA)
            {
                mnuTransform1DA.Checked = false;
                mnuTransformABS.Checked = false;
                mnuTransformCustom.Checked = false;

                mnuTransform2DA.Checked = true;
            }

	    if (currentModel != null)
	    {
	           UpdateModelWithUI();

            

            // CurrentSpectraType gets the same enum name on every pass; if none of the three
            // options is checked, the rows and the type keep their old values.
            foreach (TrainingSetRow row in currentModel.TrainingSetRows)
            {
                if (mnuTransformABS.Checked)
                {
                    row.Spectra = row.AbsorbanceSpectra;
                    currentModel.CurrentSpectraType = F750ModelFileData.SpectraTransform.Absorbance.ToString();
                }
                else if (mnuTransform1DA.Checked)
                {
                    row.Spectra = row.FirstDerivativeSpectra;
                    currentModel.CurrentSpectraType = F750ModelFileData.SpectraTransform.FirstDerivative.ToString();
                }
                else if (mnuTransform2DA.Checked)
                {
                    row.Spectra = row.SecondDerivativeSpectra;
                    currentModel.CurrentSpectraType = F750ModelFileData.SpectraTransform.SecondDerivative.ToString();
                }


            }
            UpdateUIWithModel();
            RenderSpectraGraph();
	    }
        // These run whether or not a model is loaded, and they re-enable the form that was
        // disabled at the start.
        gridTrainingSet.ReadOnly = false;
            this.Enabled = true;
            this.UseWaitCursor = false;
        }
    }
}
