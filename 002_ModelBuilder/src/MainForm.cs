using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using System.Deployment.Application;
using System.Drawing.Imaging;
using System.Xml.Serialization;
using System.Drawing.Drawing2D;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Resources;
using System.IO;
using System.Diagnostics;
using System.Text;
using System.Data;
using System.Xml.Linq;
using System.Linq.Expressions;
using System.Net.Mail;
using System.Runtime.CompilerServices;
using CenterSpace.NMath.Core;
using Microsoft.Win32;
using ModelBuilder.Controls;
using ModelBuilder.Data;
using ModelBuilder.DeviceView;
using ModelBuilder.Utils;
using DeviceDataLibrary;
using FastColoredTextBoxNS;
using CenterSpace.NMath.Stats;
using static ModelBuilder.Utils.NIPALSUtils;
using static ModelBuilder.Utils.SearchSpectra;
using static ModelBuilder.Utils.MathUtils;
using static DeviceDataLibrary.ExportDataUtils;
using Label = System.Windows.Forms.Label;

namespace ModelBuilder
{
    public partial class MainForm : Form
    {
        #region Component wide variables

        private TextBox referenceValuesColumnHeaderEditBox;
        private DataGridViewCell referenceValuesHeaderCell = null;
        private bool cancelReferenceValuesColumnHeaderEditBoxKeyPress = false;
        private Color[] blaze;
        private Color[] blaze2;
        private Color[] blaze3;

        DoubleVector[] niplsReferenceValuesVector; //allows for simultaneous measurements of any number of characteristics
        DoubleMatrix[] niplsSpectraMatrix;
        ArrayList niplsSpectraData;
        ArrayList niplsReferenceValuesData;
        float[] niplsBCoefficients;
        DoubleVector[] niplsRegressionCoefficients;
        ArrayList[] niplsWavelengths;
        float[][] individualRMSEC;
        int CurrentOffset;

        bool trainingSetGridChanged = false;
        Control actcontrol;
        Point preloc;
        int[] userSelectedPCs;

        TabPage previousTabPage;

        private float[] RMSEC;
        private float[] RMSECV;
        private float[] CVPRESS;
        private float[] PRESS;
        private NIPALSResults[][] results;

        // Fixed columns of the training set grid; the reference values grid's specimen column is 0.
        private const int EXCLUDE_FROM_TRAINING = 0;
        private const int SPECIMEN_NO = 1;
        private const int SPECTRA_NAME = 2;

        #endregion Component wide variables

        #region Controls

        private IContainer components;
        private Timer graphRedrawOnDelay;
        private Splitter splitter;
        private Panel pnlTabPanel;
        private TabControl tcModel;
        private TabPage tpTrainingSet;
        private CustomDataGridView gridTrainingSet;
        private TabPage tpReferenceValues;
        private CustomDataGridView gridReferenceValues;
        private TabPage tpModelSpectra;
        private CustomDataGridView gridModelSpectra;
        private TabPage tpDeviceView;
        private Panel pnlDeviceViewPropertyGrid;
        private Panel pnlScreenElements;
        private SaveFileDialog saveModelDialog;
        private OpenFileDialog openModelDialog;
        private ToolStripMenuItem mnuBuild;
        private ToolStripMenuItem mnuReleaseNotes;
        private MultitouchCanvas picSpectraGraph;
        private MenuStrip mnuToolbar;
        private ToolStripMenuItem mnuFile;
        private ToolStripMenuItem mnuFileNew;
        private ToolStripSeparator mnuBR0;
        private ToolStripMenuItem mnuFileOpen;
        private ToolStripSeparator mnuFileBR1;
        private ToolStripMenuItem mnuFileSaveAs;
        private ToolStripMenuItem mnuFileSave;
        private ToolStripMenuItem mnuSetup;
        private ToolStripMenuItem viewToolStripMenuItem;
        private ToolStripMenuItem overlaysToolStripMenuItem;
        private ToolStripMenuItem addToolStripMenuItem;
        private ToolStripMenuItem someBigListToolStripMenuItem;
        private ToolStripSeparator toolStripMenuItem7;
        private ToolStripMenuItem oneIveAlreadyAddedToolStripMenuItem;
        private ToolStripMenuItem removeToolStripMenuItem;
        private ToolStripMenuItem sugarToolStripMenuItem;
        private ToolStripMenuItem removeToolStripMenuItem1;
        private ToolStripMenuItem wavelengthNotationToolStripMenuItem;
        private ToolStripComboBox mnuSetupAdvancedWavelengthNotationValue;
        private ToolStripSeparator toolStripMenuItem3;
        private ToolStripMenuItem mnuAdvanced;
        private ToolStripMenuItem mnuCheckForUpdates;
        private ToolStripSeparator mnuFileBR2;
        private ToolStripMenuItem mnuFileExit;
        private ToolStripMenuItem toolStripMenuItem6;
        private ContextMenuStrip mnuRemoveRow;
        private ToolStripMenuItem mnuRemoveColumn;
        private ContextMenuStrip mnuRemoveColumnPopup;
        private OpenFileDialog importTrainingSetDialog;
        private OpenFileDialog importReferenceValuesDialog;
        private ToolStripMenuItem mnuExport;
        private SaveFileDialog exportModelDialog;
        private TabPage tpModelAnalysis;
        private ComboBox cboAnalysisGraph;
        private Label lblGraph;
        private ComboBox cboAnalysisReferenceValues;
        private Panel panel1;
        private Label lblReferenceValues;
        private Chart chartRMSE;
        private Chart chartPredictionError;
        private Chart chartRegressionCoefficients;
        private TabPage tpBuild;
        private Label lblBuildStatus;
        private Button btnCancel;
        private ProgressBar buildProgress;
        private Panel pnlWavelengthHunt;
        private Label label3;
        private ComboBox cboHuntingReferenceValues;
        private Label lblMinimumR2Value;
        private Label lblMinimumR2;
        private TrackBar trkMinimumR2;
        private Splitter splitWavelengthHunt;
        private Label lblReferenceValueContent;
        private Panel panel4;
        private Label lblWavelengthCorrelationR2;
        private Panel panel3;
        private Label lblExcludedWavelengthsCaption;
        private TextBox txtExcludedWavelengths;
        private TabPage tpSearch;
        private Button btnCancelSearch;
        private ProgressBar pbSearchProgress;
        private Label lblSearchStatus;
        private Timer updateReferenceValuesGridAsync;
        private ContextMenuStrip copyReCoData;
        private ToolStripMenuItem mnuCopyReCoData;
        private ContextMenuStrip graphMenuStrip;
        private ToolStripMenuItem mnuResetView;
        private ContextMenuStrip copyPCData;
        private ToolStripMenuItem copyPCsToClipboard;
        private ContextMenuStrip copyPredictionErrorMenu;
        private ToolStripMenuItem menuCopyPredicitionErrorToClipboard;
        private Chart chartModelLinearity;
        private Chart chartExplainedVariance;
        private ToolStripMenuItem mnuClearSelection;
        private ToolStripMenuItem mnuInvertSelection;
        private Chart chartRPD;
        private Chart chartScores;
        private ComboBox lstPC2;
        private ComboBox lstPC1;
        private Label lblPCs;
        private ContextMenuStrip copyScoresData;
        private ToolStripMenuItem mnuCopyScoresData;
        private CheckBox chkDrawPrincipleComponents;
        private ComboBox lstPrincipleComponents;
        private Label lstPrincipleComponentsLabel;
        private Chart chartWavelengthInfluence;
        private ContextMenuStrip copyWavelengthInfluence;
        private ToolStripMenuItem toolStripMenuItem1;
        private Panel picPreview;
        private Label label1;
        private Label lblUserDefinedText10;
        private Label lblNofM;
        private Label lblUserDefinedText9;
        private Label lblUserDefinedText8;
        private Label lblUserDefinedText7;
        private Label lblUserDefinedText6;
        private Label lblUserDefinedText5;
        private Label lblUserDefinedText4;
        private Label lblUserDefinedText3;
        private Label lblUserDefinedText2;
        private Label lblUserDefinedText1;
        private Label label2;
        private MenuStrip mnuDeviceViewScreenElements;
        private ToolStripComboBox lstScreenElements;
        private ToolStripMenuItem mnuAddScreenElement;
        private ToolStripMenuItem mnuAddStaticText;
        private ToolStripMenuItem mnuAddProgramVariable;
        private ToolStripMenuItem mnuAddRatioIndex;
        private ToolStripMenuItem mnuAddRule;
        private ToolStripMenuItem mnuRemoveScreenElement;
        private ToolStripMenuItem mnuTransformMacro;
        public PropertyGrid pgScreenElements;
        private ErrorProvider errDeviceView;
        private MenuStrip mnuTrainingSetMenu;
        private ToolStripMenuItem mnuImportTrainingSet;
        private ToolStripMenuItem mnuTransformTrainingSet;
        private ToolStripMenuItem mnuTransformABS;
        private ToolStripMenuItem mnuTransform1DA;
        private ToolStripMenuItem mnuTransform2DA;
        private ToolStripMenuItem mnuTransformCustom;
        private MenuStrip mnuReferenceValueMenu;
        private ToolStripMenuItem mnuImportReferenceValue;
        private MenuStrip mnuModelSpectra;
        private ToolStripMenuItem mnuSuggestSpectra;
        private MenuStrip mnuDeviceViewMenu;
        private ToolStripMenuItem toolStripMenuItem4;
        private ToolStripMenuItem mnuLoadDefaultTemplate;
        private ToolStripMenuItem excludedWavelengthsToolStripMenuItem;
        private ToolStripMenuItem startToolStripMenuItem;
        private ToolStripComboBox lstStartWavelength;
        private ToolStripMenuItem endToolStripMenuItem;
        private ToolStripComboBox lstEndWavelength;
        private ToolStripSeparator toolStripMenuItem2;
        private ToolStripMenuItem mnuFileImport;
        private ToolStripMenuItem mnuFileImportTrainingset;
        private ToolStripMenuItem mnuFileImportReferenceValues;
        private Label lblMaxError;
        private TrackBar trkMaxError;

        #endregion Controls

        #region Initialization

        private BackgroundWorker searchSpectraBackgroundWorker;
        private BackgroundWorker buildProcessBackgroundWorker;
        bool ignoreSuggestSpectraR2Change = false;
        bool updatingScoresPlot = false;
        public DeviceView.Macro CurrentMacro;

        private void SetupGrids()
        {
            SetupTrainingSetGrid();
            SetupReferenceValuesGrid();
            SetupModelSpectraGrid();
        }
        private void SetupReferenceValuesGrid()
        {
            gridReferenceValues.ColumnHeadersDefaultCellStyle.Font = new Font(gridReferenceValues.Font.Name, 11, FontStyle.Regular);
            gridReferenceValues.RowTemplate.MinimumHeight = 40;
            gridReferenceValues.TopLeftHeaderCell.Value="";

            gridReferenceValues.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            gridReferenceValues.ColumnHeadersHeight = 45;
            gridReferenceValues.RowHeadersWidth = 30;
            gridReferenceValues.RowHeadersWidthSizeMode = DataGridViewRowHeadersWidthSizeMode.DisableResizing;
            
            // The Specimen # column is marked static so the grid treats it separately from the
            // automatic "Reference Value" columns.
            gridReferenceValues.StaticColumns.Add("Specimen #");
            gridReferenceValues.AutomaticColumnPrefix = "Reference Value";

            DataGridViewColumn col1 = new DataGridViewColumn();
            col1.CellTemplate = new DataGridViewTextBoxCell();
            col1.Width = 150;
            col1.HeaderText = "Specimen #";
            col1.SortMode = DataGridViewColumnSortMode.NotSortable;
            gridReferenceValues.Columns.Add(col1);

            DataGridViewColumn col = new DataGridViewColumn();
            col.CellTemplate = new DataGridViewTextBoxCell();
            col.HeaderText = "Reference Value #1";
            col.SortMode = DataGridViewColumnSortMode.NotSortable;
            // Width is measured with the model spectra grid's cell font and padded by 100 pixels
            // to leave room beyond the header text.
            float width;
            using (Graphics g = this.CreateGraphics())
                width = g.MeasureString(col.HeaderText, gridModelSpectra.DefaultCellStyle.Font).Width;

            col.Width = ((int)width) + 100;
            gridReferenceValues.Columns.Add(col);

            // Starts with one empty row for the user to type into.
            gridReferenceValues.Rows.Add(new DataGridViewRow());

            gridReferenceValues.CellValidating += new DataGridViewCellValidatingEventHandler(gridReferenceValues_CellValidating);
                
            SetupReferenceValuesGridEditColumnTextbox();
        }
        private void SyncReferenceValuesGridWithModel()
        {
            KnownValueRow row = null;

            // Starts at 1 so that at least one reference value column slot exists even when the
            // model has no rows or every row has no values.
            int numCols = 1;
            int i;

            for (i = 0; i < currentModel.KnownValueRows.Count();i++ )
            {
                if(currentModel.KnownValueRows[i].Values.Count() > numCols)
                {
                    numCols = currentModel.KnownValueRows[i].Values.Count();
                }
            }

            // One grid row per model row; vals gets one slot for the specimen number plus numCols
            // value slots, and is reused for every row because CreateCells copies the values into
            // new cells.
            DataGridViewRow[] rows = new DataGridViewRow[currentModel.KnownValueRows.Count];
            string[] vals = new string[numCols + 1];

            // Columns are rebuilt from scratch from KnownValueColumns, so any header edits not yet
            // written to the model are lost here.
            gridReferenceValues.Columns.Clear();

            DataGridViewColumn col = new DataGridViewColumn();
            col.CellTemplate = new DataGridViewTextBoxCell();

            col.CellTemplate.Value="";

            col.Width = 200;
            col.HeaderText = "Specimen #";
            gridReferenceValues.Columns.Add(col);

            for (i = 0; i < currentModel.KnownValueColumns.Count; i++)
            {
                col = new DataGridViewColumn();
                col.CellTemplate = new DataGridViewTextBoxCell();
                // Column i+1 in the grid maps to KnownValueColumns[i]; the same offset of one for
                // the Specimen # column is used when header edits are written back.
                col.HeaderText = ((KnownValueColumn)currentModel.KnownValueColumns[i]).Title;
                float width;
                using (Graphics g = this.CreateGraphics())
                    width = g.MeasureString(col.HeaderText, gridModelSpectra.DefaultCellStyle.Font).Width;
                col.Width = ((int)width) + 100;
                col.SortMode = DataGridViewColumnSortMode.NotSortable;
                gridReferenceValues.Columns.Add(col);
            }

            gridReferenceValues.Rows.Clear();

            for (i = 0; i < rows.Count(); i++)
            {
                row = (KnownValueRow)currentModel.KnownValueRows[i];

                rows[i] = new DataGridViewRow();
                rows[i].MinimumHeight = 40;
                rows[i].Resizable = DataGridViewTriState.False;

                vals[0] = row.SpecimenNumber.ToString() ;

                int j;

                for (j = 1; j < vals.Length; j++)
                {
                    // Missing values and NaN both show as an empty cell instead of "NaN", so a
                    // partially filled row or a row shorter than numCols still fills every column.
                    if (j - 1 >= row.Values.Count || float.IsNaN(row.Values[j - 1]))
                        vals[j] = null;
                    else
                        vals[j] = row.Values[j - 1].ToString("0.00");
                }
                // A row shorter than the widest row gets an empty string rather than null in its
                // last cell; with numCols 3 and a row of 2 values, vals becomes {spec, v1, v2,
                // ""}.
                if (row.Values.Count < numCols)
                {
                    vals[vals.Length - 1] = "";
                }
                // Values past the last column are dropped; Mono's CreateCells throws on them.
                rows[i].CreateCells(gridReferenceValues, vals.Take(gridReferenceValues.Columns.Count).ToArray());
            }

            // AddRange is only called with a non-empty array; when the model has no rows the grid
            // is left with columns only.
            if (rows.Count() > 0)
                gridReferenceValues.Rows.AddRange(rows);

            // Sizes the grid to exactly fit its columns plus the row header, with 20 extra pixels
            // of slack, so it does not stretch across the tab.
            gridReferenceValues.Width = gridReferenceValues.Columns.GetColumnsWidth(DataGridViewElementStates.None) + gridReferenceValues.RowHeadersWidth + 20;

            gridReferenceValues.FixColumns();
        }
        private void gridReferenceValues_CellValidating(object sender, DataGridViewCellValidatingEventArgs e)
        {
            // Validation is skipped while the form is disabled, for example while it is being
            // filled programmatically.
            if (!this.Enabled)
                return;

            // While the header edit box is open, cell validation is skipped so focus moving into
            // the box does not validate a half-typed cell.
            if (!referenceValuesColumnHeaderEditBox.Visible)
            {
                ValidateNumericCell(sender, e);
                
                // Toggling Enabled off and on restarts the timer, so a burst of edits causes only
                // one redraw 100 ms after the last one.
                graphRedrawOnDelay.Enabled = false;
                graphRedrawOnDelay.Enabled = true;
                graphRedrawOnDelay.Interval = 100;
            }
        }

        private void gridReferenceValues_ColumnHeaderMouseDoubleClick(object sender, DataGridViewCellMouseEventArgs e)
        {
            // Column 0 is the Specimen # column; its header cannot be renamed.
            if (e.ColumnIndex < 1)
                return;

            referenceValuesHeaderCell = gridReferenceValues.Columns[e.ColumnIndex].HeaderCell;

            // The edit box is placed over the header cell so it looks like the header is being
            // edited in place.
            Rectangle r1 = gridReferenceValues.GetCellDisplayRectangle(e.ColumnIndex, e.RowIndex, true);
            referenceValuesColumnHeaderEditBox.Width = referenceValuesHeaderCell.Size.Width;
            referenceValuesColumnHeaderEditBox.Height = referenceValuesHeaderCell.Size.Height;
            referenceValuesColumnHeaderEditBox.Left = r1.Left;
            referenceValuesColumnHeaderEditBox.Top = r1.Top;

            if (referenceValuesHeaderCell.Value != null)
                referenceValuesColumnHeaderEditBox.Text = referenceValuesHeaderCell.Value.ToString();
            gridReferenceValues.ClearSelection();
            referenceValuesColumnHeaderEditBox.Show();
            referenceValuesColumnHeaderEditBox.Focus();

        }

        private void SetupReferenceValuesGridEditColumnTextbox()
        {
            referenceValuesColumnHeaderEditBox = new TextBox();
            referenceValuesColumnHeaderEditBox.Multiline = false;
            referenceValuesColumnHeaderEditBox.CausesValidation = true;
            referenceValuesColumnHeaderEditBox.Validating += new CancelEventHandler(referenceValuesColumnHeaderEditBox_Validating);
            referenceValuesColumnHeaderEditBox.Validated += new EventHandler(referenceValuesColumnHeaderEditBox_Validated);
            referenceValuesColumnHeaderEditBox.AcceptsReturn = false;
            referenceValuesColumnHeaderEditBox.AcceptsTab = false;
            referenceValuesColumnHeaderEditBox.PreviewKeyDown += new PreviewKeyDownEventHandler(referenceValuesColumnHeaderEditBox_PreviewKeyDown);
            referenceValuesColumnHeaderEditBox.KeyDown += new KeyEventHandler(referenceValuesColumnHeaderEditBox_KeyDown);
            // The edit box is a child of the grid so its Left and Top match the grid's own cell
            // display rectangles.
            gridReferenceValues.Controls.Add(referenceValuesColumnHeaderEditBox);
            referenceValuesColumnHeaderEditBox.Hide();
        }

        void referenceValuesColumnHeaderEditBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Swallows the Return or Tab whose validation failed in PreviewKeyDown.
            if (cancelReferenceValuesColumnHeaderEditBoxKeyPress)
                e.Handled = true;
        }

        void referenceValuesColumnHeaderEditBox_Validating(object sender, CancelEventArgs e)
        {
            // Header names are compared case-insensitively; a name matching any other column's
            // header cancels validation and keeps the edit box open.
            string newValue = referenceValuesColumnHeaderEditBox.Text.ToUpper();
            for (int i = 0; i < gridReferenceValues.Columns.Count; i++)
            {
                // Skips the header being edited so keeping its own name is allowed.
                if ((i != referenceValuesHeaderCell.ColumnIndex) && (gridReferenceValues.Columns[i].HeaderCell.Value.ToString().ToUpper().Equals(newValue)))
                {
                    e.Cancel = true;
                }
            }
            if (e.Cancel == false)
            {
                // close the text box
                referenceValuesColumnHeaderEditBox.Hide();
                gridReferenceValues.Focus();
            }
        }

        /// <summary>
        /// Return and Tab do not raise Validating on their own, so validation is run here and its
        /// result is stored so KeyDown can swallow the key when the name is a duplicate.
        /// </summary>
        void referenceValuesColumnHeaderEditBox_PreviewKeyDown(object sender, PreviewKeyDownEventArgs e)
        {
            if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Tab)
            {
                CancelEventArgs args = new CancelEventArgs();
                referenceValuesColumnHeaderEditBox_Validating(sender, args);
                cancelReferenceValuesColumnHeaderEditBoxKeyPress = args.Cancel;
            }
        }

        void referenceValuesColumnHeaderEditBox_Validated(object sender, EventArgs e)
        {
            if (referenceValuesHeaderCell != null)
            {
                // Read before the header is overwritten below.
                string original = ((string)referenceValuesHeaderCell.Value);

                string newString = referenceValuesColumnHeaderEditBox.Text;

                referenceValuesHeaderCell.Value = referenceValuesColumnHeaderEditBox.Text;

                Graphics g = gridModelSpectra.CreateGraphics();
                float width = g.MeasureString(referenceValuesHeaderCell.Value.ToString(), gridModelSpectra.DefaultCellStyle.Font).Width;
                g.Dispose();
                gridReferenceValues.Columns[referenceValuesHeaderCell.ColumnIndex].Width = ((int)width) + 100;

                referenceValuesColumnHeaderEditBox.Hide();
                referenceValuesColumnHeaderEditBox.Clear();

                // If the edited grid column has no matching KnownValueColumn yet, a new one is
                // appended; otherwise the existing column is renamed. This relies on grid column n
                // mapping to KnownValueColumns[n - 1].
                if (currentModel.KnownValueColumns.Count <= referenceValuesHeaderCell.ColumnIndex - 1)
                    currentModel.KnownValueColumns.Add(new KnownValueColumn(currentModel, newString));
                else
                    currentModel.KnownValueColumns[referenceValuesHeaderCell.ColumnIndex - 1].Title = newString;

                // Cleared so a later Validated event without a new double click does nothing.
                referenceValuesHeaderCell = null;
            }
        }

        private void SetupTrainingSetGrid()
        {
            gridTrainingSet.ColumnHeadersDefaultCellStyle.Font = new Font(gridTrainingSet.Font.Name, 11, FontStyle.Regular);

            // Double buffering cuts flicker when the grid has one column per model wavelength.
            gridTrainingSet.DoubleBuffered(true);

            gridTrainingSet.RowTemplate.MinimumHeight = 40;
            gridTrainingSet.TopLeftHeaderCell.Value = "";

            gridTrainingSet.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            gridTrainingSet.ColumnHeadersHeight = 35;
            gridTrainingSet.RowHeadersWidth = 30;
            gridTrainingSet.RowHeadersWidthSizeMode = DataGridViewRowHeadersWidthSizeMode.DisableResizing;
            // Columns are fixed: Exclude, Specimen #, Spectra Name, then one per model wavelength;
            // the grid must not add or drop them itself.
            gridTrainingSet.AutomaticallyAddAndRemoveColumns = false;

            DataGridViewCheckBoxColumn col = new DataGridViewCheckBoxColumn();
            col.CellTemplate = new DataGridViewCheckBoxCell();
            col.CellTemplate.Value = "";
            col.Width = 120;
            col.HeaderText = "Exclude";
            gridTrainingSet.Columns.Add(col);

            DataGridViewColumn col2 = new DataGridViewColumn();
            col2.CellTemplate = new DataGridViewTextBoxCell();
            col2.CellTemplate.Value = "";
            col2.Width = 200;
            col2.HeaderText = "Specimen #";
            gridTrainingSet.Columns.Add(col2);

            DataGridViewColumn cold = new DataGridViewColumn();
            cold.CellTemplate = new DataGridViewTextBoxCell();
            cold.CellTemplate.Value = "";
            cold.Width = 300;
            cold.HeaderText = "Spectra Name";
            gridTrainingSet.Columns.Add(cold);

            // Sized two larger than the wavelength count, but only the first
            // ModelWavelengths.Length entries are filled and added.
            DataGridViewColumn[] colsd = new DataGridViewColumn[currentModel.ModelWavelengths.Length + 2]; 
            int j;
            // Mono's grid sizes a new DisplayedCells column over its new-record row before giving
            // that row a cell, so the row is switched off while the columns are added.
            gridTrainingSet.AllowUserToAddRows = false;
            for (j = 0; j < currentModel.ModelWavelengths.Length; j++)
            {
                colsd[j] = new DataGridViewColumn(); 
                colsd[j].CellTemplate = new DataGridViewTextBoxCell();
                colsd[j].CellTemplate.Value = "0";
                colsd[j].Width = 120;
                colsd[j].AutoSizeMode = DataGridViewAutoSizeColumnMode.DisplayedCells;
                colsd[j].MinimumWidth = 120; 
                // Each wavelength column header is the wavelength followed by " nm", for example
                // "900 nm".
                colsd[j].HeaderText = currentModel.ModelWavelengths[j] + " nm";
                gridTrainingSet.Columns.Add(colsd[j]);
            } 
            gridTrainingSet.AllowUserToAddRows = true;

            gridTrainingSet.TopLeftHeaderCell.Value = "";
            gridTrainingSet.ColumnHeadersHeight = 45;
            gridTrainingSet.RowHeadersWidth = 30; 
            gridTrainingSet.RowHeadersWidthSizeMode = DataGridViewRowHeadersWidthSizeMode.DisableResizing;
            DataGridViewRow ro = new DataGridViewRow();
            // Each training row carries a new Guid in its Tag so it can be told apart from other
            // rows independently of its position or contents.
            ro.Tag = Guid.NewGuid();
            gridTrainingSet.Rows.Add(ro);
        }
        #endregion Initialization


        /// <summary>
        /// Applies the Training Set Grid changes to the currentModel instance.
        /// </summary>
        public void SyncTrainingSetGridWithModel() {
            DataGridViewRow[] rows = new DataGridViewRow[currentModel.TrainingSetRows.Count];
            // Three fixed columns (exclude flag, specimen number, name) plus 306 spectrum values.
            // Spectrum value i goes into column i + 3.
            string[] values = new string[309];
            TrainingSetRow currentRow = null;
            this.gridTrainingSet.Rows.Clear();
            int index;
            int index2;

            for (index = 0; index < rows.Count(); index++) {
                try {
                    // A model row that cannot be read is shown as an empty placeholder row.
                    currentRow = currentModel.TrainingSetRows[index];
                } catch {
                    currentRow = new TrainingSetRow(this.currentModel);
                }

                rows[index] = new DataGridViewRow();
                rows[index].HeaderCell.Value = "";
                rows[index].MinimumHeight = 40;
                rows[index].Resizable = DataGridViewTriState.False;
                // The row Tag holds the model row ID, which links the grid row back to its model
                // row.
                rows[index].Tag = currentRow.ID;
                values[0] = currentRow.Exclude.ToString();
                if (currentRow.Exclude == true) {
                    rows[index].DefaultCellStyle.ForeColor = Color.Gray;
                }
                else {
                    rows[index].DefaultCellStyle.ForeColor = Color.Black;
                }
                values[1] = currentRow.SpecimenNumber.ToString();
                values[2] = currentRow.Name;

                for (index2 = 3; index2 < values.Length; index2++) {
                    // A row without spectra shows "0" in every spectrum column, and a shorter row
                    // in the columns past its end.
                    if (currentRow.Spectra == null)
                        values[index2] = "0";
                    else {
                        if (currentRow.Spectra.Length > (index2 - 3))
                            values[index2] = currentRow.Spectra[index2 - 3].ToString();
                        else
                            values[index2] = "0";
                    }
                }

                rows[index].CreateCells(this.gridTrainingSet, values);
                // Mono's check box cell draws only a bool true as ticked, not the string "True".
                rows[index].Cells[EXCLUDE_FROM_TRAINING].Value = currentRow.Exclude;
            }

            if (rows.Count() != 0)
                this.gridTrainingSet.Rows.AddRange(rows);

            foreach (DataGridViewRow row in this.gridTrainingSet.Rows) {
                int specimenNumber = 0;
                // Flags each row whose specimen number parses but has no matching KnownValueRow.
                // Rows whose number does not parse are left unflagged.
                if (int.TryParse(row.Cells[SPECIMEN_NO] == null || row.Cells[SPECIMEN_NO].Value == null ? "" : row.Cells[SPECIMEN_NO].Value.ToString(), out specimenNumber)) {
                    if (this.currentModel.KnownValueRows.Count(x => x.SpecimenNumber == specimenNumber) == 0) {
                        row.ErrorText = "No reference value exists for this specimen";
                    }
                }
            }
        }

        /// <summary>
        /// Performs cell validation whenever the Training Set Grid is edited.
        /// </summary>
        private void gridTrainingSet_CellValidating(
            object sender, 
            DataGridViewCellValidatingEventArgs e) {
            try {
                // Column 0 is the exclude flag and column 2 is the name. All other columns must be
                // numeric.
                if (e.ColumnIndex > 0 &&
                    e.ColumnIndex != 2) //Not the exclude flag or the Name Field
                    ValidateNumericCell(sender, e);
            
            } //Happens if the value is not something we want to allow
            catch (Exception) {
                // Any exception during validation keeps the user in the cell.
                e.Cancel = true;

            }
        }

        /// <summary>
        /// Performs all the necessary steps to create the Model Spectra Grid.
        /// </summary>
        private void SetupModelSpectraGrid() {
            //Adjust the default column header font
            this.gridModelSpectra.ColumnHeadersDefaultCellStyle.Font =
                new Font(this.gridModelSpectra.Font.Name, 11.0f,
                    FontStyle.Regular);

            //Set vertical size
            this.gridModelSpectra.RowTemplate.MinimumHeight = 40;

            //Set the text for the 0,0 cell
            this.gridModelSpectra.TopLeftHeaderCell.Value = "";

            //Set the height of the horizontal header row
            this.gridModelSpectra.ColumnHeadersHeightSizeMode =
                DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            this.gridModelSpectra.ColumnHeadersHeight = 45;

            //Adjust horizontal width of vertical headers
            this.gridModelSpectra.RowHeadersWidth = 30;
            this.gridModelSpectra.RowHeadersWidthSizeMode =
                DataGridViewRowHeadersWidthSizeMode.DisableResizing;

            this.gridModelSpectra.AutomaticColumnPrefix = "Range";
            this.gridModelSpectra.AllowUserToAddRows = false;
            this.gridModelSpectra.AllowUserToDeleteRows = false;

            DataGridViewColumn column = new DataGridViewColumn();
            column.CellTemplate = new DataGridViewTextBoxCell();
            column.Width = 150;
            column.HeaderText = "Range #1";
            column.AutoSizeMode = DataGridViewAutoSizeColumnMode.DisplayedCells;
            column.HeaderCell.Style.Font = this.gridModelSpectra.ColumnHeadersDefaultCellStyle.Font;
            column.SortMode = DataGridViewColumnSortMode.NotSortable;
            column.Width = 150;

            this.gridModelSpectra.Columns.Add(column);
            this.gridModelSpectra.Rows.Add(new DataGridViewRow());

            this.gridModelSpectra.CellValidating +=
                new DataGridViewCellValidatingEventHandler(gridModelSpectra_CellValidating);
        }

        /// <summary>
        /// Applies the Model Spectra Grid changes to the currentModel instance.
        /// </summary>
        private void SyncModelSpectraGridWithModel() {
            // Orphans are collected first and removed afterwards, because SpectraRangeRows cannot
            // be changed while the foreach walks it.
            List<SpectraRangeRow> orphanedSpectraRows = new List<SpectraRangeRow>();

            //Remove data in Spectra list for those columns that no longer exist
            foreach (SpectraRangeRow row in this.currentModel.SpectraRangeRows) {
                if (this.currentModel.KnownValueColumns.Count(x => x.ID == row.KnownValueID) == 0) {
                    orphanedSpectraRows.Add(row);
                }
            }
            while (orphanedSpectraRows.Count > 0) {
                this.currentModel.SpectraRangeRows.Remove(orphanedSpectraRows[0]);
                orphanedSpectraRows.RemoveAt(0);
            }

            //Remove blank cells
            foreach (SpectraRangeRow row in this.currentModel.SpectraRangeRows) {
                // Same two-pass removal for blank ranges inside each row.
                List<SpectraRange> emptyRanges = new List<SpectraRange>();
                foreach (SpectraRange range in row.SpectraRanges) {
                    if (range.Range == "")
                        emptyRanges.Add(range);
                }
                foreach (SpectraRange range in emptyRanges) {
                    row.SpectraRanges.Remove(range);
                } 
            }

            //Make sure that newly added properties are added to the Spectra list
            foreach (KnownValueColumn col in this.currentModel.KnownValueColumns) {
                // Every property column gets exactly one SpectraRangeRow. Later steps rely on
                // this.
                if (this.currentModel.SpectraRangeRows.Count(x => x.KnownValueID == col.ID) == 0) {
                    SpectraRangeRow newRow = new SpectraRangeRow(this.currentModel, col.ID);
                    newRow.KnownValueID = col.ID;
                    this.currentModel.SpectraRangeRows.Add(newRow);
                }
            }

            //Determine 1 more than the max columns of spectra data/ranges to get the
            //formatting right for the Model Spectra Grid control.
            DataGridViewRow[] rows = new DataGridViewRow[this.currentModel.KnownValueColumns.Count()];
            SpectraRangeRow spectraRow = null;
            // Starts at 1, so the grid always has at least one column even when no row has ranges.
            int maxSpectraColumns = 1;
            // Assumes SpectraRangeRows[i] belongs to KnownValueColumns[i], with the same count and
            // order. The row headers at 229 use the same pairing.
            for (int index = 0; index < this.currentModel.KnownValueColumns.Count(); index++) {
                for (int index2 = 0; index2 < this.currentModel.SpectraRangeRows[index].SpectraRanges.Count(); index2++) {
                    if (this.currentModel.SpectraRangeRows[index].SpectraRanges.Count() > maxSpectraColumns)
                        maxSpectraColumns = 
                            this.currentModel.SpectraRangeRows[index].SpectraRanges.Count();
                    
                } 
            }
            bool emptyRow = true;
            for (int index = 0; index < maxSpectraColumns; index++) {
                for (int index2 = 0; index2 < this.currentModel.SpectraRangeRows.Count(); index2++) {
                    spectraRow = this.currentModel.SpectraRangeRows[index2];
                    if (spectraRow.SpectraRanges.Count > 0 && 
                        spectraRow.SpectraRanges.Count() > index &&
                        spectraRow.SpectraRanges[index].Range != "") {
                        emptyRow = false;
                        break;
                    }
                }
            }
            // When any range is filled in, one extra column is added as a blank slot for typing a
            // new range. For example, two ranges give three columns.
            if (!emptyRow)
                maxSpectraColumns += 1; 
            
            //Clear and rebuild the grid control contents
            this.gridModelSpectra.Columns.Clear();

            for (int index = 0; index < maxSpectraColumns; index++) {
                DataGridViewColumn column = new DataGridViewColumn();
                column.CellTemplate = new DataGridViewTextBoxCell();
                column.Width = 150;
                column.AutoSizeMode = DataGridViewAutoSizeColumnMode.DisplayedCells;
                column.HeaderText = "Range #" + (index + 1).ToString();
                column.SortMode = DataGridViewColumnSortMode.NotSortable;

                int columnIndex = this.gridModelSpectra.Columns.Add(column);
                this.gridModelSpectra.Columns[columnIndex].Width = 150;
            }

            float maxWidth = 0;
            float labelWidth = 0;
            // The Graphics object is used only to measure header text.
            Graphics g = this.gridModelSpectra.CreateGraphics();
            this.gridModelSpectra.Rows.Clear();
            for (int index = 0; index < this.currentModel.SpectraRangeRows.Count(); index++) {
                spectraRow = this.currentModel.SpectraRangeRows[index];
                rows[index] = new DataGridViewRow();
                rows[index].HeaderCell.Value = 
                    "Spectra for " + this.currentModel.KnownValueColumns[index].Title;
                rows[index].HeaderCell.Style.Font = this.gridModelSpectra.ColumnHeadersDefaultCellStyle.Font;
                labelWidth = g.MeasureString(rows[index].HeaderCell.Value.ToString(),
                    this.gridModelSpectra.DefaultCellStyle.Font).Width;
                if (labelWidth > maxWidth) {
                    maxWidth = labelWidth;
                } 
                rows[index].MinimumHeight = 40;
                rows[index].Resizable = DataGridViewTriState.False;
                // A property with no ranges gets a default range, shown in the cell and also added
                // to the model.
                if (spectraRow.SpectraRanges.Count == 0) {
                    string[] values = new string[]{
                        "729 - 975 nm"};
                    rows[index].CreateCells(this.gridModelSpectra, values);

                    SpectraRange newRange = new Data.SpectraRange(spectraRow);
                    newRange.Range = "729nm - 975 nm";
                    spectraRow.SpectraRanges.Add(newRange);
                }
                else {
                    string[] values = new string[maxSpectraColumns];
                    for (int index2 = 0; index2 < maxSpectraColumns; index2++) {
                        if ((spectraRow.SpectraRanges.Count - 1) >= index2)
                            values[index2] = spectraRow.SpectraRanges[index2].Range;
                    }
                    // Rows shorter than the widest row leave their last cell blank as the entry
                    // slot.
                    if (spectraRow.SpectraRanges.Count < maxSpectraColumns)
                        values[values.Length - 1] = "";
                    rows[index].CreateCells(this.gridModelSpectra, values);
                } 
            }
            g.Dispose();

            this.gridModelSpectra.Rows.AddRange(rows);
            // Row headers are sized to the widest measured "Spectra for ..." label plus 40 px. The
            // grid width then covers all columns, the headers and a 20 px margin.
            this.gridModelSpectra.RowHeadersWidth = (int)maxWidth + 40;
            this.gridModelSpectra.Width = this.gridModelSpectra.Columns.GetColumnsWidth(DataGridViewElementStates.None) +
                this.gridModelSpectra.RowHeadersWidth + 20;
        }

        /// <summary>
        /// Handles cell validation for the Model Spectra Grid.
        /// </summary>
        private void gridModelSpectra_CellValidating(
            object sender,
            DataGridViewCellValidatingEventArgs e) {

            try {
                if (!this.Enabled)
                    return;

                //Prevent any validation or changes on the new record row
                if (this.gridModelSpectra.Rows[e.RowIndex].IsNewRow) {
                    e.Cancel = true;
                    return;
                }

                //Do not allow edits to "return" a value without being in the edit mode
                if (!this.gridModelSpectra.IsCurrentCellInEditMode)
                    return;

                string value = e.FormattedValue.ToString();
                // A rejected entry never blocks the user. A blank entry stays blank and any other
                // entry is cleared; Cancel is then reset so the cell can be left.
                e.Cancel = !ValidateModelSpectraRange(ref value);
                if (e.Cancel) {
                    if (value.Trim().Length == 0) {
                        this.gridModelSpectra.Rows[e.RowIndex].Cells[e.ColumnIndex].Value = value;
                        this.gridModelSpectra.EditingControl.Text = value;
                        this.gridModelSpectra.UpdateCellValue(e.ColumnIndex, e.RowIndex);
                        e.Cancel = false;
                    }
                    else {
                        this.gridModelSpectra.Rows[e.RowIndex].Cells[e.ColumnIndex].Value = "";
                        this.gridModelSpectra.EditingControl.Text = "";
                        this.gridModelSpectra.UpdateCellValue(e.ColumnIndex, e.RowIndex);
                        e.Cancel = false;
                    } 
                } else {
                    this.gridModelSpectra.Rows[e.RowIndex].Cells[e.ColumnIndex].Value = value;
                    this.gridModelSpectra.EditingControl.Text = value;
                    this.gridModelSpectra.UpdateCellValue(e.ColumnIndex, e.RowIndex);
                }

                // Model and graph are refreshed after every accepted or cleared entry. An
                // exception in either is caught below and cancels the edit.
                this.ApplyModelSpectraGridChanges();
                this.RenderSpectraGraph();
            
            //Happens if the value is not something we want to allow
            } catch (Exception) {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Handles range validation for the Model Spectra Grid.
        /// </summary>
        private bool ValidateModelSpectraRange(ref string aValue) {
            try {
                // Strips "nm" and splits on '-', so "729nm - 975 nm" gives "729 " and " 975 ". A
                // minus sign in either number adds a part, and the entry is then rejected by the
                // length check.
                string[] rangePoints = aValue.Replace("nm", "").Split(new char[] { '-' });
                if (rangePoints.Length != 2)
                    return false;

                int startIndex = -1;
                int endIndex = -1;
                float[] wavelengths;
                float temp = 0;
                // An unreadable start value becomes 0, so the start snaps to the first model
                // wavelength. An unreadable end value still throws, and the catch returns false.
                if (!float.TryParse(rangePoints[0], out temp))
                    rangePoints[0] = "0";

                // Orders the two bounds, so "975 - 729" is accepted the same way as "729 - 975".
                if (float.Parse(rangePoints[0]) < float.Parse(rangePoints[1]))
                    wavelengths = new float[] {
                        float.Parse(rangePoints[0]),float.Parse(rangePoints[1])
                    };
                else
                    wavelengths = new float[] {
                        float.Parse(rangePoints[1]),float.Parse(rangePoints[0])
                    };

                // Snaps each bound to the first model wavelength at or above it. Assumes
                // ModelWavelengths is ascending.
                for (int index = 0; index < this.currentModel.ModelWavelengths.Length; index ++) {
                    if (this.currentModel.ModelWavelengths[index] >= wavelengths[0] &&
                        startIndex == -1)
                        startIndex = index;

                    if (this.currentModel.ModelWavelengths[index] >= wavelengths[1] &&
                        endIndex == -1) {
                        endIndex = index;
                        break;
                    }
                }

                // A start above every wavelength falls back to the first one, and an end above
                // every wavelength falls back to the last one.
                if (startIndex == -1)
                    startIndex = 0;

                if (endIndex == -1)
                    endIndex = this.currentModel.ModelWavelengths.Length - 1;

                // Widens a one-point range to two points. If both bounds land on the last
                // wavelength, the index runs past the end, the exception is caught and the entry
                // is rejected.
                if (startIndex == endIndex)
                    endIndex++;
                // Rewrites the caller's text in the canonical "start - end nm" form, using the
                // snapped wavelengths.
                aValue = this.currentModel.ModelWavelengths[startIndex] + " - " +
                    this.currentModel.ModelWavelengths[endIndex] + " nm";

                return true;
            } catch (Exception) {
                return false;
            }
        }

        /// <summary>
        /// Checks the validity of a numeric cell value.
        /// </summary>
        private void ValidateNumericCell(object sender, DataGridViewCellValidatingEventArgs e) {
            double temp = 0;
            DataGridView d = (DataGridView)sender;

            if (!e.Cancel)
                if (!double.TryParse(e.FormattedValue.ToString(), out temp))
                    if (e.FormattedValue.ToString().Trim().Length > 0) {
                        // Empty or whitespace text is allowed, and any other text must parse as a
                        // double. Validation already cancelled earlier is left as is.
                        e.Cancel = true;
                    }
        }

        private void SetRandomColors() {
            // One color for each of 65535 values. Each channel is drawn from 0 to 254, and colors
            // are redrawn until their brightness is at least 0.5, so every color stays light.
            randomColors = new Color[65535];
            //Sets random colors for all possible values of 16 bit integers
            Random r = new Random();
            for (int i = 0; i < randomColors.Length; i++) {
                do {
                    randomColors[i] = Color.FromArgb(r.Next(0, 255), r.Next(0, 255), r.Next(0, 255));
                } while (randomColors[i].GetBrightness() < 0.5f);
            }
        }

        private PointF[] getPointsFromValues(
            float aWidth,
            float min,
            float max,
            float aHeight, 
            float[] aValues) {

            // Works on a copy, so the masking below never changes the model's spectra.
            float[] values = (float[])aValues.Clone();
            try {
                // Maps a wavelength to a value index as (nm - 285) / 3. A start of 300 gives index
                // 5, so values 0 to 4 are zeroed. An unreadable entry leaves this side unmasked.
                for(int x = 0; x < (int.Parse(lstStartWavelength.Text) - 285) / 3; x++)
                {
                    values[x] = 0;
                }
            }
            catch { }
            try {
                // An end of 1200 gives index 305, so values from 305 onward are zeroed. An index
                // past the array length throws and is swallowed by the catch.
                for (int x = ((int.Parse(lstEndWavelength.Text)) - 285) / 3; x < 308; x++) {
                    values[x] = 0;
                }
            }
            catch { }

            float xOffset = (float)(Math.Abs(Math.Min(picSpectraGraph.currentX, 0)) / picSpectraGraph.Width);
            float visibleWidth = (float)(picSpectraGraph.Width * picSpectraGraph.Zoom);
            // Spreads 306 steps across the given width.
            float stepWidth = aWidth / 306F;
            List<PointF> points = new List<PointF>();
            PointF point = new PointF();

            // Splits the height by the data range. With min = -1 and max = 3, the origin sits at
            // 75% of the height: positive values use the 0.75 share above it and negative values
            // use the 0.25 share below it.
            float negativePercentage = (float)(Math.Abs(max) / (Math.Abs(min) + Math.Abs(max)));
            float positivePercentage = (float)(Math.Abs(min) / (Math.Abs(min) + Math.Abs(max)));
            
            float origin = (float)(aHeight * negativePercentage);
            float offset = (float)(0);
            // The height is reduced after the origin is set, so peaks reach only 85% of their
            // share.
            aHeight = aHeight * 0.85F;

            for (int index = 0; index < values.Length; index++) {
                float xPos = (float) (stepWidth * (index));
                // Keeps only points from the scroll position up to two control widths beyond it,
                // which limits how many points are drawn.
                bool aboveScrollPos = xPos > (visibleWidth * xOffset);
                bool belowVisibleWidth = (xPos) < (visibleWidth * xOffset) + picSpectraGraph.Width * 2;
                if (aboveScrollPos && belowVisibleWidth) {
                    point.X = (float)Math.Min(xPos, aWidth) - stepWidth;
                    if (values[index] < 0) {
                        point.Y = (float)origin + (float)((float)values[index] / (float)min * (aHeight * positivePercentage));
                        point.Y = point.Y - (float)(offset / 2);
                    } else {
                        point.Y = (float)origin - (float)((float)values[index] / (float)max * (aHeight * negativePercentage));
                        point.Y = point.Y - (float)(offset / 2);
                    }
                    // When min and max are both 0 the division gives NaN, and such points are
                    // pinned to the top.
                    if (double.IsNaN((double)point.Y)) {
                        point.Y = 0;
                    }
                    points.Add(point);                
                }
            }
            // A closing point at the right edge on the baseline.
            points.Add(new PointF(aWidth, origin - (float)(offset / 2)));
            return points.ToArray();
        }

        /// <summary>
        /// Redraws the spectra graph.
        /// </summary>
        public void RenderSpectraGraph() {
            this.UpdateSpectraGraphData();
            this.BuildSpectraGraphBitmap(
                this.picSpectraGraph.Width,
                this.picSpectraGraph.Height);
        }

        /// <summary>
        /// Detects the mouse event to highlight a spectra in the Spectra Graph.
        /// </summary>
        private void picSpectraGraph_MouseUp(object sender, MouseEventArgs e) {
            //Captures a Ctrl + Left Click event
            if (Control.ModifierKeys.HasFlag(Keys.Control)) {
                this.Cursor = Cursors.WaitCursor;

                float[] pointsMinMax = this.getPointsMinMax();
                float min = pointsMinMax[0];
                float max = pointsMinMax[1];
                int closestValue = -1;
                int currentCount = -1;
                int stepping = 5;
                // The grid has one more row than there are spectra, so its row count is reduced by
                // 1. Index ctr in the model matches the same grid row index.
                PointF[][] pps = new PointF[this.gridTrainingSet.Rows.Count - 1][];
                // When min equals max every curve is flat. Nothing is built, so no curve can be
                // hit.
                if (min != max) {
                    for (int ctr = 0; ctr < this.currentModel.TrainingSetRows.Count(); ctr++) {
                        if (this.currentModel.TrainingSetRows[ctr].Exclude == false) {
                            pps[ctr] = getPointsFromValues(
                                (int)(this.picSpectraGraph.BackgroundImage.Width * this.picSpectraGraph.Zoom),
                                min,
                                max,
                                (int)(this.picSpectraGraph.BackgroundImage.Height * this.picSpectraGraph.Zoom),
                                this.currentModel.TrainingSetRows[ctr].Spectra);
                        }
                    }
                }

                // Moves the click into the scrolled, zoomed drawing space.
                PointF clickPoint = new PointF(e.X - (float)(this.picSpectraGraph.currentX * this.picSpectraGraph.Zoom),
                    e.Y - (float)(this.picSpectraGraph.currentY * this.picSpectraGraph.Zoom));
                System.Drawing.Drawing2D.GraphicsPath gp = new System.Drawing.Drawing2D.GraphicsPath();

                //Step through outward from the cursor pt to get the closest point to the left 
                for (int pointOffset = 1; pointOffset < stepping; pointOffset += stepping / 5) {
                    closestValue = -1;
                    currentCount = -1;
                    for (int valueIndex = 0; valueIndex < this.gridTrainingSet.Rows.Count - 1; valueIndex++) {
                        if (min != max) {
                            PointF[] points = pps[valueIndex];
                            if (points != null && points.Count() > 2) {
                                bool result = false;
                                gp.Reset();
                                gp.AddLines(points);
                                // Mono's libgdiplus lacks GdipWidenPath; the outline test with the same pen asks the same.
                                result = gp.IsOutlineVisible(clickPoint, new Pen(Color.Black, (float)pointOffset));
                                if (result) {
                                    currentCount += 1;
                                    // When several curves are hit, the last one wins.
                                    closestValue = valueIndex;
                                }
                            }                        
                        }
                    }
                    if (currentCount != 1 && currentCount != -1)
                        break;
                }

                if (closestValue != -1) {
                    if (!(this.gridTrainingSet.SelectionMode == DataGridViewSelectionMode.FullRowSelect))
                        this.gridTrainingSet.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
                    // Shift with Ctrl selects only this row. Ctrl alone toggles the row's
                    // selection.
                    if (Control.ModifierKeys.HasFlag(Keys.Shift)) {
                        this.gridTrainingSet.ClearSelection();
                        this.gridTrainingSet.Rows[closestValue].Selected = true;
                    }
                    else
                        this.gridTrainingSet.Rows[closestValue].Selected = !this.gridTrainingSet.Rows[closestValue].Selected;

                }
                if (currentCount > -1) {
                    this.picSpectraGraph.Invalidate();
                    this.picSpectraGraph.Refresh();
                }
                this.Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Resets the Spectra Graph to its default zoom level and scroll position.
        /// </summary>
        private void ResetSpectraGraphView() {
            this.UpdateSpectraGraphData();
            this.BuildSpectraGraphBitmap(
                this.picSpectraGraph.Width,
                this.picSpectraGraph.Height);
            // The view is reset after the bitmap is rebuilt at the control size.
            this.picSpectraGraph.Zoom = 1.0;
            this.picSpectraGraph.currentY = 0;
            this.picSpectraGraph.currentX = 0;
            this.picSpectraGraph.Invalidate();
        }

        /// <summary>
        /// Performs zoom functionality for the Spectra Graph.
        /// </summary>
        private void picSpectraGraph_KeyDown(object sender, KeyEventArgs e) {
            if (e.KeyCode == Keys.ControlKey)
                this.picSpectraGraph.Cursor = Cursors.SizeAll;
            else
                this.picSpectraGraph.Cursor = Cursors.Default;

            // Each + or - key press changes the zoom by 0.1.
            if (e.KeyCode == Keys.Oemplus || e.KeyCode == Keys.Add)
                this.picSpectraGraph.Zoom = this.picSpectraGraph.Zoom + 0.1;
            else if (e.KeyCode == Keys.OemMinus || e.KeyCode == Keys.Subtract) {
                this.picSpectraGraph.Zoom = this.picSpectraGraph.Zoom - 0.1;
            }
        }

        /// <summary>
        /// Performs double click actions for the Spectra Graph.
        /// </summary>
        private void picSpectraGraph_DoubleClick(object sender, EventArgs e) {
        }

        /// <summary>
        /// Paints the spectra graph: wavelength ruler, range and hunting highlights, then one curve
        /// per non-excluded training row. Everything inside is marshalled through Invoke, so the
        /// body runs on the UI thread.
        /// </summary>
        private void picSpectraGraph_Paint(object sender, PaintEventArgs e)
        {
            // Any notation other than exactly "nm" switches the ruler labels to wavenumbers in
            // cm-1.
            bool useCM = false;
            if (!mnuSetupAdvancedWavelengthNotationValue.Text.Equals("nm")) useCM = true;

            Graphics g = e.Graphics;
            // Pan offset is scaled by zoom so every coordinate after this is in unpanned, zoomed
            // image space.
            g.TranslateTransform((float)picSpectraGraph.currentX * (float)picSpectraGraph.Zoom, (float)picSpectraGraph.currentY * (float)picSpectraGraph.Zoom);
            g.Clear(Color.SlateGray);

			Invoke(new MethodInvoker(() =>
			{
	            float width = picSpectraGraph.BackgroundImage.Width * (float)picSpectraGraph.Zoom;
	            float height = picSpectraGraph.BackgroundImage.Height * (float)picSpectraGraph.Zoom;
	            float stepUpNM = 30;

	            // Larger zoom gives a smaller step, so ruler cells stay readable; at zoom 1 each
	            // label covers 13 columns.
	            if (picSpectraGraph.Zoom > 20) stepUpNM = 1;
	            else if (picSpectraGraph.Zoom > 10) stepUpNM = 2;
	            else if (picSpectraGraph.Zoom > 5) stepUpNM = 3;
	            else if (picSpectraGraph.Zoom > 2) stepUpNM = 6;
	            else if (picSpectraGraph.Zoom >= 1) stepUpNM = 13;
	            else if (picSpectraGraph.Zoom > 0.5) stepUpNM = 16;
	            else stepUpNM = 24;

	            // The graph width is split into 306 equal columns; ModelWavelengths indices are
	            // mapped onto these columns. At width 612, pixelStep is 2 and a 13-column cell is
	            // 26 pixels wide.
	            float pixelStep = width / 306;
	            float pixelsStepUp = pixelStep * stepUpNM;
	            int drawnPixels = (int)(width / pixelStep);

	            List<float> lineX = new List<float>();
	            List<float> wavelength = new List<float>();
	            // Reading the first and last entries assumes ModelWavelengths is non-empty; an
	            // empty array throws here.
	            float lastMaxWaveLength = currentModel.ModelWavelengths[currentModel.ModelWavelengths.Length - 1];
	            float minWaveLength = currentModel.ModelWavelengths[0];

	            // The loop counts in columns, not pixels, but stops on width, so most passes are
	            // rejected by the thisLine check.
	            for (float i = 0; i < width; i += Math.Abs(stepUpNM))
	            {
	                float thisLine = (float)i * (float)pixelStep;
	                if (thisLine < width)
	                {
	                    lineX.Add(i * pixelStep);
	                    // Column position is turned into a ModelWavelengths index by proportion
	                    // and clamped to 304, so the roundDown2 index (at most 305) never falls
	                    // below it.
	                    int roundUp = (int)Math.Round(currentModel.ModelWavelengths.Length * (thisLine / width));
	                    if(roundUp > 304) roundUp = 304;
	                    int roundDown = (int)Math.Round(currentModel.ModelWavelengths.Length * (((float)i + stepUpNM) * (float)pixelStep / width));
	                    int roundDown2 = Math.Min(roundDown, 305);

	                    Font drawingFont = new Font("Segoe UI", 8);
	                    float thisWavelength = currentModel.ModelWavelengths[Math.Min(currentModel.ModelWavelengths.Length - 1, (int)i)];

	                    float averageWavelength = 0;

	                    if (stepUpNM == 1) averageWavelength = currentModel.ModelWavelengths[roundUp];
	                    else
	                    {
	                        try
	                        {
	                            // The label value is the midpoint between the cell's first and
	                            // last wavelength; an index past the array end leaves it at 0.
	                            averageWavelength = currentModel.ModelWavelengths[roundUp] + ((currentModel.ModelWavelengths[roundDown2] - currentModel.ModelWavelengths[roundUp]) / 2);
	                        }
	                        catch (Exception) {}
	                    }

	                    wavelength.Add(averageWavelength);
	                }
	            }

	            // Drawable width ends one full ruler cell past the last line, so the final cell is
	            // complete. This throws if lineX stayed empty.
	            float drawingWidth = (float)(lineX[lineX.Count - 1] + pixelsStepUp);
	            float actualPixels = drawingWidth / 306;

	            g.FillRectangle(new SolidBrush(Color.FromArgb(255, 64, 64, 64)), 0, 0, drawingWidth, height);

	            Color rowHighlightColor;

				// Tab index 3 with analysis graph 4 or 7 marks the chart's chosen pixel;
				// chartPixel of -1 means none is chosen.
				if(tcModel.SelectedIndex == 3)
	            {
	                if (cboAnalysisGraph.SelectedIndex == 4 || cboAnalysisGraph.SelectedIndex == 7)
	                {
	                    if (chartPixel != -1)
	                    {
	                        rowHighlightColor = Color.FromArgb(128, SystemColors.Highlight);
	                        // Offset by one column to the right of chartPixel.
	                        g.FillRectangle(new SolidBrush(rowHighlightColor), (chartPixel * pixelStep) + pixelStep, 0, pixelStep, height);
	                    }
	                }
	            }

	            if (tcModel.SelectedTab == tpModelSpectra)
	            {
	                Color brightnessColorBase = Color.FromArgb(128, Color.ForestGreen);
	                if (tcModel.SelectedTab == tpModelSpectra && pnlWavelengthHunt.Visible)
	                {
	                    if (currentModel.huntingResults != null)
	                    {
	                        // The hunting reference index comes from the combo box; a
	                        // SelectedIndex of -1 throws here.
	                        if (currentModel.huntingResults[cboHuntingReferenceValues.SelectedIndex].Count > 0)
	                        {
	                            float[] modelWavelengths = new float[currentModel.huntingResults[cboHuntingReferenceValues.SelectedIndex].Count];
	                            int wlCount = currentModel.huntingResults[cboHuntingReferenceValues.SelectedIndex].Count;
	                            double MaxR2 = 0;
	                            double MinR2 = 0;

	                            for (int i = 0; i < modelWavelengths.Length; i++)
	                            {
	                                // MinR2 starts at 0 and only updates while it is above 0, so
	                                // it stays 0 and brightness below is R2 divided by MaxR2.
	                                if (currentModel.huntingResults[cboHuntingReferenceValues.SelectedIndex][i].R2 > MaxR2)
	                                {
	                                    MaxR2 = currentModel.huntingResults[cboHuntingReferenceValues.SelectedIndex][i].R2;
	                                }
	                                else if (currentModel.huntingResults[cboHuntingReferenceValues.SelectedIndex][i].R2 < MinR2 && MinR2 > 0)
	                                {
	                                    MinR2 = currentModel.huntingResults[cboHuntingReferenceValues.SelectedIndex][i].R2;
	                                }
	                            }
	                
	                            for(int j = 0; j < modelWavelengths.Length; j++)
	                            {
	                            	// Hunting results hold a wavelength in Pixel; IndexOf finds
	                            	// its column and gives -1 when there is no exact match.
	                            	int pixelWL = Array.IndexOf(currentModel.ModelWavelengths, currentModel.huntingResults[cboHuntingReferenceValues.SelectedIndex][j].Pixel);

	                            	int pixelWLNextWL = pixelWL + 1;

	                            	// Alpha is R2 scaled to 0–255 and clamped, so a negative R2 is
	                            	// fully transparent.
	                            	int alpha = (int)Math.Max(0, Math.Min(255, 255 * currentModel.huntingResults[cboHuntingReferenceValues.SelectedIndex][j].R2));

	                            	Color brightnessColor = Color.FromArgb(alpha, brightnessColorBase);
	                                float pointBrightness = (float)((currentModel.huntingResults[cboHuntingReferenceValues.SelectedIndex][j].R2 - MinR2) / (MaxR2 - MinR2));
	                                // Brightness is clamped to 0.01–1 so the palette lookup stays
	                                // inside the blaze range.
	                                brightnessColor = Color.FromArgb(alpha, getColorForBrightness((float)Math.Max(Math.Min(pointBrightness, 1), 0.01)));

	                                g.FillRectangle(new SolidBrush(brightnessColor), pixelWL * pixelStep, 0, (pixelWLNextWL - pixelWL) * pixelStep, height);
	                            }
	                        }
	                    }
	                }

	                rowHighlightColor = Color.FromArgb(128, SystemColors.Highlight);

	                foreach (DataGridViewCell selectedCell in gridModelSpectra.SelectedCells)
	                {
	                    try
	                    {
	                        if (selectedCell.Value != null)
	                        {
	                            // Range columns are checked against row 0 only; rows with fewer
	                            // ranges rely on the catch below.
	                            if (selectedCell.RowIndex < currentModel.SpectraRangeRows.Count() && currentModel.SpectraRangeRows[0].SpectraRanges.Count() > selectedCell.ColumnIndex)
	                            {
	                                int firstPixel = currentModel.SpectraRangeRows[selectedCell.RowIndex].SpectraRanges[selectedCell.ColumnIndex].FirstPixel;
	                                int lastPixel = currentModel.SpectraRangeRows[selectedCell.RowIndex].SpectraRanges[selectedCell.ColumnIndex].LastPixel;

	                                // The highlight spans FirstPixel through LastPixel, the last
	                                // pixel's own column included.
	                                g.FillRectangle(new SolidBrush(rowHighlightColor), firstPixel * pixelStep, 0, (lastPixel - firstPixel + 1) * pixelStep, height);
	                            }
	                        }
	                    }
	                    catch (Exception) {}
	                }
	            }

	            float[] pointsMinMax = getPointsMinMax();
	            float pointsMin = pointsMinMax[0];
	            float pointsMax = pointsMinMax[1];

	            Color dotColor = Color.White;
	            int dotColorAlpha = 0;
	            
	            // Unselected spectra are drawn fainter while training rows are selected.
	            int allSpectraAlpha = gridTrainingSet.SelectedRows.Count > 0 ? 32 : 64;
	            
	            g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
	            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

	            DataGridViewSelectedRowCollection selectedTrainingRows = gridTrainingSet.SelectedRows;
	            List<int> selectedColumns = new List<int>();
	            
				if(tcModel.SelectedTab == tpTrainingSet && selectedTrainingRows.Count == 0  && gridTrainingSet.SelectedColumns.Count > 0)
				{
					foreach(DataGridViewColumn sc in gridTrainingSet.SelectedColumns)
					{
						selectedColumns.Add(sc.Index);
					}
				}
	            
	            // Ruler labels stay pinned to the visible top edge when panned down; below zoom 1
	            // they sit at the image top.
	            float penOffset = Math.Max((float)(picSpectraGraph.currentY * picSpectraGraph.Zoom) * -1f, 0);

	            if (picSpectraGraph.Zoom < 1)
	            {
	                penOffset = 0;
	            }

	            for (float i = 0; i < drawingWidth; i += stepUpNM)
	            {
	                float thisLine = (float)i * (float)pixelStep;
	                int roundUp = (int)Math.Round(currentModel.ModelWavelengths.Length * (thisLine / width));

	                // roundUp is capped at 305 so the ModelWavelengths[roundUp] reads below have
	                // an index within 306 entries.
	                if (thisLine <= drawingWidth && roundUp <= 305)
	                {
	                    int roundDown = (int)Math.Round(currentModel.ModelWavelengths.Length * (((float)i + stepUpNM) * (float)pixelStep / width));
	                    int roundDown2 = Math.Min(roundDown, 305);

	                    Font drawingFont = new Font("Segoe UI", 8);

	                    float averageWavelength = 0;
	                    float halfStepWavelength = 0;

	                    try
	                    {
	                        halfStepWavelength = (currentModel.ModelWavelengths[roundDown2] - currentModel.ModelWavelengths[roundUp]) / 2;
	                    }
	                    catch (Exception)
	                    {
	                        halfStepWavelength = 0;
	                    }

	                    if (stepUpNM == 1) averageWavelength = currentModel.ModelWavelengths[roundUp];
	                    else averageWavelength = currentModel.ModelWavelengths[roundUp] + halfStepWavelength;

	                    string wavelengthLabel = "";

	                    if (useCM)
	                    {
	                        drawingFont = new Font("Segoe UI", 8);
	                        // Converts nm to cm-1: 1e7 / 1000 nm gives 10000 cm-1.
	                        float wavenumber = 10000000f / averageWavelength;
	                        wavelengthLabel = wavenumber.ToString("#") + "cm-1";
	                    }
	                    else
	                    {
	                        wavelengthLabel = averageWavelength + "nm";
	                    }

	                    SizeF labelSize = g.MeasureString(wavelengthLabel, drawingFont);

	                    // The gradient runs from the cell's start wavelength to its end
	                    // wavelength, so the band is colored by the spectrum it covers.
	                    Color startColor = Color.FromArgb(200, ColorUtils.getColorFromWaveLength(averageWavelength - halfStepWavelength));
	                    Color endColor = Color.FromArgb(200, ColorUtils.getColorFromWaveLength(averageWavelength + halfStepWavelength));

	                    System.Drawing.Drawing2D.LinearGradientBrush labelBrush = new System.Drawing.Drawing2D.LinearGradientBrush(new RectangleF(i * pixelStep, penOffset, pixelsStepUp, labelSize.Height * 1.1f), startColor, endColor, 0f);
	                    g.FillRectangle(labelBrush, i * pixelStep, penOffset, pixelsStepUp, labelSize.Height * 1.1f);

	                    // Labels are skipped at the widest step (24, zoom at or below 0.5), where
	                    // they would overlap.
	                    if (stepUpNM < 23)
	                    {
	                        // Black text on the bright green–yellow span (480–590 nm), white
	                        // elsewhere.
	                        Color labelColor = (averageWavelength > 480 && averageWavelength < 590) ? Color.Black : Color.White;
	                        g.DrawString(wavelengthLabel, drawingFont, new SolidBrush(labelColor), i * pixelStep + (pixelsStepUp / 2 - labelSize.Width / 2) - 1, penOffset + 1);
	                    }

	                    // Faint grid line at each cell's left edge, drawn under the spectra.
	                    g.DrawLine(new Pen(Color.FromArgb(8, Color.White), 1), i * pixelStep, penOffset, i * pixelStep, height);
	                }
	            }

	            float valueRange = 0;
	            float minValue = 0;
	            float maxValue = 0;
	            int referenceValueIndex = -1;
	            bool useAlternateColors = false;
	            Color spectraColor = Color.FromArgb(255, Color.White);

	            // On any tab other than the first, curves are colored by a reference value; the
	            // index source depends on the tab or the hunting panel.
	            if (tcModel.SelectedIndex != 0)
	            {
	                allSpectraAlpha = 10;
	                List<float> referenceValues = new List<float>();

	                if (pnlWavelengthHunt.Visible)
	                {
	                    useAlternateColors = true;
	                    referenceValueIndex = cboHuntingReferenceValues.SelectedIndex;
	                }
	                else if (tcModel.SelectedIndex == 1 && gridReferenceValues.CurrentCell != null && gridReferenceValues.CurrentCell.ColumnIndex > 0)
	                {
	                    // Column 0 of the reference grid is the specimen number, so value columns
	                    // are offset by one.
	                    referenceValueIndex = gridReferenceValues.CurrentCell.ColumnIndex - 1;
	                }
	                else if (tcModel.SelectedIndex == 2)
	                {
	                    useAlternateColors = true;
	                    if (gridModelSpectra.CurrentCell == null) referenceValueIndex = -1;
	                    else referenceValueIndex = gridModelSpectra.CurrentCell.RowIndex;
	                }

	                if (referenceValueIndex > -1)
	                {
	                    for (int i = 0; i < currentModel.TrainingSetRows.Count(); i++)
	                    {
	                        TrainingSetRow trainingSetRow = currentModel.TrainingSetRows[i];

	                        for (int j = 0; j < currentModel.KnownValueRows.Count(); j++)
	                        {
	                            if (currentModel.KnownValueRows[j].SpecimenNumber == trainingSetRow.SpecimenNumber)
	                            {
	                                float thisValue = currentModel.KnownValueRows[j].Values[referenceValueIndex];
	                                if (!float.IsNaN(thisValue)) referenceValues.Add(thisValue);
	                            }
	                        }
	                    }

	                    if (referenceValues.Count == 0)
	                    {
	                        maxValue = 0;
	                        minValue = 0;
	                    }
	                    else
	                    {
	                        minValue = referenceValues.Min();
	                        maxValue = referenceValues.Max();
	                        valueRange = maxValue - minValue;
	                    }
	                }
	            }
	           
	            for (int i = 0; i < currentModel.TrainingSetRows.Count(); i++)
	            {
	                TrainingSetRow trainingSetRow = currentModel.TrainingSetRows[i];

	                try
	                {
	                    // When every plotted value is equal, no curves are drawn, which avoids a
	                    // zero vertical scale.
	                    if (pointsMin != pointsMax)
	                    {
	                        if (selectedRows.Contains(i))
	                        {
	                            dotColor = randomColors[i];
	                            dotColorAlpha = 255;
	                        }
	                        else if (referenceValueIndex > -1 && selectedRows.Count == 0)
	                        {
	                            for (int j = 0; j < currentModel.KnownValueRows.Count(); j++)
	                            {
	                                if (currentModel.KnownValueRows[j].SpecimenNumber == trainingSetRow.SpecimenNumber)
	                                {
	                                    float thisValue = currentModel.KnownValueRows[j].Values[referenceValueIndex];
	                                    // Brightness has a floor of 0.001 so the lowest value
	                                    // still maps into the palette.
	                                    float brightness = Math.Max((thisValue - minValue) / valueRange, 0.001f);

	                                    if (!float.IsNaN(valueRange) && valueRange != 0)
	                                    {
	                                        if (useAlternateColors) dotColor = getColorForBrightness2(brightness);
	                                        else dotColor = getColorForBrightness(brightness);
	                                    }
	                                    else
	                                    {
	                                        dotColor = Color.White;
	                                    }

	                                    dotColorAlpha = 96;

	                                    if (tcModel.SelectedTab == tpReferenceValues && gridReferenceValues.SelectedCells.Count == 1 && !gridReferenceValues.CurrentRow.IsNewRow)
	                                    {
	                                        int specimenNumber = 0;
	                                        // The selected reference grid row's specimen is drawn
	                                        // opaque white to stand out.
	                                        if (int.TryParse(gridReferenceValues.Rows[gridReferenceValues.SelectedCells[0].RowIndex].Cells[0].Value.ToString(), out specimenNumber) && specimenNumber == trainingSetRow.SpecimenNumber)
	                                        {
	                                            dotColor = Color.White;
	                                            dotColorAlpha = 255;
	                                        }
	                                    }
	                                    // Only the first known-value row matching the specimen is
	                                    // used.
	                                    break;
	                                }
	                            }
	                        }
	                        else
	                        {
	                            dotColor = spectraColor;
	                            dotColorAlpha = allSpectraAlpha;
	                        }

	                        if (trainingSetRow.Exclude == false)
	                        {
	                            PointF[] points = getPointsFromValues(drawingWidth, pointsMin, pointsMax, height, trainingSetRow.Spectra);
	                            Pen spectraPen = new Pen(new SolidBrush(Color.FromArgb(dotColorAlpha, dotColor)), 1);
	                            spectraPen.EndCap = System.Drawing.Drawing2D.LineCap.RoundAnchor;
	                            spectraPen.StartCap = System.Drawing.Drawing2D.LineCap.RoundAnchor;
	                            spectraPen.LineJoin = System.Drawing.Drawing2D.LineJoin.Round;
	                            g.DrawCurve(spectraPen, points, 0f);
	                        }
	                    }
	                }
	                catch (Exception) {}
	            }

	            // penHatchSize, pointsMaxScaled and visibleRectangle are computed but never read
	            // before Flush.
	            float penHatchSize = ((lastMaxWaveLength - currentModel.ModelWavelengths[0]) / width);
	            float pointsMaxScaled = (0 - pointsMin) / (pointsMax - pointsMin);

	            Control visibleControl = picSpectraGraph;
	            Rectangle visibleRectangle = visibleControl.RectangleToScreen(visibleControl.ClientRectangle);
	            // Clips to every ancestor's client area in screen space to get the part of the
	            // graph actually on screen.
	            for (; visibleControl != null; visibleControl = visibleControl.Parent)
	            {
	                visibleRectangle = Rectangle.Intersect(visibleRectangle, visibleControl.RectangleToScreen(visibleControl.ClientRectangle));
	            }
	            visibleRectangle = picSpectraGraph.RectangleToClient(visibleRectangle);

	            g.Flush();
            }));
		}

		/// <summary>
		/// Makes a blank SlateGray background whose size sets the zoomed width and height used by
		/// Paint.
		/// </summary>
		public void BuildSpectraGraphBitmap(int aWidth, int aHeight)
        {
            int drawingWidth = aWidth;
            int imageHeight = aHeight;
            Bitmap spectraBitmap = new Bitmap(drawingWidth, imageHeight);
            Graphics g = Graphics.FromImage(spectraBitmap);
            g.Clear(Color.SlateGray);
            g.Dispose();
            if (picSpectraGraph.BackgroundImage != null)
                picSpectraGraph.BackgroundImage.Dispose();
            picSpectraGraph.BackgroundImage = new Bitmap(spectraBitmap);
            spectraBitmap.Dispose();
        }

		/// <summary>
		/// Maps brightness 0–1 to a blaze palette entry; an index out of range gives white.
		/// </summary>
		public Color getColorForBrightness(float aBrightness)
		{
			try
			{
				return blaze[(int)(aBrightness * (blaze.Count() - 1))];
			}
			catch (Exception)
			{
				return Color.White;
			}
		}
		
		public Color getColorForBrightness2(float aBrightness)
		{
			return Color.Black;
		}
		
		public Color getColorForBrightness3(float aBrightness)
		{
			// Abs makes negative brightness mirror positive values.
			return blaze3[(int)(Math.Abs(aBrightness) * (blaze3.Count() - 1))];
		}

        /// <summary>
        /// Returns the min and max over all non-excluded spectra, with values outside the start and
        /// end wavelength boxes zeroed. Any failure, including no rows, gives 0,0.
        /// </summary>
        private float[] getPointsMinMax()
        {
            float[] result = new float[2];

            try
            {
            	List<float> points = new List<float>();

                for (int i = 0; i < currentModel.TrainingSetRows.Count(); i++)
                {
                	if(currentModel.TrainingSetRows[i].Exclude==false)
                	{
	                    float[] pointsValues = (float[])currentModel.TrainingSetRows[i].Spectra.Clone();

	                    try
	                    {
	                        // Box value to index as (nm − 285) / 3, e.g. 405 nm gives 40, so
	                        // indices 0–39 are zeroed. A non-numeric box skips the zeroing.
	                        for (int x = 0; x < ((int.Parse(this.lstStartWavelength.Text) - 285) / 3); x++)
	                        {
	                            pointsValues[x] = 0;
	                        }
	                    }
	                    catch { }
	
	                    try
	                    {
	                        // Zeroes up to 308 entries; shorter spectra throw and fall to the
	                        // catch, keeping the entries already zeroed.
	                        for (int x = (int.Parse(this.lstEndWavelength.Text) - 285) / 3; x < 308; x++)
	                        {
	                            pointsValues[x] = 0;
	                        }
	                    }
	                    catch { }
	
	                    points.AddRange(pointsValues);
                	}
                }

                result[0] = points.Min();
                result[1] = points.Max();
            }
            catch (Exception)
            {
                result[0] = 0;
                result[1] = 0;
            }
            return result;
        }

		private void UpdateSpectraGraphData()
		{
		}
		
		/// <summary>
		/// Runs PLS (NIPALS) once per reference value column over the pixels of its spectra ranges.
		/// Returns per-column results for components 1–12 and sets the nipls* fields used
		/// elsewhere.
		/// </summary>
		private NIPALSUtils.NIPALSResults[][] BuildModel()
		{
			// UI updates go through Invoke, so this method may be called from a worker thread.
			Invoke
			(
				(MethodInvoker)
				(
					delegate
					{
						Cursor = Cursors.WaitCursor;
			            buildProgress.Maximum = 0;
			            buildProgress.Value = 0;
			            lblBuildStatus.Text = "Initializing...";
			            buildProgress.Invalidate();
			            buildProgress.Refresh();
			            lblBuildStatus.Invalidate();
			            lblBuildStatus.Refresh();
					}
				)
			);
            
            CurrentOffset = 0;
            
            NIPALSUtils.NIPALSResults[][] tester = new NIPALSUtils.NIPALSResults[currentModel.KnownValueColumns.Count][];
            double Max = double.MinValue;
            double Min = double.MaxValue;

            niplsRegressionCoefficients = new DoubleVector[currentModel.KnownValueColumns.Count];
            niplsBCoefficients = new float[currentModel.KnownValueColumns.Count];
            niplsReferenceValuesVector = new DoubleVector[currentModel.KnownValueColumns.Count];
            niplsSpectraMatrix = new DoubleMatrix[currentModel.KnownValueColumns.Count];
            niplsWavelengths = new ArrayList[currentModel.KnownValueColumns.Count];
            individualRMSEC = new float[currentModel.KnownValueColumns.Count][];

			Invoke (
				(MethodInvoker)(
					delegate {
			            // Progress allows 100 units per reference column; CurrentOffset advances
			            // by 100 after each one.
			            buildProgress.Maximum = 100 * currentModel.KnownValueColumns.Count;
					}
				)
			);
            
            NIPALSUtils.fixedNiplsSpectraMatrix = new DoubleMatrix[currentModel.KnownValueColumns.Count];
            NIPALSUtils.fixedNiplsReferenceValuesVector = new DoubleVector[currentModel.KnownValueColumns.Count];
            
            for (int i = 0; i < currentModel.KnownValueColumns.Count; i++)
            {
                niplsWavelengths[i] = new ArrayList();
                List<float> data = new List<float>();
                List<int> pixels = new List<int>();

                // SpectraRangeRows is indexed by reference column, so there must be at least as
                // many rows as columns. Overlapping ranges add a pixel twice.
                for (int j = 0; j < currentModel.SpectraRangeRows[i].SpectraRanges.Count; j++)
                {
                    for (int k = currentModel.SpectraRangeRows[i].SpectraRanges[j].FirstPixel; k <= currentModel.SpectraRangeRows[i].SpectraRanges[j].LastPixel; k++)
                    {
                        pixels.Add(k);
                    }
                }

                niplsSpectraData = new ArrayList();
                niplsReferenceValuesData = new ArrayList();

                ArrayList trainingSetRows = new ArrayList();
                ArrayList trainingSetNames = new ArrayList();

                foreach (int pixel in pixels)
                {
                	data.Add(currentModel.ModelWavelengths[pixel]);
                }
                
                foreach (float wavelength in data)
                {
                    float val = (float)wavelength;
                    niplsWavelengths[i].Add(val);
                }

                for (int trainingSetRow = 0; trainingSetRow < currentModel.TrainingSetRows.Count(); trainingSetRow++)
                {
	                if(currentModel.TrainingSetRows[trainingSetRow].Exclude == false)
	                {
	                    double[] spectra = new double[pixels.Count];

	                    for (int j = 0; j < pixels.Count; j++)
	                    {
	                        int k = pixels[j];
	                        spectra[j] = currentModel.TrainingSetRows[trainingSetRow].Spectra[k];
	                    }

	                    if(currentModel.TrainingSetRows[trainingSetRow].Exclude==false)
	                    {
		                    // Each included specimen needs a known-value row; First throws if none
		                    // matches. NaN values are kept.
		                    double value = double.Parse(currentModel.KnownValueRows.First(e => e.SpecimenNumber == currentModel.TrainingSetRows[trainingSetRow].SpecimenNumber).Values[i].ToString());
		
		                    if (value > Max) Max = value;
		                    if (value < Min) Min = value;
		
		                    niplsReferenceValuesData.Add(value);
		                    niplsSpectraData.Add(spectra);
		                    trainingSetRows.Add(currentModel.TrainingSetRows[trainingSetRow].SpecimenNumber);
		                    trainingSetNames.Add(currentModel.TrainingSetRows[trainingSetRow].Name);
	                    }
	                }
                }

                // Rows of the spectra matrix line up one-to-one with the reference values and
                // specimen lists in the same order.
                niplsReferenceValuesVector[i] = new DoubleVector((double[])niplsReferenceValuesData.ToArray(typeof(double)));
                niplsSpectraMatrix[i] = new DoubleMatrix(niplsSpectraData.Count, pixels.Count);

                for (int j = 0; j < niplsSpectraMatrix[i].Rows; j++)
                {
                    double[] spectra = (double[])niplsSpectraData[j];
                    
                    for (int k = 0; k < niplsSpectraMatrix[i].Cols; k++)
                    {
                        niplsSpectraMatrix[i][j, k] = spectra[k];
                    }
                }
                
                // The last two arguments are passed as 1 and 12, presumably the component range.
                tester[i] = NIPALSUtils.ExecuteNIPALS (
										                currentModel.KnownValueColumns[i].Title, 
										                i, 
										                (int[])trainingSetRows.ToArray(typeof(int)),
										                (string[])trainingSetNames.ToArray(typeof(string)),
										                niplsSpectraMatrix[i], 
										                niplsReferenceValuesVector[i], 
										                1, 
										                12
										              );

                CurrentOffset += 100;

                foreach (var res in tester[i])
                {
                    res.Wavelengths = new float[niplsWavelengths[i].Count];

                    for (int g = 0; g < res.Wavelengths.Length; g++)
                    {
                        res.Wavelengths[g] = (float)niplsWavelengths[i][g];
                    }
                }

                // Each component's coefficients have the previous component's subtracted, so each
                // entry holds that component's own contribution. Copies are cloned so the results
                // keep their cumulative coefficients.
                foreach(var d in tester[i])
                {
                    List<double[]> tempPrinCoeffGroup = new List<double[]>();
                    for (int j = 0; j < d.PrincipleComponents; j++)
                    {
                    	tempPrinCoeffGroup.Add((double[])tester[i][j].RegressionCoefficients.ToArray().Clone());
                    }

                    // Runs backwards from the earlier-copied arrays, so each subtraction uses the
                    // unaltered cumulative coefficients.
                    for (int j = 1; j < d.PrincipleComponents; j++)
                    {
                        SubtractOneArrayFromAnother(tempPrinCoeffGroup[j], (double[])tester[i][j-1].RegressionCoefficients.ToArray().Clone());
                    }

                    for (int j = 0; j < d.PrincipleComponents; j++)
                    {
                        d.PrincipleComponentRegressionCoefficients.Add(tempPrinCoeffGroup[j]);
                    }
                }
            }

			Invoke (
				(MethodInvoker)(
					delegate {
						Cursor = Cursors.Default;
					}
				)
			);

            return tester;
		}

        #region "Member Fields"

        private Color[] randomColors = new Color[] { };
        private float[] trainingSetSDs = new float[256];
        private List<float> trainingSetPixelAngles1 = new List<float>();
        private List<float> trainingSetPixelAngles2 = new List<float>();
        private List<float> trainingSetPixelAngles3 = new List<float>();
        private List<float> trainingSetPixelAngles4 = new List<float>();
        private List<float> trainingSetPixelAngleSDs = new List<float>();
        private string currentFileName = "";
        public F750ModelFileData currentModel = new F750ModelFileData();
        private Dictionary<string, Guid> previousIDs = new Dictionary<string, Guid>();
        private List<int> selectedRows = new List<int>();
        private Font smallFont = new Font("Arial", 15 * 3 / 4f);
        private Font mediumFont = new Font("Arial", 16);
        private Font largeFont = new Font("Arial", 71 * 3 / 4f);
        private int currentlySelectedScreenElement = -1;
        private Point? prevPosition = null;
        private ToolTip tooltip = new ToolTip();

        //Prediction Error Graph Values
        float[] PredictionErrorGraphPredictionValues = new float[] { };
        float[] PredictionErrorGraphCVPredictionValues = new float[] { };
        float[] PredictionErrorGraphReferenceValues = new float[] { };

        //Scores graph options
        private int lastSelectedPCForScoresGraph = -1;

        private int chartPixel = -1;
        
        #endregion

        #region "Constructors"
        
        public MainForm()
        {
            InitializeComponent();

            //Register for progress events from the SearchSpectra class.
            SearchSpectra.ProgressChanged += new SearchSpectra.ProgressChangedEventHandler(searchSpectraProcessChanged);
            NIPALSUtils.ProgressChanged += new NIPALSUtils.ProgressChangedEventHandler(nipalsProgressChanged);

            //Remove certain tabs until build needs to display progress.
            tcModel.TabPages.Remove(tpBuild);
            tcModel.TabPages.Remove(tpSearch);
            tcModel.TabPages.Remove(tpModelAnalysis);
          
            SetRandomColors();
            SetupGrids();

            this.Text = getFormTitle();

            mnuSetupAdvancedWavelengthNotationValue.Text = "nm";

            gridReferenceValues.LookupColumnNameEvent += new Controls.CustomDataGridView.LookupColumnDelegate(gridReferenceValues_LookupColumnNameEvent);
            gridReferenceValues.RemoveColumnEvent += new Controls.CustomDataGridView.RemoveColumnDelegate(gridReferenceValues_RemoveColumnEvent);

            gridReferenceValues.MouseDown += new MouseEventHandler(gridReferenceValues_MouseDown);

            lstEndWavelength.Text = "1050";
            lstStartWavelength.Text = "480";

            pgScreenElements.KeyUp += new KeyEventHandler(MainForm_KeyUp);

            int width = 0;

            width = DropDownWidth(lstStartWavelength);
            lstStartWavelength.DropDownWidth = width;
            lstStartWavelength.Size = new System.Drawing.Size(width, lstStartWavelength.Size.Height);

            width = DropDownWidth(lstEndWavelength);
            lstEndWavelength.DropDownWidth = width;
            lstEndWavelength.Size = new System.Drawing.Size(width, lstEndWavelength.Size.Height);

            width = DropDownWidth(mnuSetupAdvancedWavelengthNotationValue);
            mnuSetupAdvancedWavelengthNotationValue.DropDownWidth = width;
            mnuSetupAdvancedWavelengthNotationValue.Size = new System.Drawing.Size(width, mnuSetupAdvancedWavelengthNotationValue.Size.Height);
        }

        #endregion

        #region "Form Events"

        void gridReferenceValues_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right)
            {
                DataGridView.HitTestInfo info = gridReferenceValues.HitTest(e.X, e.Y);
                // Column 0 is not a reference value column, so no reset menu is offered for it.
                // The menu is rebuilt on every right-click so it names the column that was
                // clicked.
                if (info.ColumnIndex >= 1)
                {
                    ContextMenuStrip menu = new ContextMenuStrip();
                    ToolStripMenuItem resetItem = new ToolStripMenuItem("Reset " + gridReferenceValues.Columns[info.ColumnIndex].HeaderText);
                    resetItem.Font = gridReferenceValues.Font;
                    resetItem.MouseDown += gridReferenceValuesResetCol_MouseDown;

                    menu.Items.AddRange(new ToolStripItem[] { resetItem});
                    gridReferenceValues.ContextMenuStrip = menu;
                }
                else
                {
                    gridReferenceValues.ContextMenuStrip = null;
                }
            }
        }

        void gridReferenceValuesResetCol_MouseDown(object sender, MouseEventArgs e)
        {
            string prefix = "Reset ";
            // The header is recovered by stripping "Reset " from the menu text. If several columns
            // share the same header, the first match is the one reset.
            string header = ((ToolStripDropDownItem)sender).Text.Substring(prefix.Length);
            int index = -1;
            for (int i = 0; i < gridReferenceValues.Columns.Count; i++)
            {
                if (gridReferenceValues.Columns[i].HeaderText.Equals(header))
                {
                    index = i;
                    break;
                }
            }
            if (index > -1)
            {
                for (int i = 0; i < gridReferenceValues.Rows.Count; i++)
                {
                    gridReferenceValues.Rows[i].Cells[index].Value = null;
                }
            }
            // The cleared values are pushed back into the model straight away.
            gridReferenceValues.FixColumns();
            ApplyReferenceValueGridChanges();
        }

        void gridReferenceValuesRemoveCol_MouseDown(object sender, MouseEventArgs e)
        {
            string prefix = "Remove ";
            string header = ((ToolStripDropDownItem)sender).Text.Substring(prefix.Length);
            int index = -1;
            for (int i = 0; i < gridReferenceValues.Columns.Count; i++)
            {
                if (gridReferenceValues.Columns[i].HeaderText.Equals(header))
                {
                    index = i;
                    break;
                }
            }

            if (index > -1)
            {
                gridReferenceValues.Columns.RemoveAt(index);
                // The grid column is removed first. Grid column 0 is Specimen #, so grid column i
                // is model column i - 1, as CustomDataGridView also passes it.
                gridReferenceValues_RemoveColumnEvent(new Controls.CustomDataGridView.RemoveColumnArgs(index - 1));
            }
        }

        void MainForm_KeyUp(object sender, KeyEventArgs e)
        {
            ReDrawPreview();
        }

        void gridReferenceValues_RemoveColumnEvent(Controls.CustomDataGridView.RemoveColumnArgs _args)
        {
            // Only act when the column number is within KnownValueColumns. The range row and the
            // spectra grid row share the same index, so all three are removed together to keep
            // them aligned.
            if (currentModel.KnownValueColumns.Count() - 1 >= _args.ColumnNumber)
            {
                try
                {
                    currentModel.KnownValueColumns.RemoveAt(_args.ColumnNumber);
                    if (currentModel.SpectraRangeRows.Count > _args.ColumnNumber)
                    {
                        currentModel.SpectraRangeRows.RemoveAt(_args.ColumnNumber);
                    }
                    if (gridModelSpectra.Rows.Count > _args.ColumnNumber)
                    {
                        gridModelSpectra.Rows.RemoveAt(_args.ColumnNumber);
                    }
                }
                catch (Exception)
                {
                }
            }
        }
    
        void gridReferenceValues_LookupColumnNameEvent(Controls.CustomDataGridView.ColumnLookupArgs _args)
        {
            if (currentModel.KnownValueColumns.Count() - 1 >= _args.ColumnNumber)
            {
                _args.Title = currentModel.KnownValueColumns[_args.ColumnNumber].Title;
            }
        }

        private void searchSpectraProcessChanged(string aStatus, double aProgress)
        {
            // Progress events arrive from the search worker, so the UI update is marshalled onto
            // the form's thread. Invoke blocks the worker until this update has run.
            this.Invoke(new MethodInvoker(delegate()
            {
                // A NaN progress would cast to an undefined int and could throw when assigned to
                // the bar, so it is shown as zero.
                if (double.IsNaN(aProgress))
                    aProgress = 0;
                pbSearchProgress.Value = (int)(aProgress * 100);
                lblSearchStatus.Text = aStatus;
                pbSearchProgress.Invalidate();
                pbSearchProgress.Refresh();
                lblBuildStatus.Invalidate();
                lblBuildStatus.Refresh();
                // DoEvents lets the form repaint and handle input while the search is running. It
                // also means other event handlers can run before this returns.
                Application.DoEvents();
            }));
        }

        private void nipalsProgressChanged(string aStatus, double aProgress)
        {
            this.Invoke(new MethodInvoker(delegate()
            {
                // The fraction from the NIPALS step is scaled to 0–100 and added to CurrentOffset,
                // so several build stages can share one progress bar. The sum has to stay within
                // the bar's Maximum or setting Value throws.
                buildProgress.Value = CurrentOffset + (int)(aProgress * 100);
                lblBuildStatus.Text = aStatus;
                buildProgress.Invalidate();
                buildProgress.Refresh();
                lblBuildStatus.Invalidate();
                lblBuildStatus.Refresh();
            }));
        }

        private string getFormTitle()
        {
            return string.Format("Synolin Instruments - Model Builder v{0} BETA", AppUtil.AssemblyVersion.ToString());
        }

        public void LoadBlankModel()
        {
            // The form is disabled while the blank model loads, so user input cannot hit a
            // half-reset model.
            this.Enabled = false;
            currentFileName = "";
            currentModel = new F750ModelFileData();
            LoadDefaultValues();
            UpdateUIWithModel();
            this.Text = getFormTitle();
            HideWavelengthHuntDialog();
            tcModel.SelectedTab = tpTrainingSet;
            gridReferenceValues.ClearSelection();
            gridTrainingSet.ClearSelection();
            gridModelSpectra.ClearSelection();
            selectedRows.Clear();

            if (tcModel.TabPages.Contains(tpBuild))
            {
                tcModel.TabPages.Remove(tpBuild);
            }
            if (tcModel.TabPages.Contains(tpModelAnalysis))
            {
                tcModel.TabPages.Remove(tpModelAnalysis);
            }
            LoadDefaultScreen();
            ReDrawPreview();
            // The spectra view is reset to the transform that mnuTransform2DA selects.
            mnuTransformSpectra_Click(mnuTransform2DA,null);
            this.Enabled = true;
        }

        public void LoadDefaultScreen()
        {
            // The screen is rebuilt from scratch. Index 0 is always the simulated environment, and
            // the UI selects it below.
            currentModel.ScreenElements.Clear();

            DeviceView.SimulatedEnvironment scrInt = new DeviceView.SimulatedEnvironment();

            scrInt.Name = "Simulated Device State";

            currentModel.ScreenElements.Add(scrInt);

            StaticTextLabel scrPred = new StaticTextLabel();
            scrPred.Name = "PredictionValueLabel";
            scrPred.Location = new Point(8, 8);
            scrPred.Text = "Prediction Value Name";
            scrPred.FontSize = FontType.Small;
            currentModel.ScreenElements.Add(scrPred);

            ProgramVariableLabel scrPredVal = new ProgramVariableLabel();
            scrPredVal.Name = "PredictionValueVariable";
            scrPredVal.Location = new Point(8, 20);
            scrPredVal.Variable = ProgramVariableLabel.ProgramVariableType.Prediction1;
            scrPredVal.FontSize = FontType.Large;
            // The Format strings (D2, T5, D4, T20) are passed to the device as they stand, and
            // nothing here reads them.
            scrPredVal.Format = "D2";
            currentModel.ScreenElements.Add(scrPredVal);

            ProgramVariableLabel scrRec = new ProgramVariableLabel();
            scrRec.Name = "RecordNumberVariable";
            // X = 397 is the anchor for the right-aligned labels near the right edge of the 400 px
            // preview.
            scrRec.Location = new Point(397, 5);
            scrRec.Variable = ProgramVariableLabel.ProgramVariableType.MeasurementNumberAndCount;
            scrRec.FontSize = FontType.Medium;
            scrRec.Alignment = AlignmentType.Right;
            currentModel.ScreenElements.Add(scrRec);

            ProgramVariableLabel scrModel = new ProgramVariableLabel();
            scrModel.Name = "ModelNameVariable";
            scrModel.Location = new Point(397, 36);
            scrModel.Variable = ProgramVariableLabel.ProgramVariableType.ModelName;
            scrModel.FontSize = FontType.Medium;
            scrModel.Format = "T5";
            scrModel.Alignment = AlignmentType.Right;
            currentModel.ScreenElements.Add(scrModel);

            ProgramVariableLabel scrFitScore = new ProgramVariableLabel();
            scrFitScore.Name = "ModelFitScoreVariable";
            scrFitScore.Location = new Point(397, 65);
            scrFitScore.Format = "D4";
            scrFitScore.Variable = ProgramVariableLabel.ProgramVariableType.Prediction1Fit;
            scrFitScore.FontSize = FontType.Medium;
            scrFitScore.Alignment = AlignmentType.Right;
            currentModel.ScreenElements.Add(scrFitScore);

            ProgramVariableLabel scrLotSample = new ProgramVariableLabel();
            scrLotSample.Name = "LotAndSampleVariable";
            scrLotSample.Location = new Point(8, 129);
            scrLotSample.Prefix = "Lot/Sample: ";
            scrLotSample.Variable = ProgramVariableLabel.ProgramVariableType.SampleNumberAndLotNumber;
            scrLotSample.FontSize = FontType.Medium;
            currentModel.ScreenElements.Add(scrLotSample);

            ProgramVariableLabel scrCreated = new ProgramVariableLabel();
            scrCreated.Name = "CreatedDateVariable";
            scrCreated.Location = new Point(8, 155);
            scrCreated.Prefix = "Created: ";
            scrCreated.Variable= ProgramVariableLabel.ProgramVariableType.CreatedDateTime;
            scrCreated.FontSize = FontType.Medium;
            currentModel.ScreenElements.Add(scrCreated);

            ProgramVariableLabel scrFName = new ProgramVariableLabel();
            scrFName.Name = "FilenameVariable";
            scrFName.Location = new Point(8, 181);
            scrFName.Prefix = "Filename: ";
            scrFName.Format = "T20";
            scrFName.Variable = ProgramVariableLabel.ProgramVariableType.FileName;
            scrFName.FontSize = FontType.Medium;
            currentModel.ScreenElements.Add(scrFName);

            ProgramVariableLabel scrLoc = new ProgramVariableLabel();
            scrLoc.Name = "LocationVariable";
            scrLoc.Location = new Point(8, 207);
            scrLoc.Prefix = "Location: ";
            scrLoc.Variable = ProgramVariableLabel.ProgramVariableType.GPSLocation;
            scrLoc.FontSize = FontType.Medium;
            currentModel.ScreenElements.Add(scrLoc);

            RefreshScreenElementsList();
            lstScreenElements.SelectedIndex = 0;
            ReDrawPreview();
        }

        #endregion

        #region "Utility Methods"

        private void UpdateModelWithUI()
        {
            // Any cell still being edited is committed first, so its text reaches the Apply
            // methods.
            gridModelSpectra.EndEdit();
            gridTrainingSet.EndEdit();
            gridReferenceValues.EndEdit();

            ApplyTrainingSetGridChanges();
            ApplyReferenceValueGridChanges();
            // The spectra ranges are applied after the reference values because ranges look up
            // KnownValueColumns by row index.
            ApplyModelSpectraGridChanges();
        }

        private void UpdateUIWithModel()
        {
            SyncTrainingSetGridWithModel();
            SyncReferenceValuesGridWithModel();
            SyncModelSpectraGridWithModel();
        }

        private void LoadDefaultValues()
        {
            currentModel.TrainingSetRows.Add(new TrainingSetRow(currentModel));
            // The placeholder row's arrays are sized to the model wavelengths, so the grids have a
            // full spectrum to show.
            currentModel.TrainingSetRows[0].Spectra = new float[currentModel.ModelWavelengths.Length];
            currentModel.TrainingSetRows[0].AbsorbanceSpectra = new float[currentModel.ModelWavelengths.Length];
            currentModel.TrainingSetRows[0].FirstDerivativeSpectra = new float[currentModel.ModelWavelengths.Length];
            currentModel.TrainingSetRows[0].SecondDerivativeSpectra = new float[currentModel.ModelWavelengths.Length];

            currentModel.KnownValueRows.Add(new KnownValueRow(currentModel, new float[] { 0.0f }, 1));
            currentModel.KnownValueColumns.Add(new KnownValueColumn(currentModel, "Reference Value #1"));
            currentModel.SpectraRangeRows.Add(new SpectraRangeRow(currentModel, currentModel.KnownValueColumns[0].ID));
            SpectraRange sr = new SpectraRange(currentModel.SpectraRangeRows[0]);

            // A 0–0 range is the placeholder used for an empty range.
            sr.FirstPixel = 0;
            sr.LastPixel = 0;
            currentModel.SpectraRangeRows[0].SpectraRanges.Add(sr);
        }

        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            // The save prompt only appears once the model has a file name. A model that was never
            // saved closes without asking.
            if (currentFileName != "")
            {
                DialogResult result = MessageBox.Show("Would you like to save changes before exiting?", this.Text, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                if (result == DialogResult.Cancel)
                {
                    e.Cancel = true;
                }
                else if (result == DialogResult.Yes)
                {
                    // If the save fails or is abandoned, the close is cancelled so no work is
                    // lost.
                    if (!Save())
                    {
                        e.Cancel = true;
                    }
                }
            }
            
        }
    
        public void ApplyTrainingSetGridChanges()
        {
            trainingSetGridChanged = false;
            // The old rows are kept so rows whose Tag holds their Guid can be reused, which keeps
            // their transform arrays.
            List<TrainingSetRow> rowsBeforeChange = new List<TrainingSetRow>(currentModel.TrainingSetRows);
            // A reused row gets a new Spectra array below, so the old arrays are kept for the
            // comparison.
            List<float[]> spectraBeforeChange = rowsBeforeChange.Select(r => r.Spectra).ToList();
            currentModel.TrainingSetRows.Clear();
            foreach (DataGridViewRow row in gridTrainingSet.Rows)
            {
                if (!row.IsNewRow)
                {
                    Guid rowID = Guid.Empty;

                    try
                    {
                        // A row without a Guid tag makes the cast throw, so it is treated as a new
                        // row with a fresh ID.
                        rowID = (Guid)row.Tag;
                    }
                    catch
                    {
                        rowID = Guid.NewGuid();
                    }
                    TrainingSetRow originalRow = rowsBeforeChange.Find(x => x.ID == rowID);
                    TrainingSetRow newRow;
                    if (originalRow != null)
                    {
                        newRow = originalRow;
                    }
                    else
                    {
                        newRow = new TrainingSetRow(currentModel);
                    }
                    newRow.Exclude = bool.Parse(row.Cells[EXCLUDE_FROM_TRAINING] == null || row.Cells[EXCLUDE_FROM_TRAINING].Value == null
                        ? "False" : row.Cells[EXCLUDE_FROM_TRAINING].Value.ToString());
                    // Rows with a blank specimen number are dropped from the model entirely.
                    if (row.Cells[SPECIMEN_NO].Value != null && row.Cells[SPECIMEN_NO].Value.ToString().Trim().Length > 0)
                    {
                        try
                        {
                            newRow.SpecimenNumber = int.Parse(row.Cells[SPECIMEN_NO].Value.ToString());
                        }
                        catch
                        {
                            newRow.SpecimenNumber = 0;
                        }
                        try
                        {//store appropriate field for reference and spectra data name
                            newRow.Name = row.Cells[SPECTRA_NAME].Value.ToString();
                        }
                        catch
                        {
                            newRow.Name = "";
                        }
                        
                        try
                        {//store appropriate field for reference and spectra data name
                            newRow.Name = row.Cells[SPECTRA_NAME].Value.ToString();
                        }
                        catch
                        {
                            newRow.Name = "";
                        }
                        // Spectra is always reallocated, so the old values are only kept in
                        // spectraBeforeChange for the comparison below.
                        newRow.Spectra = new float[currentModel.ModelWavelengths.Length + 2];
                        if (newRow != originalRow)
                        {
                            newRow.AbsorbanceSpectra = new float[currentModel.ModelWavelengths.Length + 2];
                            newRow.FirstDerivativeSpectra = new float[currentModel.ModelWavelengths.Length + 2];
                            newRow.SecondDerivativeSpectra = new float[currentModel.ModelWavelengths.Length + 2];
                        }

                        // The array of the current transform type is pointed at Spectra itself, so
                        // edits here become that transform's data.
                        if (currentModel.CurrentSpectraType == F750ModelFileData.SpectraTransform.Absorbance.ToString())
                        {
                            newRow.AbsorbanceSpectra = newRow.Spectra;
                        }
                        else if (currentModel.CurrentSpectraType == F750ModelFileData.SpectraTransform.FirstDerivative.ToString())
                        {
                            newRow.FirstDerivativeSpectra = newRow.Spectra;
                        }
                        else if (currentModel.CurrentSpectraType == F750ModelFileData.SpectraTransform.SecondDerivative.ToString())
                        {
                            newRow.SecondDerivativeSpectra = newRow.Spectra;
                        }

                        // Grid columns 0–2 hold row metadata, so spectrum value k comes from cell
                        // k + 3. Blank or unparsable cells become 0.
                        for (int i = 3; i < currentModel.ModelWavelengths.Length + 3; i++)
                        {
                            object value = row.Cells[i].Value;
                            string temp = value == null ? "0" : value.ToString();
                            if (temp.Trim().Length == 0)
                            {
                                temp = "0";
                            }
                            if (!float.TryParse(temp, out newRow.Spectra[i - 3]))
                            {
                                newRow.Spectra[i - 3] = 0;
                            }
                        }

                        currentModel.TrainingSetRows.Add(newRow);
                    }
                }
            }
            // A changed row count is enough to mark the set as changed. Otherwise rows are
            // compared in order by specimen number and spectrum values.
            if (currentModel.TrainingSetRows.Count != rowsBeforeChange.Count())
            {
                trainingSetGridChanged = true;
            }
            else { 
                for (int i = 0; i < rowsBeforeChange.Count; i++)
                {
                    TrainingSetRow before = rowsBeforeChange[i];
                    TrainingSetRow after = currentModel.TrainingSetRows[i];
                    if (before.SpecimenNumber != after.SpecimenNumber)
                    { 
                        trainingSetGridChanged = true;
                        break;
                    }
                    if (spectraBeforeChange[i].Length != after.Spectra.Length)
                    {
                        trainingSetGridChanged = true;
                        break;
                    }
                    for (int j = 0; j < spectraBeforeChange[i].Length; j++)
                    {
                        if (spectraBeforeChange[i][j] != after.Spectra[j])
                        {
                            trainingSetGridChanged = true;
                            break;
                        }
                    }
                }
            }
            // Rows on the reference tab with an empty EXCLUDE_FROM_TRAINING cell are numbered
            // after the current maximum. For example, with a maximum of 4, the next two empty rows
            // get 5 and 6.
            if (tcModel.SelectedTab == tpReferenceValues)
            {
                int nextNumber = 0;
                foreach (DataGridViewRow row in gridReferenceValues.Rows)
                {
                    try
                    {
                        if (row.Cells[EXCLUDE_FROM_TRAINING].Value.GetType() == typeof(int))
                        {
                            if ((int)row.Cells[EXCLUDE_FROM_TRAINING].Value > nextNumber)
                            {
                                nextNumber = (int)row.Cells[EXCLUDE_FROM_TRAINING].Value;
                            }
                        }
                        else
                        {
                            if (int.Parse((string)row.Cells[EXCLUDE_FROM_TRAINING].Value) > nextNumber)
                                nextNumber = int.Parse((string)row.Cells[EXCLUDE_FROM_TRAINING].Value);
                        }
                    }
                    catch (Exception) { 
                    }
                }

                foreach (DataGridViewRow row in gridReferenceValues.Rows)
                {
                    if (!row.IsNewRow)
                    {
                        if (row.Cells[EXCLUDE_FROM_TRAINING].FormattedValue.ToString().Length == 0)
                        {
                            row.Cells[EXCLUDE_FROM_TRAINING].Value = (nextNumber + 1).ToString();
                            nextNumber++;
                        }
                    }
                }
            }
            
            
        }
    
        private void ApplyReferenceValueGridChanges()
        {            
            // The title-to-ID map is rebuilt on every apply. Of duplicate column titles the last
            // one is kept.
            previousIDs.Clear();
            foreach (KnownValueColumn col in currentModel.KnownValueColumns)
            {
                previousIDs[col.Title] = col.ID;
            }
            foreach (DataGridViewColumn col in gridReferenceValues.Columns)
            {
                // The first and last grid columns are not reference columns. Grid column c maps to
                // KnownValueColumns[c - 1], and extra columns are appended.
                if (col.Index > 0 && col.Index < gridReferenceValues.Columns.Count - 1)
                {
                    if (col.Index > currentModel.KnownValueColumns.Count())
                    {
                        KnownValueColumn col1 = new KnownValueColumn(currentModel, col.HeaderText);
                        currentModel.KnownValueColumns.Add(col1);
                    }
                    else
                    {
                        currentModel.KnownValueColumns[col.Index - 1].Title = col.HeaderText;
                    }
                }
            }
            currentModel.KnownValueRows.Clear();
            int count = 0;
            foreach (DataGridViewRow row in gridReferenceValues.Rows)
            {
                count++;
                if (!row.IsNewRow)
                {
                    float[] values = new float[gridReferenceValues.Columns.Count];
                    int excludeNum = 0;
                    if (!int.TryParse(row.Cells[EXCLUDE_FROM_TRAINING].FormattedValue.ToString(), out excludeNum))
                    {
                        excludeNum = 0;
                    }
                    float value = 0;
                    for (int i = 1; i < gridReferenceValues.Columns.Count; i++)
                    {
                        value = 0;
                        // A null cell becomes NaN, which marks a missing reference. Text that does
                        // not parse becomes 0.
                        if (row.Cells[i] != null && row.Cells[i].Value != null)
                        {
                            if (!float.TryParse(row.Cells[i].Value.ToString(), out value))
                            {
                                value = 0;
                            }
                        }
                        else if (row.Cells[i].Value == null) { 
                            value = float.NaN; 
                        }
                        values[i - 1] = value;
                    }
                    KnownValueRow newRow = new KnownValueRow(currentModel, values, excludeNum);
                    currentModel.KnownValueRows.Add(newRow);
                }
            }
        }
    
        public void ApplyModelSpectraGridChanges()
        {
            currentModel.SpectraRangeRows.Clear();
            foreach (DataGridViewRow row in gridModelSpectra.Rows)
            {
                // Only rows with a header are mapped. Row n is taken to belong to
                // KnownValueColumns[n], so the two lists must stay in the same order.
                if (!row.IsNewRow && row.HeaderCell.Value != null)
                {
                    Guid colID = currentModel.KnownValueColumns[row.Index].ID;
                    SpectraRangeRow newRow = new SpectraRangeRow(currentModel, colID);
                    for (int i = 0; i < gridModelSpectra.ColumnCount; i++)
                    {
                        SpectraRange range = new SpectraRange(newRow);
                        string rangeString = row.Cells[i].FormattedValue.ToString();
                        if (rangeString.Trim().Length == 0)
                        {
                            range.FirstPixel = 0;
                            range.LastPixel = 0;
                        }
                        else if (ValidateModelSpectraRange(ref rangeString))
                        {//regardless of notation, save first and last pixel only
                            // Only the pixel indices are stored. A wavelength not found in
                            // ModelWavelengths gives -1 from IndexOf.
                            String[] waves = rangeString.Replace("nm", "").Replace(" ", "").Split('-');
                            range.FirstPixel = Array.IndexOf(currentModel.ModelWavelengths,float.Parse(waves[0]));
                            range.LastPixel = Array.IndexOf(currentModel.ModelWavelengths, float.Parse(waves[1]));
                        }
                        else { 
                            range.FirstPixel = 0;
                            range.LastPixel = 0;
                        }
                        // Only ranges whose Range text is not empty are kept.
                        if (range.Range != "" ) {
                            newRow.SpectraRanges.Add(range);
                        }
                    }
                    currentModel.SpectraRangeRows.Add(newRow);
                }
            }
        }
  
        private void ReDrawPreview()
        { 

            CompileModelCode();

            // The preview is hidden while its labels are rebuilt, so partial states are not
            // painted.
            picPreview.Visible = false;
            // The old labels are disposed, which also takes them off the preview.
            foreach (Control oldLabel in picPreview.Controls.Cast<Control>().ToList())
                oldLabel.Dispose();
            picPreview.Controls.Clear();
            if (picPreview.BackgroundImage != null)
                picPreview.BackgroundImage.Dispose();
            picPreview.BackgroundImage = null;
            picPreview.BackColor = Color.Black;

            // Font sizes are scaled by 96/DpiX so the preview keeps the same pixel size at any DPI
            // setting. For example, at 120 DPI the factor is 0.8, and the medium font becomes 16 *
            // 0.8 = 12.8.
            float scalingFact;
            using (Graphics dpiGraphics = picPreview.CreateGraphics())
                scalingFact = 96 / (dpiGraphics.DpiX);
            // The 3/4 factor turns a pixel height into points. For example, 15 px gives 11.25 pt
            // before DPI scaling.
            // No label uses the old fonts any more.
            smallFont.Dispose();
            mediumFont.Dispose();
            largeFont.Dispose();
            smallFont = new Font("Arial", 15 * scalingFact *3/4);
            mediumFont = new Font("Arial", 16 * scalingFact);
            largeFont = new Font("Arial", 71 * scalingFact *3/4);

            // The canvas is fixed at 400x240, which fits the right-aligned elements anchored at X
            // = 397.
            Bitmap tempBitmap = new Bitmap(400, 240);
            Graphics g = Graphics.FromImage(tempBitmap);
            g.Clear(Color.Black);
            g.Dispose();
            picPreview.BackgroundImage = tempBitmap;
            picPreview.BackgroundImageLayout = ImageLayout.None;

            picPreview.Controls.Clear();

            // The AssemblyUtils arrays are filled by CompileModelCode above, so this loop must run
            // after that call. They are read index by index, so all of them must have the same
            // length as Text.
            for (int i = 0; i < AssemblyUtils.Text.Length; i++)
            {
                string name = AssemblyUtils.ElementName[i];
                string text = AssemblyUtils.Text[i];
                Point location = new Point(AssemblyUtils.Left[i], AssemblyUtils.Top[i]);
                int fontSize = AssemblyUtils.FontSize[i];
                bool alignRight = AssemblyUtils.AlignRight[i];
                TransparentLabel lbl = new TransparentLabel();
                lbl.Name = name;
                lbl.AutoSize = true;
                // The record-number label gets no drag handlers, so it cannot be moved in the
                // preview.
                if (name != "RecordNumberVariable")
                {
                    lbl.Cursor = Cursors.SizeAll;
                    lbl.MouseDown += new MouseEventHandler(this.newLabel_MouseDown);
                    lbl.MouseMove += new MouseEventHandler(this.newLabel_MouseMove);
                    lbl.MouseUp += new MouseEventHandler(this.newLabel_MouseUp);
                }

                // The plugin codes sizes as Small = 1, Medium = 2, Large = 3, one above FontType.
                if (fontSize == (int)DeviceView.FontType.Large + 1)
                {
                    // Large labels are shifted 15 px to the left.
                    lbl.Font = largeFont; location.X -= 15;
                }
                else if (fontSize == (int)DeviceView.FontType.Medium + 1)
                {
                    lbl.Font = mediumFont;
                }
                else
                {
                    lbl.Font = smallFont;
                }
                lbl.BackColor = Color.Transparent;
                lbl.Location = location;
                lbl.ForeColor = Color.White;
                lbl.Text = text;
                lbl.Visible = !AssemblyUtils.Hidden[i];
                picPreview.Controls.Add(lbl);
                // Right alignment can only be applied after the label is added, because AutoSize
                // gives it its final Width only then. The anchor Location then becomes the label's
                // right edge.
                if (alignRight)
                {
                    lbl.Left -= lbl.Width;
                }
            }

            // Every positive entry in Beeps makes an audible beep on each redraw, and redraws also
            // happen on every key-up in the property grid.
            foreach (int i in AssemblyUtils.Beeps)
            {
                if (i > 0)
                {
                    BeeperUtils.Beep(1000, 1000, i);
                }
            }
            // The guard only checks for -1 and a non-empty list. The index must still be smaller
            // than ScreenElements.Count, or the indexer throws.
            if (currentlySelectedScreenElement != -1 
                && currentModel.ScreenElements.Count > 0)
            {
                pgScreenElements.SelectedObject = currentModel.ScreenElements[currentlySelectedScreenElement];
            }
            else
            {
                pgScreenElements.SelectedObject = null;
            }
            picPreview.Visible = true;
        }

        #endregion

        private void newLabel_MouseUp(object sender, MouseEventArgs e)
        {
           
            if (actcontrol == null ) return;

            Point toLoc;

            toLoc = actcontrol.Location;

            // The stored position differs from the on-screen one. A large-font label at X=100, 40
            // wide and right-aligned, is stored at X=155.
            if (((DeviceView.Label)pgScreenElements.SelectedObject).FontSize == DeviceView.FontType.Large)
            {
                toLoc = new Point(toLoc.X + 15, toLoc.Y);
            }
            else
            {
                toLoc = new Point(toLoc.X, toLoc.Y);
            }

            if (((DeviceView.Label)pgScreenElements.SelectedObject).Alignment == ModelBuilder.DeviceView.AlignmentType.Right)
            {
                toLoc.X += ((TransparentLabel)(object)actcontrol).Width;
            }
            ((TransparentLabel)(object)actcontrol).BorderStyle = BorderStyle.None;
            ((DeviceView.Label)pgScreenElements.SelectedObject).Location = toLoc;
            ((DeviceView.Label)(object)currentModel.ScreenElements[lstScreenElements.SelectedIndex]).Location =toLoc;
            ((TransparentLabel)(object)actcontrol).IsMoving = false;

            if (((DeviceView.Label)pgScreenElements.SelectedObject).FontSize == DeviceView.FontType.Large)
            {
                ((TransparentLabel)(object)actcontrol).SendToBack();
            }
            else
            {
                ((TransparentLabel)(object)actcontrol).BringToFront();
            }
            
            ((TransparentLabel)(object)actcontrol).Invalidate();
            ((TransparentLabel)(object)actcontrol).Refresh();
            pgScreenElements.Refresh();
            actcontrol = null; 
            this.Cursor = Cursors.Default;
           
        }



        private void newLabel_MouseDown(object sender, MouseEventArgs e)
        {
            // A second press during a drag is ignored.
            if (actcontrol == null)
            {
                actcontrol = sender as Control;

                bool found = false; 

                for ( int i = 0 ; i < this.lstScreenElements.Items.Count ; i ++  )
                {
                    // RecordNumberVariable is never matched, so it cannot be dragged.
                    if((string) lstScreenElements.Items[i] == actcontrol.Name && actcontrol.Name != "RecordNumberVariable")
                    {
                        // MouseUp writes the position into the model element at this selected
                        // index.
                        lstScreenElements.SelectedIndex = i;
                        found = true;
                        break;
                    }
                }

                if (!found)
                    actcontrol = null;
                else
                {  
                    preloc = e.Location;
                    ((TransparentLabel)(object)actcontrol).BringToFront();
                    ((TransparentLabel)(object)actcontrol).IsMoving = true;
                    this.Cursor = Cursors.Default;
                }
                

            }
       
        }

        private void newLabel_MouseMove(object sender, MouseEventArgs e)
        {
            if (actcontrol == null) return;

            // Only the label grabbed in MouseDown follows the mouse.
            if ((Object)actcontrol != sender) return;

            Point from = actcontrol.Location;
            // e.Location is relative to the label, which moves with each step, so subtracting the
            // grab point keeps that point under the cursor. Grabbed at (10,5) with the mouse now
            // at (14,7), the label shifts by (4,2).
            Point offLoc = new Point(e.Location.X - preloc.X, e.Location.Y - preloc.Y);
            from.Offset(offLoc);

            {
                actcontrol.Location = from;
                actcontrol.Cursor = Cursors.SizeAll;
            }
        }

	  /// <summary>
	  /// Builds C# source from the designed screen, then compiles and runs it to render the
	  /// preview. Returns true only when both compiling and running succeed. In every other case
	  /// the error is shown beside picPreview and false is returned.
	  /// </summary>
	  private bool CompileModelCode()
	  {
		bool result = false;
		
            List<String> Texts = new List<string>();
            List<Int32> Lefts = new List<Int32>();
            List<Int32> Tops = new List<Int32>();
            List<Int32> Sizes = new List<Int32>();
            List<Boolean> AlignsRight = new List<Boolean>();
            List<string> ElementNames = new List<string>();
            List<Boolean> Hiddens = new List<Boolean>();
            List<string> RuleTestStrings = new List<string>();
            List<string> ruleCode = new List<string>();

            // The typed collections are rebuilt from ScreenElements on every call, so they always
            // match the current design. SimulatedEnvironment is not cleared; it keeps the last one
            // found, or its earlier value if none is found.
            currentModel.ScreenRules.Clear();
            currentModel.StaticTextLabels.Clear();
            currentModel.ProgramVariableLabels.Clear();
            currentModel.Macros.Clear();
            currentModel.RatioIndices.Clear();

            foreach (ScreenElement elem in currentModel.ScreenElements)
            {
                if (elem.GetType() == typeof(ScreenRule))
                {
                    currentModel.ScreenRules.Add((ScreenRule)elem);
                }
                else if (elem.GetType() == typeof(Macro))
                {
                    currentModel.Macros.Add((Macro)elem);
                }
                else if (elem.GetType() == typeof(ProgramVariableLabel))
                {
                    currentModel.ProgramVariableLabels.Add((ProgramVariableLabel)elem);
                }
                else if (elem.GetType() == typeof(StaticTextLabel))
                {
                    currentModel.StaticTextLabels.Add((StaticTextLabel)elem);
                }
                else if (elem.GetType() == typeof(SimulatedEnvironment))
                {
                    currentModel.SimulatedEnvironment = (SimulatedEnvironment)elem;
                }
                else if (elem.GetType() == typeof(RatioIndexLabel))
                {
                    currentModel.RatioIndices.Add((RatioIndexLabel)elem);
                }
            }

            // organize the collection on screen so it is not listed randomly in the code
            string[] keys = new string[lstScreenElements.Items.Count];
            // The display strings are copied twice. keys keeps list box order, which this mapping
            // takes to match ScreenElements. vals is sorted, and each sorted string is looked up
            // in keys to find its element index.
            string[] vals = new string[lstScreenElements.Items.Count];
            lstScreenElements.Items.CopyTo(keys, 0);
            lstScreenElements.Items.CopyTo(vals, 0);
            Array.Sort(vals, StringComparer.InvariantCulture);

            List<ScreenElement> newScreenElementOrder = new List<ScreenElement>();
            for (int i = 0; i < vals.Length; i++)
            {
                // IndexOf returns the first match, so two list entries with the same display text
                // both resolve to the first of those elements.
                newScreenElementOrder.Add(currentModel.ScreenElements[Array.IndexOf(keys, vals[i])]);
            }

            List<string> macroScript = new List<string>();

            //create a list of labels that are simulation text
            SimulatedEnvironment se = null;
            // se ends up as the last SimulatedEnvironment in the model. It stays null if there is
            // none.
            foreach (ScreenElement elem in currentModel.ScreenElements)
            {
                if (elem.GetType() == typeof(SimulatedEnvironment))
                {
                    se = (SimulatedEnvironment)elem;
                }
            }
            // This list holds the names of labels that hide rules remove from the preview. It is
            // filled while rules are processed in sorted order, so a rule only removes labels
            // sorted after it.
            List<string> ignoreText = new List<string>();

            // BeepCounter sizes the generated Beeps array. MacroCounter sizes MacroNames and
            // MacroValues. Both must count exactly the slots that the generated code writes.
            int BeepCounter = 0;
            int MacroCounter = 0;
            foreach (ScreenElement elem in newScreenElementOrder)
            {
                if (elem.GetType() == typeof(ScreenRule))
                {
                    ScreenRule sr = (ScreenRule)elem;

                    bool ignoreRule = false;

                    string RuleTestString = "";
                    // The enum member name is pasted in as an identifier. Each ProgramVariableType
                    // name must therefore match a field in the template code.
                    RuleTestString += "(" + sr.Variable; //put the name of the variable to test

                    if (sr.Condition == ScreenRule.ScreenRuleConditionType.GreaterThan) //set the conditional operator
                        RuleTestString += " > ";
                    else if (sr.Condition == ScreenRule.ScreenRuleConditionType.LessThan) //set the conditional operator
                        RuleTestString += " < ";
                    else if (sr.Condition == ScreenRule.ScreenRuleConditionType.DoesNotEqual) //set the conditional operator
                        RuleTestString += " != ";
                    else if (sr.Condition == ScreenRule.ScreenRuleConditionType.Equals) //set the conditional operator
                        RuleTestString += " == ";

                    // For these variables the value is compared as a raw literal. For example,
                    // Prediction1, GreaterThan and 5 give "(Prediction1 > 5)". CreatedDateTime
                    // goes through DateTime.Parse. Every other variable is compared against a
                    // quoted string.
                    if (sr.Variable == ProgramVariableLabel.ProgramVariableType.Prediction1 ||
                        sr.Variable == ProgramVariableLabel.ProgramVariableType.Prediction2 ||
                        sr.Variable == ProgramVariableLabel.ProgramVariableType.Prediction1Fit ||
                        sr.Variable == ProgramVariableLabel.ProgramVariableType.Prediction2Fit ||
                        sr.Variable == ProgramVariableLabel.ProgramVariableType.MeasurementNumberAndCount ||
                        sr.Variable == ProgramVariableLabel.ProgramVariableType.LotNumber ||
                        sr.Variable == ProgramVariableLabel.ProgramVariableType.SampleNumber ||
                        sr.Variable == ProgramVariableLabel.ProgramVariableType.Prediction1LotAverage ||
                        sr.Variable == ProgramVariableLabel.ProgramVariableType.Prediction1LotStandardDeviation)
                    {
                        RuleTestString += sr.Value + ")";
                    }
                    else if (sr.Variable == ProgramVariableLabel.ProgramVariableType.CreatedDateTime)
                    {
                        // sr.Value is inserted unquoted inside DateTime.Parse(...), so the stored
                        // value must itself be a valid C# string expression.
                        RuleTestString += "DateTime.Parse(" + sr.Value + "))"; //get the value to compare against           
                    }
                    else
                    {
                        RuleTestString += "\"" + sr.Value + "\")"; //get the value to compare against           
                    }

                    //Set up the action
                    string RuleActionString = "";

                    if (sr.Action == ScreenRule.ScreenRuleActionType.Beep)
                    {
                        // Each beep owns one Beeps slot, indexed by its order among all beeps.
                        // That is why the index written below is BeepCounter - 1.
                        for (int i = 0; i < ((ScreenRule.BeepAction)sr.ActionDetails).NumberOfBeeps; i++)
                        {
                            BeepCounter++;
                            RuleActionString += "\t\t\tBeeps[" + (BeepCounter - 1) + "] = " + ((ScreenRule.BeepAction)sr.ActionDetails).BeepDuration + ";\r\n";
                        }
                    }
                    else if (sr.Action == ScreenRule.ScreenRuleActionType.HideScreenElement)
                    {
                        // A hide rule with no target produces no code at all. Neither its test nor
                        // its action is added, which keeps RuleTestStrings and ruleCode the same
                        // length.
                        if (((ScreenRule.HideScreenElementAction)sr.ActionDetails).ElementToHide == null)
                        {
                            ignoreRule = true;
                        }
                        else
                        {
                            // elementNameIndex is declared inside each generated if block. This
                            // lets several hide rules reuse the name without a redeclaration
                            // error.
                            RuleActionString += "\t\tint elementNameIndex = Array.IndexOf(ElementName, \"" + ((ScreenRule.HideScreenElementAction)sr.ActionDetails).ElementToHide + "\");\r\n";
                            // A target left out of the element arrays below is not found and needs no hiding.
                            RuleActionString += "\t\tif (elementNameIndex >= 0) Hidden[elementNameIndex] = true;\r\n";
                            // For the preview only, the rule value is compared with the simulated
                            // Prediction1. A value that does not parse counts as 0.
                            double test = 0.0;
                            try
                            {
                                test = Double.Parse(sr.Value);
                            }
                            catch
                            {
                                test = 0.0;
                            }
                            // This step requires a Prediction1 that parses as a double whenever a
                            // hide rule has a target. Without a SimulatedEnvironment nothing is
                            // left out.
                            if (se != null && Double.Parse(se.Prediction1) < test)
                            {
                                // A target listed here is left out of the generated element arrays
                                // entirely, not just marked hidden.
                                ignoreText.Add(((ScreenRule.HideScreenElementAction)sr.ActionDetails).ElementToHide.ToString());
                            }
                        }
                    }
                    if (!ignoreRule)
                    {
                        // These two lists are parallel. Index x of the test wraps index x of the
                        // action when the rule code is emitted.
                        RuleTestStrings.Add(RuleTestString);
                        ruleCode.Add(RuleActionString);
                    }
                }
                else if (elem.GetType().BaseType == typeof(DeviceView.Label))
                {
                    // Check for things that should be ignored because of rules
                    DeviceView.Label let = (DeviceView.Label)elem;
                    // Hidden labels are skipped, but macros are still included so that their
                    // plug-in code runs.
                    if (!let.Hidden || elem.GetType() == typeof(Macro))
                    {
                        if (ignoreText.IndexOf(let.Name) == -1)
                        {
                            // The element should not be ignored keep going with rendering script
                            ElementNames.Add(let.Name);
                            // Hiddens, ElementNames, Sizes and AlignsRight each get one entry per
                            // kept label here. Each branch below also adds one Texts, Lefts and
                            // Tops entry. The emit loop indexes all seven lists by the same x, so
                            // they must stay equal in length.
                            Hiddens.Add(let.Hidden);

                            if (let.FontSize == FontType.Large)
                            {
                                // Generated font size codes are Large = 3, Medium = 2, anything
                                // else = 1.
                                Sizes.Add(3);
                            }
                            else if (let.FontSize == FontType.Medium)
                            {
                                Sizes.Add(2);
                            }
                            else
                            {
                                Sizes.Add(1);
                            }

                            if (let.Alignment == AlignmentType.Right)
                            {
                                AlignsRight.Add(true);
                            }
                            else
                            {
                                AlignsRight.Add(false);
                            }

                            //read the rest of the element
                            if (let.GetType() == typeof(StaticTextLabel))
                            {
                                Texts.Add("\"" + ((StaticTextLabel)let).Text.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"");
                                Lefts.Add(let.Location.X);
                                Tops.Add(let.Location.Y);
                            }
                            else if (let.GetType() == typeof(Macro))
                            {
                                //generate the string to call the macro                     
                                Texts.Add("\"\"");
                                Lefts.Add(let.Location.X);
                                Tops.Add(let.Location.Y);
                                string macroCode = "";
                                if (((Macro)let).Value != null)
                                {
                                    // The plug-in variable is the macro name in lower case. The
                                    // class Plugin.<Name> comes from the macro file written later,
                                    // where %MacroName% is replaced by the same name.
                                    macroCode += "\t\tPlugin." + ((Macro)let).Name + " " + ((Macro)let).Name.ToLower() + " = new Plugin." + ((Macro)let).Name + "();\r\n";
                                    // Texts.Count - 1 is this macro's own slot. The placeholder
                                    // must be added before this line so the index points at it.
                                    macroCode += "\t\tText[" + (Texts.Count - 1) + "] = ";
                                    macroCode += ((Macro)let).Name.ToLower() + ".Execute(ref Predictions, MeasurementNumberAndCount, ModelName, ModelFits, GPSLocation, FileName, CreatedDateTime, SampleNumberAndLotNumber, SampleNumber, LotNumber, Prediction1LotAverage, Prediction1LotStandardDeviation, FirstWavelength, AbsorbanceSpectra, FirstDerivativeSpectra, SecondDerivativeSpectra, MacroSpectra);\r\n";

                                    if (((Macro)let).Save)
                                    {
                                        // Only macros with Save set take a MacroNames/MacroValues
                                        // slot. MacroCounter numbers them from 0.
                                        macroCode += "\t\tMacroNames[" + MacroCounter + "] = \"" + ((Macro)let).Name + "\";\r\n";
                                        macroCode += "\t\tMacroValues[" + MacroCounter + "] = Text[" + (Texts.Count - 1) + "];\r\n";
                                        MacroCounter++;
                                    }
                                }
                                // Code is queued even when it is empty, as it is for a macro with
                                // no Value. Macro calls are emitted after the element and rule
                                // code, so their results land on Text slots that are already
                                // assigned.
                                macroScript.Add(macroCode);
                            }
                            else if (let.GetType() == typeof(ProgramVariableLabel))
                            {
                                Lefts.Add(let.Location.X);
                                Tops.Add(let.Location.Y);

                                // add formatting option to program variable label
                                if (((ProgramVariableLabel)let).Format.Trim().Length != 0)
                                {
                                    // Whenever Format is non-blank, its first character is
                                    // dropped. The remainder is pasted as the second argument of
                                    // the generated Format call, or, for CreatedDateTime, used as
                                    // the ToString format string.
                                    if (((ProgramVariableLabel)let).Variable == ProgramVariableLabel.ProgramVariableType.CreatedDateTime)
                                    {
                                        try
                                        {
                                            Texts.Add("\"" + ((ProgramVariableLabel)let).Prefix + "\" + " + ((ProgramVariableLabel)let).Variable + ".ToString(\"" + ((ProgramVariableLabel)let).Format + "\") + \"" + ((ProgramVariableLabel)let).Suffix + "\"");
                                        }
                                        catch (Exception) { }
                                    }
                                    else if ((((ProgramVariableLabel)let).Variable == ProgramVariableLabel.ProgramVariableType.Prediction1) || (((ProgramVariableLabel)let).Variable == ProgramVariableLabel.ProgramVariableType.Prediction2))
                                    {
                                        try
                                        {
                                            // The member name gives the array index. Prediction2
                                            // becomes "2", which minus 1 gives Predictions[1].
                                            Texts.Add("\"" + ((ProgramVariableLabel)let).Prefix + "\" + Format(Predictions[" + (Int32.Parse((((ProgramVariableLabel)let).Variable).ToString().Replace("Prediction", "")) - 1) + "]," + ((ProgramVariableLabel)let).Format.Substring(1) + ") + \"" + ((ProgramVariableLabel)let).Suffix + "\"");
                                        }
                                        catch (Exception) { }
                                    }
                                    else if ((((ProgramVariableLabel)let).Variable == ProgramVariableLabel.ProgramVariableType.Prediction1Fit) || (((ProgramVariableLabel)let).Variable == ProgramVariableLabel.ProgramVariableType.Prediction2Fit))
                                    {
                                        try
                                        {
                                            // Both "Prediction" and "Fit" are stripped.
                                            // Prediction2Fit becomes "2", giving ModelFits[1].
                                            Texts.Add("\"" + ((ProgramVariableLabel)let).Prefix + "\" + Format(ModelFits[" + (Int32.Parse((((ProgramVariableLabel)let).Variable).ToString().Replace("Prediction", "").Replace("Fit", "")) - 1) + "]," + ((ProgramVariableLabel)let).Format.Substring(1) + ") + \"" + ((ProgramVariableLabel)let).Suffix + "\"");
                                        }
                                        catch (Exception) { }
                                    }
                                    else if ((((ProgramVariableLabel)let).Variable == ProgramVariableLabel.ProgramVariableType.LotNumber) ||
                                            (((ProgramVariableLabel)let).Variable == ProgramVariableLabel.ProgramVariableType.MeasurementNumberAndCount) ||
                                            (((ProgramVariableLabel)let).Variable == ProgramVariableLabel.ProgramVariableType.SampleNumber) ||
                                        (((ProgramVariableLabel)let).Variable == ProgramVariableLabel.ProgramVariableType.Prediction1LotStandardDeviation) ||
                                            (((ProgramVariableLabel)let).Variable == ProgramVariableLabel.ProgramVariableType.Prediction1LotAverage))
                                    {
                                        try
                                        {
                                            Texts.Add("\"" + ((ProgramVariableLabel)let).Prefix + "\" + Format(" + ((ProgramVariableLabel)let).Variable + "," + ((ProgramVariableLabel)let).Format.Substring(1) + ") + \"" + ((ProgramVariableLabel)let).Suffix + "\"");
                                        }
                                        catch (Exception) { }
                                    }
                                    else
                                    {
                                        try
                                        {
                                            Texts.Add("\"" + ((ProgramVariableLabel)let).Prefix + "\" + Format(" + ((ProgramVariableLabel)let).Variable + "," + ((ProgramVariableLabel)let).Format.Substring(1) + ") + \"" + ((ProgramVariableLabel)let).Suffix + "\"");
                                        }
                                        catch (Exception) { }
                                    }
                                }
                                else
                                {
                                    if ((((ProgramVariableLabel)let).Variable == ProgramVariableLabel.ProgramVariableType.Prediction1) || (((ProgramVariableLabel)let).Variable == ProgramVariableLabel.ProgramVariableType.Prediction2))
                                    {
                                        try
                                        {
                                            Texts.Add("\"" + ((ProgramVariableLabel)let).Prefix + "\" + Predictions[" + (Int32.Parse((((ProgramVariableLabel)let).Variable).ToString().Replace("Prediction", "")) - 1) + "] + \"" + ((ProgramVariableLabel)let).Suffix + "\"");
                                        }
                                        catch (Exception) { }
                                    }
                                    else if ((((ProgramVariableLabel)let).Variable == ProgramVariableLabel.ProgramVariableType.Prediction1Fit) || (((ProgramVariableLabel)let).Variable == ProgramVariableLabel.ProgramVariableType.Prediction2Fit))
                                    {
                                        try
                                        {
                                            Texts.Add("\"" + ((ProgramVariableLabel)let).Prefix + "\" + ModelFits[" + (Int32.Parse((((ProgramVariableLabel)let).Variable).ToString().Replace("Prediction", "").Replace("Fit", "")) - 1) + "] + \"" + ((ProgramVariableLabel)let).Suffix + "\"");
                                        }
                                        catch (Exception) { }
                                    }
                                    else
                                    {
                                        // With no format, the variable name is used as an
                                        // identifier and converted with ToString. This relies on
                                        // the template declaring a field of that exact name.
                                        Texts.Add("\"" + ((ProgramVariableLabel)let).Prefix + "\" + " + ((ProgramVariableLabel)let).Variable + ".ToString() + \"" + ((ProgramVariableLabel)let).Suffix + "\"");
                                    }
                                }
                            }
                            else if (let.GetType() == typeof(RatioIndexLabel))
                            {
                                Lefts.Add(let.Location.X);
                                Tops.Add(let.Location.Y);

                                //replace the wave numbers with array indexes
                                string formula = ((RatioIndexLabel)let).Formula;
                                // Each A[n] in the formula, with n a wavelength, becomes an
                                // AbsorbanceSpectra index. The replacement must never contain
                                // "A[", or the search below would find it again and loop forever.
                                string preString = "AbsorbanceSpectra[";
                                string postString = "]";
                                string preWN = "A[";
                                string postWN = "]";
                                int waveSeekIdx = formula.IndexOf(preWN);
                                while (waveSeekIdx > -1)
                                {
                                    // An "A[" without a closing "]" is left as it is, and the
                                    // compiler reports it.
                                    int waveSeekpostIdx = formula.IndexOf(postWN, waveSeekIdx);
                                    if (waveSeekpostIdx == -1)
                                        break;
                                    string wave = formula.Substring(waveSeekIdx + preWN.Length, waveSeekpostIdx - (waveSeekIdx + preWN.Length));
                                    int waveNM = 0;
                                    if (Int32.TryParse(wave, out waveNM))
                                    {
                                        // Wavelengths are rounded down to a multiple of 3 to match
                                        // the 3-unit spacing assumed by the index. For example,
                                        // A[1501] becomes 1500, giving AbsorbanceSpectra[((1500 -
                                        // FirstWavelength) / 3)].
                                        if (waveNM % 3 != 0)
                                        {
                                            int d = (int)(waveNM / 3.0f);
                                            waveNM = 3 * d;
                                        }
                                    }
                                    else
                                    {
                                        // A non-integer wavelength becomes -1. The formula still
                                        // compiles, but the generated index is computed from -1.
                                        waveNM = -1;
                                    }

                                    string waveIndex = preString + "((" + waveNM + " - FirstWavelength) / 3)" + postString;

                                    formula = formula.Substring(0, waveSeekIdx) + waveIndex + formula.Substring(waveSeekpostIdx + postWN.Length);
                                    // The search restarts from the start of the rewritten formula,
                                    // because the replacement changes the string's length.
                                    waveSeekIdx = formula.IndexOf(preWN);
                                }

                                bool FormattingError = false;
                                // add formatting option to ratio index label
                                if (((RatioIndexLabel)let).Format.Trim().Length != 0)
                                {
                                    try
                                    {
                                        Texts.Add("\"" + ((RatioIndexLabel)let).Prefix + "\" + Format(" + formula + "," + ((RatioIndexLabel)let).Format.Substring(1) + ") + \"" + ((RatioIndexLabel)let).Suffix + "\"");
                                    }
                                    catch (Exception)
                                    {
                                        FormattingError = true;
                                    }
                                }

                                // When no format is set, or building the formatted text failed,
                                // the raw formula value is used with ToString.
                                if (FormattingError || ((RatioIndexLabel)let).Format.Trim().Length == 0)
                                {
                                    Texts.Add("\"" + ((RatioIndexLabel)let).Prefix + "\" + " + formula + ".ToString() + \"" + ((RatioIndexLabel)let).Suffix + "\"");
                                }
                            }
                        }
                    }
                }
            }

            //create the script for the screen elements
            string sScreenElementsCode = "";
            // Array sizes come from the list counts. Because the lists stay equal in length, each
            // generated array has one slot per emitted element.
            sScreenElementsCode +=
                "\t\tHidden = new bool[" + Hiddens.Count + "];\r\n" +
                "\t\tElementName = new string[" + ElementNames.Count + "];\r\n" +
                "\t\tText = new string[" + Texts.Count + "];\r\n" +
                "\t\tLeft = new int[" + Lefts.Count + "];\r\n" +
                "\t\tTop = new int[" + Tops.Count + "];\r\n" +
                "\t\tFontSize = new int[" + Sizes.Count + "];\r\n" +
                "\t\tAlignRight = new bool[" + AlignsRight.Count + "];\r\n" +
                "\t\tBeeps = new int[" + BeepCounter + "];\r\n" +
                "\t\tMacroNames = new string[" + MacroCounter + "];\r\n" +
                "\t\tMacroValues = new string[" + MacroCounter + "];\r\n";

            sScreenElementsCode += "\r\n\r\n";

            //display the elements
            for (int x = 0; x < Texts.Count; x++)
            {
                sScreenElementsCode += "\t\tHidden[" + x + "] = " + Hiddens[x].ToString().ToLower() + ";\r\n" +
                                       "\t\tElementName[" + x + "] = \"" + ElementNames[x] + "\";\r\n" +
                                       "\t\tText[" + x + "] = " + Texts[x] + ";\r\n" +
                                       "\t\tLeft[" + x + "] = " + Lefts[x] + ";\r\n" +
                                       "\t\tTop[" + x + "] = " + Tops[x] + ";\r\n" +
                                       "\t\tFontSize[" + x + "] = " + Sizes[x] + ";\r\n" +
                                       "\t\tAlignRight[" + x + "] = " + AlignsRight[x].ToString().ToLower() + ";\r\n" +
                                       "\r\n";
            }
            sScreenElementsCode += "\r\n\r\n";

            //display the rules
            for (int x = 0; x < RuleTestStrings.Count; x++)
            {
                // Rules are emitted after all element assignments, so the ElementName lookups and
                // Hidden writes inside them find filled arrays. RuleTestStrings[x] already carries
                // its own parentheses.
                sScreenElementsCode += "\t\tif " + RuleTestStrings[x] + "\r\n" +
                                       "\t\t{\r\n" +
                                       ruleCode[x] +
                                       "\t\t}\r\n";
            }
            sScreenElementsCode += "\r\n\r\n";

            //display the macros
            foreach (string val in macroScript)
            {
                sScreenElementsCode += val;
            }
            sScreenElementsCode += "\r\n\r\n";

            //read the code from the template file
            string Code = File.ReadAllText("ModelTemplateCode.cs.txt");
            //replace the code markers with the real code
            Code = Code.Replace("%ModelCode%", sScreenElementsCode);

            //check the code for compiler errors
            CompilerUtils.CleanEnvironment();

            // Model.cs, the macro files and TransformMacro.cs are all written to the application
            // base directory before Compile is called.
            string filePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Model.cs");
            File.WriteAllText(filePath, Code);

            foreach (Macro m in currentModel.Macros)
            {
                if (m.Value != null)
                {
                    string macroFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, m.Name + ".cs");
                    // %MacroName% in the macro source becomes the macro's name. This keeps the
                    // class name in step with the Plugin.<Name> reference generated above.
                    string macroValue = m.Value.Replace("%MacroName%", m.Name);
                    File.WriteAllText(macroFilePath, macroValue);
                }
            }

            //write the transform macro
            if (currentModel.TransformMacroEnabled)
            {
                string macroFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TransformMacro.cs");
                File.WriteAllText(macroFilePath, currentModel.TransformMacro);
            }

            // Running the assembly is attempted only after a successful compile.
            bool CompileSuccessful = CompilerUtils.Compile();

            if (CompileSuccessful)
            {
                if (AssemblyUtils.ExceuteModelCode(CompilerUtils.resultingDLL))
                {
                    result = true;
                    // Old error icons are cleared only on full success. After a failure the
                    // previous message is replaced, not cleared.
                    errDeviceView.Clear();
                }
                else
                {
                    //show that there was an error
                    errDeviceView.SetIconAlignment(picPreview, ErrorIconAlignment.TopRight);
                    // On a run-time failure, the message comes from the exception that
                    // AssemblyUtils kept from the attempt.
                    errDeviceView.SetError(picPreview, "Error rendering screen preview!\r\n\r\nCompiler Response:\r\n" + AssemblyUtils.LastExecutionError.Message.ToString());
                }
            }
            else
            {
                errDeviceView.SetIconAlignment(picPreview, ErrorIconAlignment.TopRight);
                errDeviceView.SetError(picPreview, "Error rendering screen preview!\r\n\r\nCompiler Response:\r\n" + CompilerUtils.compilerResponse);
            }
		
		return result;
	  }

        #region Screen Element Layout Commands
        void lstScreenElements_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (lstScreenElements.SelectedIndex == -1) { this.mnuRemoveScreenElement.Enabled = false; return; }
            this.mnuRemoveScreenElement.Enabled = true;
            currentlySelectedScreenElement = lstScreenElements.SelectedIndex;

            pgScreenElements.SelectedObject = currentModel.ScreenElements[currentlySelectedScreenElement];

            // The record-number element is shown but cannot be edited.
            if (currentModel.ScreenElements[currentlySelectedScreenElement].Name == "RecordNumberVariable") { pgScreenElements.Enabled = false; }
            else { pgScreenElements.Enabled = true; }

            if (currentModel.ScreenElements[currentlySelectedScreenElement].GetType() == typeof(ScreenRule))
            {
                pgScreenElements.ExpandAllGridItems();
                // Selects the first item of the rule's group after expanding all items.
                pgScreenElements.SelectedGridItem = pgScreenElements.SelectedGridItem.Parent.GridItems[0];
            }
            else if (currentModel.ScreenElements[currentlySelectedScreenElement].GetType() == typeof(SimulatedEnvironment))
            {
                // The simulated environment cannot be removed, only edited.
                this.mnuRemoveScreenElement.Enabled = false;
            }
            else
            {
                pgScreenElements.CollapseAllGridItems();
            }
        }

        void visualLayout_PropertyValueChanged(object s, PropertyValueChangedEventArgs e)
        {
            this.pgScreenElements.Refresh();
            this.ReDrawPreview();
        }

        #endregion

        #region Zoom / Misc Commands
        private void mnuZoomIn_Click(object sender, EventArgs e)
        {
            // Each step scales the zoom by 1.45; zoom out multiplies by 0.55, so the two steps do
            // not cancel (1.45 × 0.55 ≈ 0.80).
            this.picSpectraGraph.Zoom = this.picSpectraGraph.Zoom + this.picSpectraGraph.Zoom * 0.45;
        }

        private void mnuZoomOut_Click(object sender, EventArgs e)
        {
            this.picSpectraGraph.Zoom = picSpectraGraph.Zoom - this.picSpectraGraph.Zoom * 0.45;
        }
        #endregion

        #region Initial Save Commands

        void mnuExport_Click(object sender, EventArgs e)
        {
            if (this.exportModelDialog.ShowDialog() != DialogResult.OK)
                return;

            try
            {
                string outputLogPath = this.exportModelDialog.FileName;
                this.UpdateModelWithUI();
                // This is the same object as currentModel, not a copy, so the export sees the
                // values just pulled from the UI.
                F750ModelFileData exportClone = this.currentModel;
                // Retries until the file is free or the user cancels; cancelling returns without
                // writing anything.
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
                MessageBox.Show("Error saving model!", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
 
        private void ExportCSV(F750ModelFileData aModel, string aPath, string modelName)
        {
            // The file is created before any data is built, so a failure below leaves an open
            // handle and a partial or empty file.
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
                oSB.Append(row.SpecimenNumber + ",");
                
                // An empty name is written as "Untitled" without the specimen prefix used for
                // named rows.
                if (row.Name.Length == 0)
                    oSB.Append("Untitled");
                else
                    oSB.Append("#" + row.SpecimenNumber + " - " + row.Name);

                // Reference values are written for each known-value row with the row's specimen
                // number; a specimen with none gets empty cells, and a duplicate specimen gets
                // extra ones.
                for(int i = 0; i < vals; i ++)
                {
                    for (int j = 0; j < aModel.KnownValueRows.Count; j++)
                    {
                        if (aModel.KnownValueRows[j].SpecimenNumber == row.SpecimenNumber)
                            oSB.Append(", " + aModel.KnownValueRows[j].Values[i].ToString());
                    }
                }
                if (!aModel.KnownValueRows.Any(k => k.SpecimenNumber == row.SpecimenNumber))
                    oSB.Append(string.Concat(Enumerable.Repeat(", ", vals)));
                for (int i = 0; i < row.Spectra.Length; i++)
                {
                    oSB.Append(", " + row.Spectra[i].ToString());
                }
                oSB.Append("\r\n");
            }

            {
                byte[] info = Encoding.UTF8.GetBytes(oSB.ToString());
                fileStream.Write(info, 0, info.Length);
                fileStream.Flush();
                fileStream.Close();
            }
        }

        void ExportV3(F750ModelFileData aModel, string aPath, string modelName)
        {
            int[] PCs = new int[aModel.KnownValueColumns.Count];
            try
            {
                for (int i = 0; i < aModel.KnownValueColumns.Count; i++)
                {
                    // A stored value of -1 means the user made no choice for this column; anything
                    // else is taken as a 1-based component count.
                    if (userSelectedPCs != null && userSelectedPCs[i] != -1)
                    {
                        PCs[i] = userSelectedPCs[i];
                    }
                    else
                    {
                        int k = 1;
                        // Scans results in component order and takes the first one flagged IsBest,
                        // so k is the 1-based position of that result in the list.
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
                BinaryWriter oFileWriter = new BinaryWriter(oFileStream);

                byte leadmodelByte = 3;
                string modelCode = "";
                string allowed = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789!@#$%^&*()_+-={}|[]\\:\";'<>? ./~` êçãáâéôõó";
                // Characters outside the allowed set are dropped rather than replaced; a name made
                // only of such characters is written with length zero.
                foreach (char c in modelName)
                {
                    if (allowed.IndexOf(c) > -1)
                        modelCode = modelCode + c;
                }

                // The name is limited to 20 characters before encoding, but the kept accented
                // characters take two UTF-8 bytes each, so the written length byte can reach 40.
                if (modelCode.Length > 20)
                    modelCode = modelCode.Substring(0, 20);

                var modelNameBytes = Encoding.UTF8.GetBytes(modelCode);
                // A byte cast; the build check caps reference values at 10, so the count fits.
                byte columnCount = (byte)aModel.KnownValueColumns.Count;

                oFileWriter.Write(leadmodelByte);

                // Length-prefixed with a single byte, so any name or title over 255 UTF-8 bytes would
                // have its length truncated by the cast and the file would no longer parse.
                oFileWriter.Write((byte)modelNameBytes.Length);
                oFileWriter.Write(modelNameBytes);

                // Flag byte: 0 when no build results exist, 1 otherwise; only built models get the
                // per-column section below.
                if (results == null)
                    oFileWriter.Write((byte)0);
                else
                    oFileWriter.Write((byte)1);

                oFileWriter.Write(columnCount);

                for (int q = 0; results != null && q < aModel.KnownValueColumns.Count; q++)
                {
                    var refName = aModel.KnownValueColumns[q].Title;
                    var refNameBytes = Encoding.UTF8.GetBytes(refName);

                    oFileWriter.Write((byte)refNameBytes.Length);
                    oFileWriter.Write(refNameBytes);
                    // PCs[q] is 1-based; a column left at 0 (no user pick and no IsBest result) gives
                    // index -1 here and the export throws, which SaveModel swallows.
                    oFileWriter.Write((float)results[q][PCs[q] - 1].InterceptCoefficient);
                    // Wavelength count and component count are written as UInt16 values, so each must
                    // stay below 65536.
                    oFileWriter.Write((UInt16)results[q][PCs[q] - 1].Wavelengths.ToArray().Count());
                    oFileWriter.Write((UInt16)results[q][PCs[q] - 1].PrincipleComponents);

                    float[] wavelengths = results[q][PCs[q] - 1].Wavelengths.ToArray();

                    for (int i = 0; i < wavelengths.Count(); i++)
                    {
                        // Wavelengths are truncated to whole numbers by the UInt16 cast, e.g. 1450.7
                        // is written as 1450.
                        oFileWriter.Write((UInt16)wavelengths[i]);
                        oFileWriter.Write((float)results[q][PCs[q] - 1].SpectraPixelMinimums[i]);
                        oFileWriter.Write((float)results[q][PCs[q] - 1].SpectraPixelMaximums[i]);
                        oFileWriter.Write((float)results[q][PCs[q] - 1].RegressionCoefficients[i]);
                        oFileWriter.Write((float)results[q][PCs[q] - 1].RegressionCoefficientWeights[i]);

                        // Per wavelength, one loading coefficient per component follows, so a record
                        // holds 5 + PrincipleComponents values; with 4 components that is 9 values.
                        for (int k = 0; k < results[q][PCs[q] - 1].PrincipleComponents; k++)
                        {
                            oFileWriter.Write((float)(results[q][PCs[q] - 1].PrincipleComponentRegressionCoefficients[k][i]));
                        }
                    }

                    // The point count comes from the shared fixed spectra matrix for this column, so
                    // ReferenceValues, PredictedValues and CVPredictedValues must hold at least that
                    // many entries or the write throws partway through the file.
                    oFileWriter.Write((UInt16)NIPALSUtils.fixedNiplsSpectraMatrix[q].Rows);

                    // write three floats per row, reference, prediction, and cross validated prediction
                    for (int i = 0; i < NIPALSUtils.fixedNiplsSpectraMatrix[q].Rows; i++)
                    {
                        oFileWriter.Write((float)results[q][PCs[q] - 1].ReferenceValues[i]);
                        oFileWriter.Write((float)results[q][PCs[q] - 1].PredictedValues[i]);
                        oFileWriter.Write((float)results[q][PCs[q] - 1].CVPredictedValues[i]);
                    }

                    //write final spectra matrix
                    for (int i = 0; i < NIPALSUtils.fixedNiplsSpectraMatrix[q].Rows; i++)
                    {
                        // Each spectra row is written with as many floats as this column's wavelength
                        // count, so the matrix must have at least that many columns; the reader relies
                        // on the same count written above.
                        for (int k = 0; k < wavelengths.Count(); k++)
                        {
                            oFileWriter.Write((float)NIPALSUtils.fixedNiplsSpectraMatrix[q][i, k]);
                        }
                    }
                }

                oFileWriter.Flush();
                oFileStream.Flush();
                oFileStream.Close();
            }
        }

        private void Export(F750ModelFileData aModel, string aPath, string modelName)
        {
            ExportV3(aModel, aPath, modelName);
        }

        /// <summary>
        /// Square root that keeps the sign of its input: Root(-9) returns -3 and Root(9) returns 3.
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

        private void mnuSetupAdvancedWavelengthNotationValue_SelectedIndexChanged(object sender, EventArgs e)
        {
            this.picSpectraGraph.Refresh();

            this.picSpectraGraph.Invalidate();
        }

        #endregion

        void mnuBuild_Click(object sender, EventArgs e)
        {
            bool cancel = false;

            // An open cell edit is discarded, not committed, so a value still being typed is not
            // part of the build.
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
                // Each reference specimen number must be unique; the first duplicate found stops
                // the check with one message.
                if (this.currentModel.KnownValueRows.Count(x => x.SpecimenNumber == row.SpecimenNumber) > 1)
                {
                    MessageBox.Show("More than one reference value was specified for a single specimen number", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    cancel = true;
                    break;
                }
            }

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
                this.tcModel.SelectedIndex = 2;
                MessageBox.Show("At least one Model Spectra Range must exist for each Reference Value.", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                cancel = true;
            }

            // Compares the column count with the number of distinct range owners, which also
            // catches columns that have no range row at all.
            if (this.currentModel.KnownValueColumns.Count > this.currentModel.SpectraRangeRows.Select(x => x.KnownValueID).Distinct().Count())
            {
                this.tcModel.SelectedIndex = 2;
                MessageBox.Show("At least one Model Spectra Range must exist for each Reference Value.", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                cancel = true;
            }

            foreach (TrainingSetRow row in this.currentModel.TrainingSetRows)
            {
                // Excluded training rows do not need a reference value; only the first missing
                // specimen is reported.
                if (!row.Exclude && this.currentModel.KnownValueRows.Count(x => x.SpecimenNumber == row.SpecimenNumber) == 0)
                {
                    this.tcModel.SelectedIndex = 1;
                    MessageBox.Show("There must be at least one Reference Value for each Specimen in the Training Set.\n\nSpecimen #" + row.SpecimenNumber + " exists in the Training Set but has no Reference Value.", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    cancel = true;
                    break;
                }
            }

            // Counts distinct specimen numbers, so several rows for the same specimen still count
            // as one.
            if (this.currentModel.TrainingSetRows.Select(x => x.SpecimenNumber).Distinct().Count() < 2)
            {
                this.tcModel.SelectedIndex = 1;
                MessageBox.Show("There must be at least two specimen represented in the Training Set.", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                cancel = true;
            }

            // All checks run first so each problem gets its own message; only then is the build
            // stopped.
            if (cancel)
                return;

            // ok, we're good, so...
            this.mnuToolbar.Enabled = false;
            this.UseWaitCursor = true;
            this.picSpectraGraph.Enabled = false;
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

            // Replaced again below and set to -1 so that ExportV3 falls back to the IsBest result
            // for each column.
            userSelectedPCs = new int[this.currentModel.KnownValueColumns.Count()];
            // ClearAllSelections is a non-public ToolStrip method reached by reflection; Mono's
            // ToolStrip has none, and there nothing is cleared.
            MethodInfo clearMethod1 = typeof(ToolStrip).GetMethod("ClearAllSelections", BindingFlags.Instance | BindingFlags.NonPublic);
            clearMethod1?.Invoke(mnuToolbar, null);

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
            this.buildProcessBackgroundWorker = new BackgroundWorker();
            this.buildProcessBackgroundWorker.DoWork += new DoWorkEventHandler(buildProcessBackgroundWorker_DoWork);

            // The worker runs the build off the UI thread; no completion handler is attached here.
            this.buildProcessBackgroundWorker.RunWorkerAsync();
        }

        private void mnuFileSave_Click(object sender, EventArgs e)
        {
            this.Save();
        }

        private bool Save()
        {
            this.Enabled = false;
            this.UseWaitCursor = true;
            Application.DoEvents();

            // An empty file name means the model has never been saved, so the user is asked for a
            // path first.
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

            return SaveModel(currentFileName);
        }

        private bool SaveModel(string currentFileName)
        {
            this.Enabled = false;
            this.UseWaitCursor = true;
            Application.DoEvents();

            bool ret = false;

            try
            {
                this.Text = Path.GetFileNameWithoutExtension(currentFileName) + " - " + getFormTitle();
                UpdateModelWithUI();

                string outputLogPath = Path.GetTempFileName();
                byte[] sourceFile = new byte[0];

                // A compile failure still saves the model, with an empty plugin payload.
                if (this.CompileModelCode())
                    sourceFile = File.ReadAllBytes(CompilerUtils.resultingPE);
                else
                {
                    MessageBox.Show("The plugin for this model failed to compile properly and will be ignored.");
                    sourceFile = new byte[0];
                }

                // The device export failing is ignored, so the model is saved with whatever the
                // temp file holds, which may be empty.
                try
                {
                    Export(currentModel, outputLogPath, Path.GetFileNameWithoutExtension(currentFileName));
                }
                catch (Exception)
                {
                    // ignored
                }

                F750ModelFileData.Save(currentFileName, currentModel, outputLogPath, sourceFile);
                File.Delete(outputLogPath);

                ret = true;
            }
            catch (Exception)
            {
                MessageBox.Show("Error saving model!", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);

                ret = false;
            }

            this.Enabled = true;
            this.UseWaitCursor = false;
            Application.DoEvents();

            return ret;
        }

        private void mnuFileSaveAs_Click(object sender, EventArgs e)
        {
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
            SaveModel(currentFileName);
        }

        private void mnuFileNew_Click(object sender, EventArgs e)
        {
            this.LoadBlankModel();
        }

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

        private void saveModelDialog_FileOk(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Despite the name this is the allowed set; the full path is checked, so a folder name
            // with a space-free symbol or accent is also refused. Both path separators are allowed.
            string blackList = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789_- :\\./";
            bool ok = true;
            for (int i = 0; i < this.saveModelDialog.FileName.Length; i++)
            {
                if (!blackList.Contains(this.saveModelDialog.FileName.Substring(i, 1)))
                    ok = false;
            }
            // Cancelling in FileOk keeps the dialog open so the user can pick another name.
            e.Cancel = !ok;
            if (e.Cancel)
                MessageBox.Show("File names or File path cannot contain symbols or diacritic characters.", this.saveModelDialog.Title, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
        }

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
            // A model with no variable labels gets the default screen.
            if (currentModel.ProgramVariableLabels.Count() == 0)
                this.LoadDefaultScreen();

            this.Text = Path.GetFileNameWithoutExtension(aModel) + " - " + this.getFormTitle();

            // and finally, add the current tabs
            this.tcModel.TabPages.Add(this.tpTrainingSet);
            this.tcModel.TabPages.Add(this.tpReferenceValues);
            this.tcModel.TabPages.Add(this.tpModelSpectra);
            this.tcModel.TabPages.Add(this.tpDeviceView);

            this.gridReferenceValues.ClearSelection();
            this.gridTrainingSet.ClearSelection();
            this.gridModelSpectra.ClearSelection();

            selectedRows.Clear();

            this.UpdateUIWithModel();
            currentFileName = aModel;

            this.picSpectraGraph.Zoom = 1.0;
            this.picSpectraGraph.currentY = 0f;
            this.picSpectraGraph.currentX = 0f;

            tpTrainingSet.Focus();

            // Reapplies the stored spectra transform so the graph shows the same view the model
            // was saved with.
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

            RefreshScreenElementsList();
            ReDrawPreview();
        }

        private void mnuFileExit_Click(object sender, EventArgs e)
        {
            Application.Exit();
        }

       
        #region Help Menu

        void mnuCheckForUpdates_Click(object sender, EventArgs e)
        {
            // Only offered when a file is open; a failed or cancelled save stops the update.
            if (currentFileName != "" && MessageBox.Show("Would you like to save changes before continuing?", this.Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                if (!Save())
                    return;
            }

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


        #region ---- menu event handlers ---- 

        #region Import
       
        private void mnuSetupTrainingSetupImport_Click(object sender, EventArgs e)
        {
            if (importTrainingSetDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                while (FileUtils.IsFileLocked(new FileInfo(importTrainingSetDialog.FileName)))
                {
                    if (MessageBox.Show("The specified file is currently locked by another app or process.", "Error importing training set", MessageBoxButtons.RetryCancel) == DialogResult.Cancel)
                    {
                        return;
                    }
                }

                bool wantDelete = false;
                bool wantAutoInc = false;
                int nextTrainingSetSpecimenNumber = 0;

                // A grid with only one row is treated as having no existing training set, so
                // neither overwrite nor auto-increment is offered.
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
                                // Rows whose specimen number is null or not an integer are skipped
                                // rather than stopping the scan.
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

                // Empty records are counted in the file before import, so the user can decide
                // whether to exclude them.
                int emptyRecordsFound = currentModel.GetEmptyTrainingSetRowCount(importTrainingSetDialog.FileName);
                if (emptyRecordsFound > 0)
                {
                    deleteEmptyRecords = MessageBox.Show(emptyRecordsFound + " empty records were found in this training set.  Would you like to exclude these empty records?", this.Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.Yes;
                }

                // The transform is passed as 0, 1 or 2 following the checked menu item. If no
                // transform item is checked, it falls back to 0.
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

                currentModel.ImportTrainingSet(importTrainingSetDialog.FileName, wantDelete, deleteEmptyRecords, transformOption, nextTrainingSetSpecimenNumber);

                // The UI is refreshed from the model only after the import has finished, so the
                // grids show the merged or replaced set.
                UpdateUIWithModel();

                tcModel.SelectedTab = tpTrainingSet;

            }
        }
        
        #endregion
        #endregion

        #region ---- click event handlers ---- 

        #region selected_index_changed

        private void tcModel_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The tab control is disabled and the wait cursor shown for the whole switch. DoEvents
            // lets the cursor paint before the slower grid work below.
            this.Cursor = Cursors.WaitCursor;
            tcModel.Enabled = false;
            this.UseWaitCursor = true;
            
            Application.DoEvents();

            mnuTrainingSetMenu.Visible = false;
            mnuModelSpectra.Visible = false;
            mnuReferenceValueMenu.Visible = false;
            mnuDeviceViewMenu.Visible = false;

            // Only the menu for the newly selected tab stays visible, because all four were hidden
            // just above.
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
            
            // Edits made on the reference values tab are applied to the model before the model
            // spectra grid is synced from it. Reversing these two calls would show stale values.
            if (previousTabPage == tpReferenceValues)
            {
                ApplyReferenceValueGridChanges();
                SyncModelSpectraGridWithModel();
            }
            else if (previousTabPage == tpModelSpectra)
            {
                HideWavelengthHuntDialog();
            }

            // This must be recorded after the leave-handling above, because that handling compares
            // against the tab being left.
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

        private void chart_MouseMove(object sender, MouseEventArgs e)
        {
            var pos = e.Location;
            // Repeated MouseMove events at the same spot would clear and re-show the tooltip, so
            // they are ignored.
            if (prevPosition.HasValue && pos == prevPosition.Value)
                return;
            tooltip.RemoveAll();
            prevPosition = pos;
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

                        // The tooltip is offset 25 px right and up from the cursor so it does not
                        // cover the point under it.
                        tooltip.Show(prop.AxisLabel + "\r\n" + prop.YValues[0].ToString("#.####"), (Chart)sender,
                            pos.X + 25, pos.Y - 25);
                    }

                }
            }
        }


        #endregion

        #region Load

        private void Form1_Load(object sender, EventArgs e)
        {
            saveModelDialog.Filter = "F-751 Model Builder Files (*.modelBuilder) | *.modelBuilder";

            // A file opened by association arrives as a URI in the activation data. LocalPath
            // turns it into a file path.
            if (AppDomain.CurrentDomain.SetupInformation.ActivationArguments != null  && AppDomain.CurrentDomain.SetupInformation.ActivationArguments.ActivationData != null)
            {
                string[] arguments = AppDomain.CurrentDomain.SetupInformation.ActivationArguments.ActivationData;

                if (arguments.Length > 0 )
                {
                    Uri url = new Uri(arguments[0]);
                    string filePath = url.LocalPath;

                    // Only an existing .modelbuilder file is loaded. Any other argument is
                    // ignored, and the default graph render below is skipped.
                    if (File.Exists(filePath) && (Path.GetExtension(filePath).ToLower().Equals(".modelbuilder", StringComparison.InvariantCultureIgnoreCase)))
                    {
                        // The form is disabled while loading so the user cannot act on a
                        // half-loaded model.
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
                RenderSpectraGraph();
                picSpectraGraph.Zoom = 1.0;
                picSpectraGraph.currentY = 0;
                picSpectraGraph.currentX = 0;
            }

            Bitmap b = Properties.Resources.blazeImage;

            blaze = new Color[b.Width];
            // Each gradient bitmap is sampled along pixel row 1 into a colour lookup table, one
            // entry per pixel column. The bitmaps therefore need to be at least two pixels tall.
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
            // Leftover TEMP_* folders are removed at startup. A folder that cannot be deleted, for
            // example one still in use, is left in place without an error.
            foreach (string d in toDeleteDirs)
            {
                try
                {
                    Directory.Delete(d, true);
                }
                catch (Exception x) { }
            }

            // These handlers are attached only after loading and setup, so they do not fire during
            // it.
            trkMaxError.ValueChanged += new EventHandler(trkMaxError_ValueChanged);
            saveModelDialog.FileOk += new System.ComponentModel.CancelEventHandler(saveModelDialog_FileOk);
        }

        #endregion

        #region ValueChanged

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
            picSpectraGraph.Cursor = Cursors.SizeAll;
        }
            
        #endregion

        #endregion


        #region Chart Updating Functions 

        #region UpdateCharts

        private void UpdateCharts(int aReferenceValue)
        {
            // -1 means no reference value is selected.
            if (aReferenceValue == -1)
                return;

            // There is one slot per result. The loop below writes slot i-1 for PC count i, so
            // results are expected in order for 1 through the maximum number of PCs.
            RMSEC = new float[results[aReferenceValue].Count()];
            RMSECV = new float[results[aReferenceValue].Count()];
            CVPRESS = new float[results[aReferenceValue].Count()];
            PRESS = new float[results[aReferenceValue].Count()];

            int bestPCs = -1;
            
            //within a reference value, loop through all possibly pc's and get everything up to date
            for (int i = 1; i <= results[aReferenceValue].Max(x => x.PrincipleComponents); i++)
            {
                if (results[aReferenceValue][i - 1].IsBest)
                {
                    bestPCs = i;
                }

                RMSEC[i - 1] = (float)results[aReferenceValue][i - 1].RMSEC;
                RMSECV[i - 1] = (float)results[aReferenceValue][i - 1].RMSECV;
                CVPRESS[i - 1] = (float)results[aReferenceValue][i - 1].CVPRESS;
                PRESS[i - 1] = (float)results[aReferenceValue][i - 1].PRESS;
            }

            // A PC count chosen by the user (not -1) overrides the one flagged as best.
            if (userSelectedPCs[aReferenceValue] != -1)
                bestPCs = userSelectedPCs[aReferenceValue];

            // A PC count of 0 is raised to 1 so that the index bestPCs - 1 used below is never
            // negative.
            if (bestPCs == 0)
                bestPCs = 1;

            SetupExplainedVarianceGraph(RMSEC, RMSECV, CVPRESS, PRESS, bestPCs);
            SetupRootMeanSquareErrorGraph(RMSEC, RMSECV, bestPCs, CVPRESS, PRESS);
            SetupModelLinearityGraph(RMSEC, RMSECV, bestPCs, CVPRESS, PRESS);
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

        
        private void searchSpectraBackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // DoWork runs off the UI thread, so every control access goes through Invoke.
            this.Invoke(new MethodInvoker(() => {
                pbSearchProgress.Value = 0;
                HideWavelengthHuntDialog();
            }));

            // The wavelength hunt is the long-running step and runs outside Invoke so the UI stays
            // responsive.
            currentModel.huntingResults = SearchSpectra.WavelengthHunt(currentModel);

            this.Invoke(new MethodInvoker(() =>
            {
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

                // 25 × 50 ms gives about 1.25 s for the "Search Complete!" status to be seen
                // before the tabs are swapped.
                for (int i = 0; i < 25; i++)
                {
                    Application.DoEvents();
                    System.Threading.Thread.Sleep(50);
                }

                // The search tab is swapped out and the working tabs are re-added. The order of
                // the Add calls sets the tab order.
                this.tcModel.TabPages.Remove(tpSearch);
                this.tcModel.TabPages.Add(tpTrainingSet);
                this.tcModel.TabPages.Add(tpReferenceValues);
                this.tcModel.TabPages.Add(tpModelSpectra);
                this.tcModel.TabPages.Add(tpDeviceView);

                gridModelSpectra.ClearSelection();
                this.tcModel.SelectTab(tpModelSpectra);

                // This pumps messages so the tab switch completes before the grid is synced.
                for (int i = 0; i < 25; i++)
                {
                    Application.DoEvents();
                    System.Threading.Thread.Sleep(10);
                }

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

                    // Each reference value gets the 0.15 floor and then has its hunt results
                    // applied.
                    ApplyHuntResults(i);
                }

                //calculate default suggested R2s from the hunt results
                currentModel.DefaultSuggestSpectraR2s.Clear();
                currentModel.SelectedSuggestSpectraR2s.Clear();
                for (int i = 0; i < currentModel.huntingResults.Length; i++)
                {
                    double min = 0.0, max = 0.0, diff = 0.0, selected = 0.0;

                    try
                    {
                        // The minimum ignores non-positive R2 values. The suggestion sits 75% of
                        // the way from min to max. For example, with min 0.20 and max 0.80 it is
                        // 0.65.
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
                    // -1 means the user has not yet chosen an R2 for this reference value.
                    currentModel.SelectedSuggestSpectraR2s.Add(-1);
                }
               
                cboHuntingReferenceValues.SelectedIndex = 0;

                // This check depends on the minimum-R2 trackbar still being disabled after the
                // hunt results were applied.
                if (!trkMinimumR2.Enabled)
                {
                    MessageBox.Show("ModelBuilder was unable to find a linear correlation between the spectra and your reference values.", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }

                try
                {
                    // The trackbar works in hundredths, so 0.65 becomes 65. A value outside its
                    // range throws, and the trackbar is left unchanged.
                    trkMinimumR2.Value = (int)((currentModel.DefaultSuggestSpectraR2s[0]) * 100);
                }
                catch { }


                // Row 0 is selected to match the first reference value chosen in the combo box
                // above.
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
                tcModel.Enabled = true;
                picSpectraGraph.Enabled = true;
            }));
            

        }

        private void buildProcessBackgroundWorker_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {

            
            try
            {
                this.Invoke(new MethodInvoker(() =>
                {
                    buildProgress.Value = 0;
                }));

                // The model is built on the worker thread. Any exception from it goes to the catch
                // below, which restores the tabs.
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

                    // Setting SelectedIndex to its current value raises no event, so the handler
                    // is called directly to refresh the charts for the new results.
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
                    
                    // The build tab is swapped for the working tabs plus the analysis tab, added
                    // last and then selected.
                    this.tcModel.TabPages.Remove(tpBuild);
                    Application.DoEvents();
                    this.tcModel.TabPages.Add(tpTrainingSet);
                    this.tcModel.TabPages.Add(tpReferenceValues);
                    this.tcModel.TabPages.Add(tpModelSpectra);
                    this.tcModel.TabPages.Add(tpDeviceView);
                    this.tcModel.TabPages.Add(tpModelAnalysis);
                    this.tcModel.SelectTab(tpModelAnalysis);

                    Application.DoEvents();
                    Application.DoEvents();

                    tcModel.Refresh();

                    Application.DoEvents();
                    Application.DoEvents();

                    // The warning is shown only after the analysis tab is visible, so the user
                    // sees the charts behind it.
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
                // On failure the analysis tab is removed, so no charts are shown for a model that
                // was not built, and the user is returned to the training set.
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
                
                // This message is shown after the UI has been restored, so the form is usable
                // again once it closes.
                MessageBox.Show("Fatal error building model.\n\nError: "+ x.Message, "Model Builder", MessageBoxButtons.OK);
            }

        }

        #endregion
     
        #region SetupRegressionCoefficientsGraph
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

            // One series is built per principal component, but they are added to the chart only
            // when the checkbox is ticked.
            for (int i = 0; i < aPrincipleComponentReCos.Count; i++)
            {
                float thisPC = (float) (i + 1);

                Series thisPCSeries = new Series("PC " + thisPC);
                thisPCSeries.ChartType = SeriesChartType.Line;
                thisPCSeries.MarkerStyle = MarkerStyle.Circle;
                
                // Later PCs get a lower proportion, which is clamped to the range 0 to 0.99. For
                // example, PC 1 gives 1 - 1/12 ≈ 0.917 and an alpha of about 226, while PC 12 and
                // above give 0 and an alpha of 255.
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
            // Points are plotted by index rather than by wavelength, so unevenly spaced
            // wavelengths are drawn evenly spaced. aValues, every PC array and aWavelengths must
            // all be at least this long.
            for (int i = 0; i < aValues.Length; i++)
            {
                for (int pc = 0; pc < PCs.Count; pc++)
                {
                    PCs[pc].Points.AddXY(i, aPrincipleComponentReCos[pc][i]);
                }

                runningTotal.Points.AddXY(i, aValues[i]);
                barPlaceHolder.Points.AddXY(aWavelengths[i], aValues[i]);
                barPlaceHolder.Points.AddXY(i, aValues[i]);
                // Each custom label spans index i to i+1 and shows the wavelength there in place
                // of the numeric index.
                chartRegressionCoefficients.ChartAreas[0].AxisX.CustomLabels.Add((double) i, (double) (i + 1), (aWavelengths[i]).ToString());
            }

            chartRegressionCoefficients.ChartAreas[0].AxisX.Title = "Wavelength";
            chartRegressionCoefficients.ChartAreas[0].AxisY.Title = "Regression Coefficient Value";
            // Running the X axis from -1 to the wavelength count leaves a margin of one index on
            // each side of the data.
            chartRegressionCoefficients.ChartAreas[0].AxisX.Minimum = -1;
            chartRegressionCoefficients.ChartAreas[0].AxisX.Maximum = aWavelengths.Count();
            // The Y axis fits the combined coefficients only, so PC series that go beyond that
            // range are clipped.
            chartRegressionCoefficients.ChartAreas[0].AxisY.Minimum = aValues.Min();
            chartRegressionCoefficients.ChartAreas[0].AxisY.Maximum = aValues.Max();
            chartRegressionCoefficients.ChartAreas[0].AxisX.LabelStyle.Enabled = false;
            chartRegressionCoefficients.ChartAreas[0].AxisX.LabelStyle.Format = "#.## nm";
        }
        #endregion

        #endregion

        private void SetupWavelengthInfluenceGraph(float[] aWavelengths, double[] aValues)
        {
            chartWavelengthInfluence.Series.Clear();
            chartWavelengthInfluence.Titles.Clear();
            chartWavelengthInfluence.ChartAreas[0].AxisX.MajorGrid.Enabled = false;
            chartWavelengthInfluence.ChartAreas[0].AxisX.MinorGrid.Enabled = false;
            chartWavelengthInfluence.ChartAreas[0].AxisY.MajorGrid.Enabled = false;
            chartWavelengthInfluence.ChartAreas[0].AxisY.MinorGrid.Enabled = false;
            chartWavelengthInfluence.Legends[0].Enabled = false;
            chartWavelengthInfluence.ChartAreas[0].AxisY.ScaleView.Zoomable = true;
            // The percent format multiplies by 100, so 0.125 shows as 12.5%.
            chartWavelengthInfluence.ChartAreas[0].AxisY.LabelStyle.Format = "##.##%";
            chartWavelengthInfluence.ChartAreas[0].AxisX.ScaleView.Zoomable = true;
            chartWavelengthInfluence.ChartAreas[0].AxisX.LabelStyle.Format = "##.##";
            Series seriesWavelengthInfluence = new Series("Wavelength Influence");

            seriesWavelengthInfluence.ChartType = SeriesChartType.Column;
            seriesWavelengthInfluence.Color = Color.FromArgb(255, Color.Blue);
            seriesWavelengthInfluence.MarkerStyle = MarkerStyle.None;
            seriesWavelengthInfluence.MarkerSize = 2;
            seriesWavelengthInfluence.BorderWidth = 2;
            seriesWavelengthInfluence.MarkerColor = Color.Blue;

            chartWavelengthInfluence.Series.Add(seriesWavelengthInfluence);
            
            chartWavelengthInfluence.ChartAreas[0].AxisX.CustomLabels.Clear();

            // Points use the index, not the wavelength, as X, so columns are evenly spaced. Each
            // custom label spans i..i+1 and names its column, so aWavelengths must be at least as
            // long as aValues.
            for (int i = 0; i < aValues.Length; i++)
            {
                seriesWavelengthInfluence.Points.AddXY(i, aValues[i]);
                // The colour scales against the largest value, for example 0.3 with a maximum of
                // 0.6 gives 0.5.
                seriesWavelengthInfluence.Points[seriesWavelengthInfluence.Points.Count - 1].Color = getColorForBrightness((float)(aValues[i] / aValues.Max()));

                chartWavelengthInfluence.ChartAreas[0].AxisX.CustomLabels.Add(i, i + 1, aWavelengths[i].ToString("##"));
            }
            chartWavelengthInfluence.ChartAreas[0].AxisX.Title = "Wavelength";
            chartWavelengthInfluence.ChartAreas[0].AxisY.Title = "Regression Coefficient * (Spectra Avg / Standard Deviation)";
            // Running from -1 to the count leaves half a slot of room beside the first and last
            // column.
            chartWavelengthInfluence.ChartAreas[0].AxisX.Minimum = -1;
            chartWavelengthInfluence.ChartAreas[0].AxisX.Maximum = aWavelengths.Count();
            // Min() and Max() throw on an empty array, so aValues must hold at least one value.
            chartWavelengthInfluence.ChartAreas[0].AxisY.Minimum = aValues.Min();
            chartWavelengthInfluence.ChartAreas[0].AxisY.Maximum = aValues.Max();
            chartWavelengthInfluence.ChartAreas[0].AxisX.LabelStyle.Enabled = false;

            chartWavelengthInfluence.ChartAreas[0].AxisX.LabelStyle.Format = "#.## nm";
        }

        private void SetupPredictionErrorGraph(float[] aPredictionValues, float[] aCVPredictionValues, float[] aReferenceValues)
        {
            PredictionErrorGraphPredictionValues = aPredictionValues;
            PredictionErrorGraphCVPredictionValues = aCVPredictionValues;
            PredictionErrorGraphReferenceValues = aReferenceValues;

            //set up the prediction error graph.
            chartPredictionError.Series.Clear();
            chartPredictionError.ChartAreas[0].AxisX.MajorGrid.Enabled = false;
            chartPredictionError.ChartAreas[0].AxisX.MinorGrid.Enabled = false;
            chartPredictionError.ChartAreas[0].AxisY.MajorGrid.Enabled = false;
            chartPredictionError.ChartAreas[0].AxisY.MinorGrid.Enabled = false;
            Series seriesPrediction = new Series("Full Training Set Prediction");
            Series seriesCVPrediction = new Series("Cross Validation Predicton");
            Series seriesPerfectPrediction = new Series("Perfect Prediction");
            Series seriesReferenceValues = new Series("Reference Value");

            chartPredictionError.Titles.Clear();
            chartPredictionError.ChartAreas[0].AxisX.Title = "Reference Values";
            chartPredictionError.ChartAreas[0].AxisY.Title = "Predicted Values";
            seriesReferenceValues.IsVisibleInLegend = true;
            seriesPerfectPrediction.IsVisibleInLegend = true;
            seriesPrediction.ChartType = SeriesChartType.Point;
            seriesPrediction.Color = Color.FromArgb(196, Color.Blue);
            seriesPrediction.MarkerStyle = MarkerStyle.Circle;
            chartPredictionError.ChartAreas[0].AxisY.ScaleView.Zoomable = true;
            chartPredictionError.ChartAreas[0].AxisY.LabelStyle.Format = "##.##";
            chartPredictionError.ChartAreas[0].AxisX.ScaleView.Zoomable = true;
            chartPredictionError.ChartAreas[0].AxisX.LabelStyle.Format = "##.##";

            seriesCVPrediction.ChartType = SeriesChartType.Point;
            seriesCVPrediction.MarkerStyle = MarkerStyle.Circle;
            seriesCVPrediction.Color = Color.FromArgb(196, Color.Red);
            seriesPerfectPrediction.ChartType = SeriesChartType.Line;
            seriesPerfectPrediction.Color = Color.Gray;
            seriesReferenceValues.ChartType = SeriesChartType.Point;
            seriesReferenceValues.MarkerStyle = MarkerStyle.Circle;
            seriesReferenceValues.Color = Color.FromArgb(128, Color.Black);
            // aCVPredictionValues and aReferenceValues are indexed by this loop, so each must be
            // at least as long as aPredictionValues.
            for (int i = 0; i < aPredictionValues.Length; i++)
            {
                seriesPrediction.Points.AddXY(aReferenceValues[i], aPredictionValues[i]);
                seriesCVPrediction.Points.AddXY(aReferenceValues[i], aCVPredictionValues[i]);
                // Reference points are plotted against themselves, so each one lies on the perfect
                // prediction line at its own reference value.
                seriesReferenceValues.Points.AddXY(aReferenceValues[i], aReferenceValues[i]);
            }

            // Plot Perfect Prediction Line
            seriesPerfectPrediction.Points.AddXY(aReferenceValues.Min(), aReferenceValues.Min());
            seriesPerfectPrediction.Points.AddXY(aReferenceValues.Max(), aReferenceValues.Max());

            // Series are drawn in add order, so the perfect prediction line is added first and
            // stays underneath the points.
            chartPredictionError.Series.Add(seriesPerfectPrediction);
            chartPredictionError.Series.Add(seriesPrediction);
            chartPredictionError.Series.Add(seriesCVPrediction);
            chartPredictionError.Series.Add(seriesReferenceValues);
    
            //setup the graph axies, with a 10% margin on either side, also for negative values.
            chartPredictionError.ChartAreas[0].AxisX.Minimum = aReferenceValues.Min() - Math.Abs(aReferenceValues.Min()) * 0.1;
            // A zero minimum reference gives 0, so the axis is pushed to -1 and the
            // offset of 1 starts the interval labels back at 0.
            if (chartPredictionError.ChartAreas[0].AxisX.Minimum == 0)
            {
                chartPredictionError.ChartAreas[0].AxisX.Minimum = -1;
                chartPredictionError.ChartAreas[0].AxisX.IntervalOffset = 1;
            }
            chartPredictionError.ChartAreas[0].AxisX.Maximum = aReferenceValues.Max() + Math.Abs(aReferenceValues.Max()) * 0.1;
            // The Y range covers all three value sets so that no prediction falls outside the
            // plot, with a 1% margin on either side, also for negative values.
            double yMinimum = Math.Min(Math.Min(aPredictionValues.Min(), aCVPredictionValues.Min()), aReferenceValues.Min());
            double yMaximum = Math.Max(Math.Max(aPredictionValues.Max(), aCVPredictionValues.Max()), aReferenceValues.Max());
            chartPredictionError.ChartAreas[0].AxisY.Minimum = yMinimum - Math.Abs(yMinimum) * 0.01;
            chartPredictionError.ChartAreas[0].AxisY.Maximum = yMaximum + Math.Abs(yMaximum) * 0.01;
        }

        private void SetupRootMeanSquareErrorGraph(float[] aRMSEC_PCs, float[] aRMSECV_PCs, int aSelectedPC, float[] aCVPRESS, float[] aPRESS)
        {
            //set up the RMSE charts
            chartRMSE.Series.Clear();
            chartRMSE.ChartAreas[0].AxisX.MajorGrid.Enabled = false;
            chartRMSE.ChartAreas[0].AxisX.MinorGrid.Enabled = false;
            chartRMSE.ChartAreas[0].AxisY.MajorGrid.Enabled = false;
            chartRMSE.ChartAreas[0].AxisY.MinorGrid.Enabled = false;
            chartRMSE.Legends[0].HeaderSeparator = LegendSeparatorStyle.DoubleLine;

            Series seriesRMSEC_PCS = new Series("RMSEC");
            Series seriesRMSECV_PCS = new Series("RMSECV");
            Series seriesSelectedPC = new Series("User Selection");

            seriesRMSEC_PCS.ChartType = SeriesChartType.Line;
            seriesRMSEC_PCS.Color = Color.FromArgb(196, Color.Blue);
            chartRMSE.ChartAreas[0].AxisY.ScaleView.Zoomable = true;
            chartRMSE.ChartAreas[0].AxisY.LabelStyle.Format = "##.##";
            chartRMSE.ChartAreas[0].AxisX.ScaleView.Zoomable = true;
            chartRMSE.ChartAreas[0].AxisX.LabelStyle.Format = "##.##";

            seriesRMSECV_PCS.ChartType = SeriesChartType.Line;
            seriesRMSECV_PCS.Color = Color.FromArgb(196, Color.Red);

            //Add data points
            for (int i = 0; i < aRMSEC_PCs.Length; i++)
            {
                // X starts at 1 because index i holds the error for i + 1 components. aRMSECV_PCs
                // must be at least as long as aRMSEC_PCs.
                seriesRMSEC_PCS.Points.AddXY(i + 1, aRMSEC_PCs[i]);
                seriesRMSECV_PCS.Points.AddXY(i + 1, aRMSECV_PCs[i]);
                // Each band sits at 1.2 times the largest error, which is also the Y axis maximum,
                // so every column of this default column series fills the full plot height behind
                // the lines.
                seriesSelectedPC.Points.AddXY(i + 1, Math.Max(aRMSECV_PCs.Max(), aRMSEC_PCs.Max()) * 1.2);
            }

            //setup the scale
            chartRMSE.ChartAreas[0].AxisX.Minimum = 0;
            // One spare unit on each side keeps the first and last component clear of the axis
            // edges.
            chartRMSE.ChartAreas[0].AxisX.Maximum = aRMSEC_PCs.Length + 1;
            chartRMSE.ChartAreas[0].AxisX.IntervalOffset = 1.0f;
            // The 0.8 and 1.2 factors leave room below and above the error curves.
            chartRMSE.ChartAreas[0].AxisY.Minimum = Math.Min(aRMSECV_PCs.Min(), aRMSEC_PCs.Min()) * 0.8;
            chartRMSE.ChartAreas[0].AxisY.Maximum = Math.Max(aRMSECV_PCs.Max(), aRMSEC_PCs.Max()) * 1.2;

            chartRMSE.ChartAreas[0].AxisX.Title = "Principle Components";
            chartRMSE.ChartAreas[0].AxisY.Title = "Root Mean Square Error";

            // Add order fixes the indices used below: Series[0] is the selection band, [1] is
            // RMSEC and [2] is RMSECV. Adding the band first also draws it behind both lines.
            chartRMSE.Series.Add(seriesSelectedPC);
            chartRMSE.Series.Add(seriesRMSEC_PCS);
            chartRMSE.Series.Add(seriesRMSECV_PCS);

            // This series colour is overridden point by point below, where only the selected
            // component keeps a visible alpha.
            chartRMSE.Series[0].Color = Color.FromArgb(128, SystemColors.Highlight);

            for (int i = 0; i < aRMSEC_PCs.Length; i++)
            {
                chartRMSE.Series[1].Points[i].MarkerStyle = MarkerStyle.Circle;
                chartRMSE.Series[2].Points[i].MarkerStyle = MarkerStyle.Circle;
               
                // aSelectedPC is 1-based like the X values. A value outside 1..aRMSEC_PCs.Length
                // leaves every band transparent, so nothing is highlighted.
                if (i == aSelectedPC - 1)
                {
                    chartRMSE.Series[1].Points[i].MarkerSize = 10;
                    chartRMSE.Series[2].Points[i].MarkerSize = 10;
                    chartRMSE.Series[0].Points[i].Color = Color.FromArgb(128, SystemColors.Highlight);
                    // Only the selected component gets value labels, shown to two decimals in each
                    // line's own colour.
                    chartRMSE.Series[1].Points[i].Label = chartRMSE.Series[1].Points[i].YValues[0].ToString("F2");
                    chartRMSE.Series[1].Points[i].Font = new Font(chartRMSE.Series[1].Points[i].Font.FontFamily, 8, FontStyle.Bold);
                    chartRMSE.Series[1].Points[i].LabelForeColor = chartRMSE.Series[1].Color;
                    chartRMSE.Series[2].Points[i].Label = chartRMSE.Series[2].Points[i].YValues[0].ToString("F2");
                    chartRMSE.Series[2].Points[i].Font = new Font(chartRMSE.Series[2].Points[i].Font.FontFamily, 8, FontStyle.Bold);
                    chartRMSE.Series[2].Points[i].LabelForeColor = chartRMSE.Series[2].Color;
                    chartRMSE.Series[0].Points[i].LabelForeColor = Color.Black;

                }
                else
                {

                    // Alpha 0 hides this band, so only the selected component shows a highlighted
                    // column.
                    chartRMSE.Series[0].Points[i].Color = Color.FromArgb(0, SystemColors.Highlight);
                    chartRMSE.Series[1].Points[i].MarkerSize = 5;
                    chartRMSE.Series[2].Points[i].MarkerSize = 5;
                }
            }
        }

        /// <summary>
        /// Charts R² of fit and of cross-validation for 1 to aRMSEC_PCs.Length components. The
        /// results for the selected reference value must hold at least that many entries, and
        /// aSelectedPC is 1-based.
        /// </summary>
        private void SetupModelLinearityGraph(float[] aRMSEC_PCs, float[] aRMSECV_PCs, int aSelectedPC, float[] aCVPRESS,
            float[] aPRESS)
        {
            chartModelLinearity.Series.Clear();
            chartModelLinearity.ChartAreas[0].AxisX.MajorGrid.Enabled = false;
            chartModelLinearity.ChartAreas[0].AxisX.MinorGrid.Enabled = false;
            chartModelLinearity.ChartAreas[0].AxisY.MajorGrid.Enabled = false;
            chartModelLinearity.ChartAreas[0].AxisY.MinorGrid.Enabled = false;
            chartModelLinearity.Legends[0].HeaderSeparator = LegendSeparatorStyle.DoubleLine;
            var userSelection = new Series("User Selection");

            var rmsecSeries = new Series("Prediction R²");
            var rmsecvSeries = new Series("Cross Validation R²");
            rmsecSeries.ChartType = SeriesChartType.Line;
            rmsecSeries.Color = Color.FromArgb(196, Color.Blue);
            rmsecvSeries.ChartType = SeriesChartType.Line;
            rmsecvSeries.Color = Color.FromArgb(196, Color.Red);

            chartModelLinearity.ChartAreas[0].AxisY.ScaleView.Zoomable = true;
            chartModelLinearity.ChartAreas[0].AxisY.LabelStyle.Format = "##.##";
            chartModelLinearity.ChartAreas[0].AxisX.ScaleView.Zoomable = true;
            chartModelLinearity.ChartAreas[0].AxisX.LabelStyle.Format = "##.##";
            for (var index = 0; index < aRMSEC_PCs.Length; index++)
            {
                // The selection column fills the fixed 0..1 axis.
                userSelection.Points.AddXY(index + 1, 1);

                // R² is clamped to 0.01..0.99 so every point stays inside the fixed 0..1 axis. For
                // example, 1.0 plots as 0.99 and a negative cross-validation R² plots as 0.01.
                rmsecSeries.Points.AddXY(index + 1, Math.Max(Math.Min(results[cboAnalysisReferenceValues.SelectedIndex][index].GoodnessOfFit, 0.99), 0.01));
                rmsecvSeries.Points.AddXY(index + 1, Math.Max(Math.Min(results[cboAnalysisReferenceValues.SelectedIndex][index].CVGoodnessOfFit, 0.99), 0.01));
            }
            // The axis runs from 0.5 to N + 0.5 so the first and last columns sit fully inside it.
            // For example, 5 components give 0.5..5.5.
            chartModelLinearity.ChartAreas[0].AxisX.Minimum = 0.5;
            chartModelLinearity.ChartAreas[0].AxisX.Maximum = aRMSEC_PCs.Length + 0.5;
            chartModelLinearity.ChartAreas[0].AxisX.IntervalOffset = 0.5;
            chartModelLinearity.ChartAreas[0].AxisY.Minimum = 0;
            chartModelLinearity.ChartAreas[0].AxisY.Maximum = 1;
            chartModelLinearity.ChartAreas[0].AxisX.Title = "Principle Components";
            chartModelLinearity.ChartAreas[0].AxisY.Title = "Model Linearity";

            chartModelLinearity.Series.Add(userSelection);
            chartModelLinearity.Series.Add(rmsecSeries);
            chartModelLinearity.Series.Add(rmsecvSeries);
            // Series[0], [1] and [2] refer to userSelection, prediction and cross validation only
            // because of the order of the Add calls above.
            chartModelLinearity.Series[0].Color = Color.FromArgb(128, SystemColors.Highlight);

            for (var index = 0; index < aRMSEC_PCs.Length; index++)
            {
                chartModelLinearity.Series[1].Points[index].MarkerStyle = MarkerStyle.Circle;
                chartModelLinearity.Series[2].Points[index].MarkerStyle = MarkerStyle.Circle;
                // The index is 0-based and aSelectedPC is 1-based.
                if (index == (aSelectedPC - 1))
                {
                    chartModelLinearity.Series[1].Points[index].MarkerSize = 10;
                    chartModelLinearity.Series[2].Points[index].MarkerSize = 10;
                    chartModelLinearity.Series[0].Points[index].Color = Color.FromArgb(128, SystemColors.Highlight);
                    // The label uses the same clamp as the plotted point, so the text matches the
                    // marker.
                    chartModelLinearity.Series[1].Points[index].Label = Math.Max(Math.Min(results[cboAnalysisReferenceValues.SelectedIndex][index].GoodnessOfFit, 0.99), 0.01).ToString("F2");
                    chartModelLinearity.Series[1].Points[index].Font = new Font(
                        chartModelLinearity.Series[1].Points[index].Font.FontFamily, 8, FontStyle.Bold);
                    chartModelLinearity.Series[1].Points[index].LabelForeColor = chartModelLinearity.Series[1].Color;

                    chartModelLinearity.Series[2].Points[index].Label = Math.Max(Math.Min(results[cboAnalysisReferenceValues.SelectedIndex][index].CVGoodnessOfFit, 0.99), 0.01).ToString("F2");
                    chartModelLinearity.Series[2].Points[index].Font = new Font(
                        chartModelLinearity.Series[2].Points[index].Font.FontFamily, 8, FontStyle.Bold);
                    chartModelLinearity.Series[2].Points[index].LabelForeColor = chartModelLinearity.Series[2].Color;


                    chartModelLinearity.Series[0].Points[index].LabelForeColor = Color.Black;
                }
                else
                {
                    // Alpha 0 hides the selection column for every component except the chosen
                    // one.
                    chartModelLinearity.Series[0].Points[index].Color = Color.FromArgb(0, SystemColors.Highlight);
                    chartModelLinearity.Series[1].Points[index].MarkerSize = 5;
                    chartModelLinearity.Series[2].Points[index].MarkerSize = 5;
                }
            }
        }


        /// <summary>
        /// Charts the spread of reference values divided by the standard error for each component
        /// count, for both prediction and cross validation.
        /// </summary>
        private void SetupRPDGraph(float[] aRMSEC_PCs, float[] aRMSECV_PCs, int aSelectedPC, float[] aCVPRESS,
            float[] aPRESS)
        {
            chartRPD.Series.Clear();
            chartRPD.ChartAreas[0].AxisX.MajorGrid.Enabled = false;
            chartRPD.ChartAreas[0].AxisX.MinorGrid.Enabled = false;
            chartRPD.ChartAreas[0].AxisY.MajorGrid.Enabled = false;
            chartRPD.ChartAreas[0].AxisY.MinorGrid.Enabled = false;
            chartRPD.Legends[0].HeaderSeparator = LegendSeparatorStyle.DoubleLine;
            var userSelection = new Series("User Selection");

            var rmsecSeries = new Series("Prediction");
            var rmsecvSeries = new Series("Cross Validation");
            rmsecSeries.ChartType = SeriesChartType.Line;
            rmsecSeries.Color = Color.FromArgb(196, Color.Blue);
            rmsecvSeries.ChartType = SeriesChartType.Line;
            rmsecvSeries.Color = Color.FromArgb(196, Color.Red);

            chartRPD.ChartAreas[0].AxisY.ScaleView.Zoomable = true;
            chartRPD.ChartAreas[0].AxisY.LabelStyle.Format = "##.##";
            chartRPD.ChartAreas[0].AxisX.ScaleView.Zoomable = true;
            chartRPD.ChartAreas[0].AxisX.LabelStyle.Format = "##.##";
            // The numerator comes from the selected component's reference values and is the same
            // for every point.
            var sTRefValues = MathUtils.StandardDeviation(results[cboAnalysisReferenceValues.SelectedIndex][aSelectedPC - 1].ReferenceValues.ToArray());
            float maxRPD = 0;

            for (var index = 0; index < aRMSEC_PCs.Length; index++)
            {
                // The error is kept at 0.001 or more, so a zero error cannot divide by zero. For
                // example, SD 2.0 and SE 0.5 give 4.0, while SE 0 gives 2000.
                rmsecSeries.Points.AddXY(index + 1, sTRefValues/Math.Max((double) results[cboAnalysisReferenceValues.SelectedIndex][index].StandardError, 0.001));
                if (rmsecSeries.Points[index].YValues[0] > maxRPD)
                    maxRPD = (float) rmsecSeries.Points[index].YValues[0];
                rmsecvSeries.Points.AddXY(index + 1, sTRefValues / Math.Max((double) results[cboAnalysisReferenceValues.SelectedIndex][index].CVStandardError, 0.001));
                if (rmsecvSeries.Points[index].YValues[0] > maxRPD)
                    maxRPD = (float)rmsecvSeries.Points[index].YValues[0];
            }

            // This must run after the loop above, because the column height needs the final
            // maxRPD.
            for (var index = 0; index < aRMSEC_PCs.Length; index++)
            {
                //Adds user specified index marker
                userSelection.Points.AddXY(index + 1, maxRPD*1.1);
            }

            chartRPD.ChartAreas[0].AxisX.Minimum = 0.5;
            chartRPD.ChartAreas[0].AxisX.Maximum = aRMSEC_PCs.Length + 0.5;
            chartRPD.ChartAreas[0].AxisX.IntervalOffset = 0.5;
            chartRPD.ChartAreas[0].AxisY.Minimum = 0;
            // The axis top matches the selection column height, leaving 10% headroom above the
            // highest ratio.
            chartRPD.ChartAreas[0].AxisY.Maximum = maxRPD*1.1;
            chartRPD.ChartAreas[0].AxisX.Title = "Principle Components";
            chartRPD.ChartAreas[0].AxisY.Title = "Error/Deviation Ratio";
            chartRPD.Series.Add(userSelection);
            chartRPD.Series.Add(rmsecSeries);
            chartRPD.Series.Add(rmsecvSeries);
            chartRPD.Series[0].Color = Color.FromArgb(128, SystemColors.Highlight);
            for (var index = 0; index < aRMSEC_PCs.Length; index++)
            {
                chartRPD.Series[1].Points[index].MarkerStyle = MarkerStyle.Circle;
                chartRPD.Series[2].Points[index].MarkerStyle = MarkerStyle.Circle;
                if (index == (aSelectedPC - 1))
                {
                    chartRPD.Series[1].Points[index].MarkerSize = 10;
                    chartRPD.Series[2].Points[index].MarkerSize = 10;
                    chartRPD.Series[0].Points[index].Color = Color.FromArgb(128, SystemColors.Highlight);
                    // The label shows the plotted ratio rather than a recomputed one.
                    chartRPD.Series[1].Points[index].Label = chartRPD.Series[1].Points[index].YValues[0].ToString("F2");
                    chartRPD.Series[1].Points[index].Font = new Font(
                        chartRPD.Series[1].Points[index].Font.FontFamily, 8, FontStyle.Bold);
                    chartRPD.Series[1].Points[index].LabelForeColor = chartRPD.Series[1].Color;

                    chartRPD.Series[2].Points[index].Label = chartRPD.Series[2].Points[index].YValues[0].ToString("F2");
                    chartRPD.Series[2].Points[index].Font = new Font(
                        chartRPD.Series[2].Points[index].Font.FontFamily, 8, FontStyle.Bold);
                    chartRPD.Series[2].Points[index].LabelForeColor = chartRPD.Series[2].Color;


                    chartRPD.Series[0].Points[index].LabelForeColor = Color.Black;
                }
                else
                {
                    chartRPD.Series[0].Points[index].Color = Color.FromArgb(0, SystemColors.Highlight);
                    chartRPD.Series[1].Points[index].MarkerSize = 5;
                    chartRPD.Series[2].Points[index].MarkerSize = 5;
                }
            }
        }


        /// <summary>
        /// Redraws with the component count last passed to the other overload.
        /// </summary>
        private void SetupScoresGraph(float[] aRMSEC_PCs, float[] aRMSECV_PCs, float[] aCVPRESS, float[] aPRESS)
        {
            SetupScoresGraph(aRMSEC_PCs, aRMSECV_PCs, lastSelectedPCForScoresGraph, aCVPRESS, aPRESS);
        }

        private void SetupScoresGraph(float[] aRMSEC_PCs, float[] aRMSECV_PCs, int aSelectedPC, float[] aCVPRESS,
            float[] aPRESS)
        {
            lastSelectedPCForScoresGraph = aSelectedPC;
            // The flag stays set for the whole rebuild, including the list refill below that
            // changes SelectedIndex. It is cleared only at the end.
            updatingScoresPlot = true;
            chartScores.Titles.Clear();
            chartScores.Series.Clear();
            chartScores.ChartAreas[0].AxisX.MajorGrid.Enabled = false;
            chartScores.ChartAreas[0].AxisX.MinorGrid.Enabled = false;
            chartScores.ChartAreas[0].AxisY.MajorGrid.Enabled = false;
            chartScores.ChartAreas[0].AxisY.MinorGrid.Enabled = false;
            chartScores.Annotations.Clear();

            // The selections are read before the lists are cleared, because clearing resets them
            // to -1.
            var PC1 = lstPC1.SelectedIndex;
            var PC2 = lstPC2.SelectedIndex;
            if (PC1 == -1) PC1 = 0;
            if (PC2 == -1)
            {
                if (lstPC2.Items.Count > 1) PC2 = 1;
                else PC2 = 0;
            }
            // Both axes on the same component fall back to components 1 and 2. If only one
            // component exists, the range check below returns PC2 to 0.
            if (PC2 == 0 && PC1 == 0)
            {
                PC1 = 0;
                PC2 = 1;
            }
            lstPC1.Items.Clear();
            lstPC2.Items.Clear();
            // The lists show 1-based component numbers, and SelectedIndex is the 0-based column
            // into Scores.
            for (var pc = 0; pc < aSelectedPC; pc++)
            {
                lstPC1.Items.Add(pc + 1);
                lstPC2.Items.Add(pc + 1);
            }
            // A selection beyond the new component count drops to the first item. For example, 4
            // falls back to 0 when only 3 components remain.
            lstPC1.SelectedIndex = PC1 >= lstPC1.Items.Count ? 0 : PC1;
            lstPC2.SelectedIndex = PC2 >= lstPC2.Items.Count ? 0 : PC2;
            var scoresSeries = new Series("Specimen Scores for Principle Components " + (lstPC1.SelectedIndex + 1) + " and " + (lstPC2.SelectedIndex + 1) + " (color denotes reference value, size of marker denotes error)");
            var meanScoresSeries = new Series("");
            var meanScoresSeries2 = new Series("");
            meanScoresSeries.IsVisibleInLegend = false;
            meanScoresSeries2.IsVisibleInLegend = false;
            scoresSeries.ChartType = SeriesChartType.Point;
            scoresSeries.Color = Color.FromArgb(196, Color.Blue);
            meanScoresSeries.ChartType = SeriesChartType.Line;
            meanScoresSeries.Color = Color.FromArgb(196, Color.Black);
            meanScoresSeries2.ChartType = SeriesChartType.Line;
            meanScoresSeries2.Color = Color.FromArgb(196, Color.Black);

            chartScores.ChartAreas[0].AxisY.ScaleView.Zoomable = true;
            var dScores = new List<double>();
            var dScores2 = new List<double>();
            var residuals = new List<double>();
            var yvalues = new List<double>();
            for (var index = 0; index < results[cboAnalysisReferenceValues.SelectedIndex][aSelectedPC - 1].ReferenceValues.Length; index++)
            {
                // This is the relative cross-validation error |ref - pred| / ref. For example, ref
                // 10 and pred 9 give 0.1. A zero reference value yields infinity or NaN.
                residuals.Add(Math.Abs((results[cboAnalysisReferenceValues.SelectedIndex][aSelectedPC - 1].ReferenceValues[index] - results[cboAnalysisReferenceValues.SelectedIndex][aSelectedPC - 1].CVPredictedValues[index]) / results[cboAnalysisReferenceValues.SelectedIndex][aSelectedPC - 1].ReferenceValues[index]));
                yvalues.Add(results[cboAnalysisReferenceValues.SelectedIndex][aSelectedPC - 1].ReferenceValues[index]);
            }
            for (var index = 0; index < results[cboAnalysisReferenceValues.SelectedIndex][aSelectedPC - 1].ReferenceValues.Length; index++)
            {
                dScores.Add(results[cboAnalysisReferenceValues.SelectedIndex][aSelectedPC - 1].Scores[index, (int) lstPC1.SelectedIndex]);
                dScores2.Add(results[cboAnalysisReferenceValues.SelectedIndex][aSelectedPC - 1].Scores[index, (int) lstPC2.SelectedIndex]);
            }
            for (var valueIndex = 0;
                valueIndex < results[cboAnalysisReferenceValues.SelectedIndex][aSelectedPC - 1].ReferenceValues.Length;
                valueIndex++)
            {
                // Min-max scaling maps errors onto 0..1. For example, 0.05, 0.1 and 0.25 become 0,
                // 0.25 and 1.
                var maxError =
                    (residuals[valueIndex] -
                     residuals.Min()) / (residuals.Max() - residuals.Min());
                // NaN arises when every residual is equal, since the denominator is zero. Such
                // specimens are treated as error 0.
                if (double.IsInfinity(maxError) || double.IsNaN(maxError) || double.IsPositiveInfinity(maxError) ||
                    double.IsNegativeInfinity(maxError))
                    maxError = 0;
                // The slider value is a percentage. Because the comparison is strict, a specimen
                // exactly at the threshold is not drawn. For example, at 50 a scaled error of 0.5
                // is hidden.
                if (maxError < ( (double) trkMaxError.Value/100)) //if the specimens error is lower than the max error setting
                {
                    scoresSeries.Points.AddXY(dScores[valueIndex], dScores2[valueIndex]);
                    // The size is 80 times the scaled error with a floor of 3. For example, 0.25
                    // gives 20 and 0.02 gives 3.
                    scoresSeries.Points[scoresSeries.Points.Count - 1].MarkerSize =
                        (int) Math.Max(3, 80 * maxError);

                    // maxError is reused here as the reference value scaled to 0..1 for colour:
                    // the lowest reference gives 0 and the highest gives 1.
                    maxError = (yvalues[valueIndex] -
                     yvalues.Min()) / (yvalues.Max() - yvalues.Min());
                    if (double.IsInfinity(maxError) || double.IsNaN(maxError) ||
                        double.IsPositiveInfinity(maxError) ||
                        double.IsNegativeInfinity(maxError))
                        maxError = 0;
                    // Only the RGB of the returned colour is kept, and alpha is fixed at 200.
                    Color tmpColor = getColorForBrightness3((float) maxError);
                    scoresSeries.Points[scoresSeries.Points.Count - 1].MarkerColor =
                        Color.FromArgb(200, (int) tmpColor.R, (int) tmpColor.G, (int) tmpColor.B);
                }
            }
            // The range is taken from every specimen, including those filtered out above, so
            // moving the error slider does not rescale the axes.
            double minX = MathUtils.Min(dScores.ToArray());
            double maxX = MathUtils.Max(dScores.ToArray());
            double minY = MathUtils.Min(dScores2.ToArray());
            double maxY = MathUtils.Max(dScores2.ToArray());
            chartScores.ChartAreas[0].AxisX.Minimum = minX;
            chartScores.ChartAreas[0].AxisX.Maximum = maxX;
            chartScores.ChartAreas[0].AxisY.Minimum = minY;
            chartScores.ChartAreas[0].AxisY.Maximum = maxY;
            chartScores.ChartAreas[0].AxisY.LabelStyle.Format = "G4";
            chartScores.ChartAreas[0].AxisX.LabelStyle.Format = "G4";
            chartScores.Series.Add(scoresSeries);
            updatingScoresPlot = false;
        }

        /// <summary>
        /// Event handler for when the mouse is pressed across any of the NIPALS
        /// created charts.  Gets a reference to which chart was pressed first.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void chartPCGraphsCommon_MouseDown(object sender, MouseEventArgs e)
        {
            ((Chart)sender).Focus();

            HitTestResult result = ((Chart)sender).HitTest(e.X, e.Y, ChartElementType.DataPoint);
            HitTestResult result2 = ((Chart)sender).HitTest(e.X, e.Y);

            if ((result2 != null) && (result2.PointIndex != -1))
            {
                // The X value of a point is its 1-based PC number, so point index i stands for PC
                // i + 1. This is why the loop below compares against userSelectedPC - 1.
                int userSelectedPC = (int)((Chart)sender).Series[0].Points[result2.PointIndex].XValue;

                // The count comes from Series[0], but Series[1] and Series[2] are indexed the same
                // way, so all three series must hold the same number of points.
                for (int i = 0; i < ((Chart)sender).Series[0].Points.Count(); i++)
                {
                    ((Chart)sender).Series[1].Points[i].MarkerStyle = MarkerStyle.Circle;
                    ((Chart)sender).Series[2].Points[i].MarkerStyle = MarkerStyle.Circle;

                    // Series[0] points act as a highlight band. The chosen PC gets alpha 128, and
                    // every other point gets alpha 0, which makes it fully transparent.
                    if (i == userSelectedPC - 1)
                    {
                        ((Chart)sender).Series[1].Points[i].MarkerSize = 10;
                        ((Chart)sender).Series[2].Points[i].MarkerSize = 10;
                        ((Chart)sender).Series[0].Points[i].Color = Color.FromArgb(128, SystemColors.Highlight);
                    }
                    else
                    {
                        ((Chart)sender).Series[0].Points[i].Color = Color.FromArgb(0, SystemColors.Highlight);
                        ((Chart)sender).Series[1].Points[i].MarkerSize = 5;
                        ((Chart)sender).Series[2].Points[i].MarkerSize = 5;
                    }
                }

                // The pick is stored per reference value, so each entry in
                // cboAnalysisReferenceValues keeps its own chosen PC. A value of -1 means no pick
                // has been made.
                this.userSelectedPCs[cboAnalysisReferenceValues.SelectedIndex] = userSelectedPC;

                this.Cursor = Cursors.WaitCursor;
                this.Cursor = Cursors.Default;
            }
        }
        /// <summary>
        /// Event handler for when the mouse is moved across any of the NIPALS
        /// created charts.  Displays data point information for the closes PC.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void chartPCGraphsCommon_MouseMove(object sender, MouseEventArgs e)
        {
            HitTestResult result = ((Chart)sender).HitTest(e.X, e.Y, ChartElementType.DataPoint);
            HitTestResult result2 = ((Chart)sender).HitTest(e.X, e.Y);
            int best = -1;

            // Entry i - 1 of the result list must describe PC i. If several entries are flagged
            // IsBest, the last one wins.
            for (int i = 1; i <= results[cboAnalysisReferenceValues.SelectedIndex].Max(x => x.PrincipleComponents); i++)
            {
                if (results[cboAnalysisReferenceValues.SelectedIndex][i - 1].IsBest)
                {
                    best = i;
                }
            }

            // A PC the user picked overrides the computed best one.
            if (this.userSelectedPCs[cboAnalysisReferenceValues.SelectedIndex] != -1)
            {
                best = this.userSelectedPCs[cboAnalysisReferenceValues.SelectedIndex];
            }

            // The pointer is over a chart element that has a point index.
            if ((result2 != null) && (result2.PointIndex != -1) && (result2.ChartElementType != ChartElementType.Nothing))
            {
                ((Chart)sender).Series[0].SmartLabelStyle.IsMarkerOverlappingAllowed = true;
                ((Chart)sender).Series[1].SmartLabelStyle.IsMarkerOverlappingAllowed = false;
                ((Chart)sender).Series[2].SmartLabelStyle.IsMarkerOverlappingAllowed = false;

                for (int i = 0; i < ((Chart)sender).Series[2].Points.Count(); i++)
                {
                    // This branch compares against the stored pick only, not against best. While
                    // the stored pick is -1, no index matches here.
                    if (i == this.userSelectedPCs[cboAnalysisReferenceValues.SelectedIndex] - 1)
                    {
                        ((Chart)sender).Series[1].Points[i].MarkerSize = 10;
                        ((Chart)sender).Series[2].Points[i].MarkerSize = 10;
                        ((Chart)sender).Series[1].Points[i].Label = ((Chart)sender).Series[1].Points[i].YValues[0].ToString("F2");
                        ((Chart)sender).Series[1].Points[i].Font = new Font(((Chart)sender).Series[1].Points[i].Font.FontFamily, 8, FontStyle.Bold);
                        ((Chart)sender).Series[1].Points[i].LabelForeColor = ((Chart)sender).Series[1].Color;
                        ((Chart)sender).Series[2].Points[i].Label = ((Chart)sender).Series[2].Points[i].YValues[0].ToString("F2");
                        ((Chart)sender).Series[2].Points[i].Font = new Font(((Chart)sender).Series[2].Points[i].Font.FontFamily, 8, FontStyle.Bold);
                        ((Chart)sender).Series[2].Points[i].LabelForeColor = ((Chart)sender).Series[2].Color;
                        ((Chart)sender).Series[0].Points[i].Label = "";
                        ((Chart)sender).Series[0].Points[i].Font = new Font(((Chart)sender).Series[1].Points[i].Font.FontFamily, 8, FontStyle.Bold);
                        ((Chart)sender).Series[0].Points[i].LabelForeColor = Color.Black;
                    }
                    else
                    {
                        // The hovered point gets labels but keeps small markers, so it stays
                        // distinct from the picked PC. F2 rounds to two decimals, so 0.12345 shows
                        // as "0.12".
                        if (i == result.PointIndex)
                        {
                            ((Chart)sender).Series[1].Points[i].MarkerSize = 5;
                            ((Chart)sender).Series[2].Points[i].MarkerSize = 5;
                            ((Chart)sender).Series[1].Points[i].Label = ((Chart)sender).Series[1].Points[i].YValues[0].ToString("F2");
                            ((Chart)sender).Series[1].Points[i].Font = new Font(((Chart)sender).Series[1].Points[i].Font.FontFamily, 8, FontStyle.Bold);
                            ((Chart)sender).Series[1].Points[i].LabelForeColor = ((Chart)sender).Series[1].Points[i].Color;
                            ((Chart)sender).Series[2].Points[i].Label = ((Chart)sender).Series[2].Points[i].YValues[0].ToString("F2");
                            ((Chart)sender).Series[2].Points[i].Font = new Font(((Chart)sender).Series[2].Points[i].Font.FontFamily, 8, FontStyle.Bold);
                            ((Chart)sender).Series[2].Points[i].LabelForeColor = ((Chart)sender).Series[2].Points[i].Color;
                            ((Chart)sender).Series[0].Points[i].Label = "";
                            ((Chart)sender).Series[0].Points[i].Font = new Font(((Chart)sender).Series[1].Points[i].Font.FontFamily, 14, FontStyle.Bold);
                            ((Chart)sender).Series[0].Points[i].LabelForeColor = Color.Black;
                        }
                        else
                        {
                            ((Chart)sender).Series[1].Points[i].MarkerSize = 5;
                            ((Chart)sender).Series[2].Points[i].MarkerSize = 5;
                            ((Chart)sender).Series[1].Points[i].Label = "";
                            ((Chart)sender).Series[2].Points[i].Label = "";
                            ((Chart)sender).Series[0].Points[i].Label = "";
                        }
                    }
                }
            }
            else
            {
                // The pointer is off every point, so the best or picked PC is shown again with
                // large markers and labels.
                for (int i = 0; i < ((Chart)sender).Series[2].Points.Count(); i++)
                {
                    if (i == best - 1)
                    {
                        ((Chart)sender).Series[1].Points[i].MarkerSize = 10;
                        ((Chart)sender).Series[2].Points[i].MarkerSize = 10;
                        ((Chart)sender).Series[1].Points[i].Label = ((Chart)sender).Series[1].Points[i].YValues[0].ToString("F2");
                        ((Chart)sender).Series[1].Points[i].Font = new Font(((Chart)sender).Series[1].Points[i].Font.FontFamily, 8, FontStyle.Bold);
                        ((Chart)sender).Series[1].Points[i].LabelForeColor = ((Chart)sender).Series[1].Color;
                        ((Chart)sender).Series[2].Points[i].Label = ((Chart)sender).Series[2].Points[i].YValues[0].ToString("F2");
                        ((Chart)sender).Series[2].Points[i].Font = new Font(((Chart)sender).Series[2].Points[i].Font.FontFamily, 8, FontStyle.Bold);
                        ((Chart)sender).Series[2].Points[i].LabelForeColor = ((Chart)sender).Series[2].Color;
                        ((Chart)sender).Series[0].Points[i].Label = "";
                        ((Chart)sender).Series[0].Points[i].Font = new Font(((Chart)sender).Series[1].Points[i].Font.FontFamily, 8, FontStyle.Bold);
                        ((Chart)sender).Series[0].Points[i].LabelForeColor = Color.Black;
                    }
                    else
                    {
                        ((Chart)sender).Series[1].Points[i].MarkerSize = 5;
                        ((Chart)sender).Series[2].Points[i].MarkerSize = 5;
                        ((Chart)sender).Series[0].Points[i].Label = "";
                    }
                }
            }
        }
        /// <summary>
        /// Event handler for when the mouse isn't under any of the NIPALS
        /// created charts.  Removes data point information from the closes PC.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void chartPCGraphsCommon_MouseLeave(object sender, EventArgs e)
        {
            // Any exception is ignored and the chart keeps its current look. For example, Max
            // throws on an empty result list, and indexing fails when results or userSelectedPCs
            // have no entry for the current reference value.
            try
            {
                int best = -1;

                for (int i = 1; i <= results[cboAnalysisReferenceValues.SelectedIndex].Max(x => x.PrincipleComponents); i++)
                {
                    if (results[cboAnalysisReferenceValues.SelectedIndex][i - 1].IsBest)
                    {
                        best = i;
                    }
                }

                // As in MouseMove, a PC the user picked overrides the computed best one.
                if (this.userSelectedPCs[cboAnalysisReferenceValues.SelectedIndex] != -1)
                {
                    best = this.userSelectedPCs[cboAnalysisReferenceValues.SelectedIndex];
                }

                for (int i = 0; i < ((Chart)sender).Series[2].Points.Count(); i++)
                {
                    if (i == best - 1)
                    {
                        ((Chart)sender).Series[1].Points[i].MarkerSize = 10;
                        ((Chart)sender).Series[2].Points[i].MarkerSize = 10;
                        ((Chart)sender).Series[1].Points[i].Label = ((Chart)sender).Series[1].Points[i].YValues[0].ToString("F2");
                        ((Chart)sender).Series[1].Points[i].Font = new Font(((Chart)sender).Series[1].Points[i].Font.FontFamily, 8, FontStyle.Bold);
                        ((Chart)sender).Series[1].Points[i].LabelForeColor = ((Chart)sender).Series[1].Color;
                        ((Chart)sender).Series[2].Points[i].Label = ((Chart)sender).Series[2].Points[i].YValues[0].ToString("F2");
                        ((Chart)sender).Series[2].Points[i].Font = new Font(((Chart)sender).Series[2].Points[i].Font.FontFamily, 8, FontStyle.Bold);
                        ((Chart)sender).Series[2].Points[i].LabelForeColor = ((Chart)sender).Series[2].Color;
                        ((Chart)sender).Series[0].Points[i].Label = "";
                        ((Chart)sender).Series[0].Points[i].Font = new Font(((Chart)sender).Series[1].Points[i].Font.FontFamily, 8, FontStyle.Bold);
                        ((Chart)sender).Series[0].Points[i].LabelForeColor = Color.Black;
                    }
                    else
                    {
                        ((Chart)sender).Series[1].Points[i].MarkerSize = 5;
                        ((Chart)sender).Series[2].Points[i].MarkerSize = 5;
                        ((Chart)sender).Series[1].Points[i].Label = "";
                        ((Chart)sender).Series[2].Points[i].Label = "";
                    }
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Event handler for when the user clicks the Clear Selection menu item.
        /// Will clear the selection from the training set data grid view.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void mnuClearSelection_Click(object sender, EventArgs e)
        {
            gridTrainingSet.ClearSelection();
            // Queues a repaint of the spectra graph so it reflects the cleared selection.
            picSpectraGraph.Invalidate();
        }
        /// <summary>
        /// Event handler for when the user clicks the Invert Selection menu item.
        /// Will reverse the selection from the training set data grid view.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void mnuInvertSelection_Click(object sender, EventArgs e)
        {
            // This local list shadows the field of the same name. The field is not changed by the
            // inversion.
            List<int> selectedRows = new List<int>();

            // The indices must be copied before ClearSelection, because clearing empties
            // SelectedRows.
            foreach (DataGridViewRow Item in gridTrainingSet.SelectedRows)
            {
                selectedRows.Add(Item.Index);
            }

            gridTrainingSet.ClearSelection();

            for (int i = 0; i < gridTrainingSet.Rows.Count; i++)
            {
                // The grid's new-row placeholder is skipped, so it never becomes selected.
                if (!(gridTrainingSet.Rows[i].IsNewRow))
                {
                    // Contains is a linear search, so inverting costs rows × selected rows
                    // comparisons.
                    gridTrainingSet.Rows[i].Selected = (selectedRows.Contains(i)) ? false : true;
                }
            }

            picSpectraGraph.Invalidate();
        }
        /// <summary>
        /// Event handler for when the user opens the spectra graph context menu.
        /// Used to change the state of the Clear and Invert Selection menu items.
        /// If the a selection exists in the training set change the menu items
        /// visability to true otherwise set them both to false.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void graphMenuStrip_Opening(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Only the items' visibility changes here. The event is not cancelled, so the menu
            // opens even when both items are hidden.
            mnuClearSelection.Visible = (gridTrainingSet.SelectedRows.Count > 0) ? true : false;
            mnuInvertSelection.Visible = (gridTrainingSet.SelectedRows.Count > 0) ? true : false;
        }

        private void chartPredictionError_MouseClick(object sender, MouseEventArgs e)
        {
            HitTestResult result = chartPredictionError.HitTest(e.X, e.Y, ChartElementType.DataPoint);
            HitTestResult result2 = chartPredictionError.HitTest(e.X, e.Y);

            // The general hit test also finds a point from its label, so its index is used.
            if ((result2 != null) && (result2.PointIndex != -1))
            {
                // The check is for Control alone. Ctrl+Shift or any other combination counts as a
                // plain click and replaces the selection.
                if (Control.ModifierKeys != Keys.Control)
                {
                    gridTrainingSet.ClearSelection();
                    // Without Ctrl the field list is reset to match the cleared grid. With Ctrl,
                    // clicking a specimen that is already selected adds its indices to the list a
                    // second time.
                    selectedRows.Clear();
                }

                bool first = false;
                // The chart points must be in the same order as the SpecimenIDs of the first
                // result entry.
                int specimenID = results[cboAnalysisReferenceValues.SelectedIndex][0].SpecimenIDs[result2.PointIndex];

                // Every training row with this specimen number is selected, not just the first
                // match.
                for (int i = 0; i < currentModel.TrainingSetRows.Count; i++)
                {
                    if (currentModel.TrainingSetRows[i].SpecimenNumber == specimenID)
                    {
                        selectedRows.Add(i);
                        // Full-row mode is set before Selected, so the whole row is highlighted.
                        gridTrainingSet.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
                        gridTrainingSet.Rows[i].Selected = true;

                        // if this is the first selected row scroll to it
                        if (first == false)
                        {
                            first = true;
                            // Scrolls only to the first matching row, so the view does not jump
                            // past earlier matches.
                            gridTrainingSet.FirstDisplayedScrollingRowIndex = gridTrainingSet.Rows[i].Index;
                        }
                    }
                }

                // Refresh repaints at once, rather than queueing a repaint the way Invalidate
                // does.
                picSpectraGraph.Refresh();
            }
        }

#region Training Set
        private void chartScores_MouseMove(object sender, MouseEventArgs e)
        {
            HitTestResult result = chartScores.HitTest(e.X, e.Y, ChartElementType.DataPoint);
            HitTestResult result1 = chartScores.HitTest(e.X, e.Y);
            // Hovering an element of any other series returns early and leaves the current labels
            // as they are.
            if ((result1.Series != null))
            {
                if (!result1.Series.Name.StartsWith("Specimen Scores for Principle Components"))
                {
                    return;
                }
            }

            // result1 matches any chart element and result only data points, and labelling needs
            // both. A series with an empty name counts as no hit.
            if (result1 != null && result1.PointIndex != -1 && result1.Series != null && result.Series != null
                && result1.Series.Name.Length > 0)
            {
                this.chartScores.Series[0].SmartLabelStyle.IsMarkerOverlappingAllowed = false;

                for (int i = 0; i < this.chartScores.Series[0].Points.Count(); i++)
                {
                    if (i == result.PointIndex)
                    {
                        string specimenText = "";

                        // Point i is taken to be training-set row i, so series 0 must be filled in
                        // TrainingSetRows order.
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

                        // Y is shown before X. For example, Y 0.012345 and X 1500 give "1.23e-02 x
                        // 1.50e+03".
                        this.chartScores.Series[0].Points[i].Label = "Specimen "
                        + specimenText + "\n"
                        + strYVal + " x "
                        + strXVal ;


                        this.chartScores.Series[0].SmartLabelStyle.AllowOutsidePlotArea = LabelOutsidePlotAreaStyle.Yes;
                        this.chartScores.Series[0].SmartLabelStyle.IsOverlappedHidden = false;
                        this.chartScores.Series[0].SmartLabelStyle.CalloutBackColor = Color.White;
                        this.chartScores.Series[0].SmartLabelStyle.CalloutStyle = LabelCalloutStyle.None;
                        this.chartScores.Series[0].SmartLabelStyle.IsMarkerOverlappingAllowed = false;
                        // int.MaxValue lets the smart label move any distance to avoid overlaps.
                        this.chartScores.Series[0].SmartLabelStyle.MaxMovingDistance = 2147483647;
                        this.chartScores.Series[0].Points[i].Font = new Font(this.chartScores.Series[0].Points[i].Font.FontFamily, 12F,
                                                                             FontStyle.Bold);

                        this.chartScores.Series[0].Points[i].LabelForeColor = Color.Red;
                    }
                    else
                    {
                        // Every point but the hovered one is cleared, so at most one label shows.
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

        private void lstPC1_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Only user-driven changes count. Focused filters out selection changes made in code,
            // and updatingScoresPlot blocks re-entry while the plot is being rebuilt.
            if (((ComboBox)sender).Focused && !updatingScoresPlot)
            {
                int bestPCs = 0;

                // -1 means no count has been picked for this reference value. A picked count
                // overrides the IsBest scan below.
                if (userSelectedPCs[this.cboAnalysisReferenceValues.SelectedIndex] != -1)
                {
                    bestPCs = userSelectedPCs[this.cboAnalysisReferenceValues.SelectedIndex];
                }

                if (bestPCs == 0)
                {
                    int i = 1;
                    // results for a reference value is read as one entry per component count,
                    // entry i-1 for i components. The last IsBest entry wins, and bestPCs stays 0
                    // if no entry is flagged.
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
                    // The same component may not sit on both axes. PC2 moves up one unless it is
                    // already last, in which case PC1 moves down. For example, both at last index
                    // 4 gives PC1 3 and PC2 4.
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

                SetupScoresGraph(RMSEC, RMSECV, bestPCs, CVPRESS, PRESS);
            }
        }

        private void gridReferenceValues_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Control && e.KeyCode == System.Windows.Forms.Keys.X)
            {
                // Content is copied before the cells are blanked, so Ctrl+X acts as cut. Cleared
                // cells hold empty strings, not null.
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

        private void mnuCopyScoresData_Click(object sender, EventArgs e)
        {
            string strCSV = "";
            strCSV += "Specimen #, Title, X, Y\r\n";
            for (int ii = 0; ii < this.chartScores.Series[0].Points.Count; ii++)
            {
                // Chart point ii is paired with SpecimenIDs[ii] of the first result, so both must
                // have the same count and order. Each quoted field starts with a space. X and Y
                // use default double formatting in the current culture.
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

        private void chkDrawPrincipleComponents_CheckedChanged(object sender, EventArgs e)
        {
            this.cboGraph_SelectedIndexChanged(sender, e); 

        }

        
        #endregion
        
        #region Wavelength Selection
        private void lstPrincipleComponents_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (lstPrincipleComponents.SelectedIndex == -1)
            {
                // Setting SelectedIndex raises this event again, so the return keeps the redraw
                // from running twice.
                lstPrincipleComponents.SelectedIndex = 0;
                return;
            }

            if (lstPrincipleComponents.Visible)
            {

                // List index 0 stands for one component, so the stored count is index plus 1. The
                // graph is redrawn only when the count changes.
                if (userSelectedPCs[this.cboAnalysisReferenceValues.SelectedIndex] != this.lstPrincipleComponents.SelectedIndex + 1)
                {
                    userSelectedPCs[this.cboAnalysisReferenceValues.SelectedIndex] = this.lstPrincipleComponents.SelectedIndex + 1;

                    this.Cursor = Cursors.WaitCursor;
                    this.cboGraph_SelectedIndexChanged(sender, e);
                    this.Cursor = Cursors.Default;
                }

                lstPrincipleComponents.Focus();
            }
        }
      
        private void chartWavelengthInfluence_MouseLeave(object sender, EventArgs e)
        {
            for (int i = 0; i < this.chartWavelengthInfluence.Series[0].Points.Count(); i++)
            {
                 this.chartWavelengthInfluence.Series[0].Points[i].MarkerSize = 5;
                 this.chartWavelengthInfluence.Series[0].Points[i].Label = "";
            }

            // -1 means no wavelength is marked. picSpectraGraph is invalidated so it repaints with
            // chartPixel reset.
            this.chartPixel = -1;
            this.picSpectraGraph .Invalidate();
        }
        
        private void chartWavelengthInfluence_MouseMove(object sender, MouseEventArgs e)
        {
            HitTestResult result = chartWavelengthInfluence.HitTest(e.X, e.Y, ChartElementType.DataPoint);
            HitTestResult result1 = chartWavelengthInfluence.HitTest(e.X, e.Y);
            chartPixel = -1;

            if (result1 != null && result1.PointIndex != -1 && result1.ChartElementType != ChartElementType.Nothing)
            {
                this.chartWavelengthInfluence.Series[0].SmartLabelStyle.IsMarkerOverlappingAllowed = false;
                int[] userPCs=new int[cboAnalysisReferenceValues.Items .Count ];
                
                for (int j = 0; j < cboAnalysisReferenceValues.Items .Count; j++)
                {
                
                if (userSelectedPCs[j] != -1)
                    {
                        userPCs[j] = userSelectedPCs[j];
                    }
                    else
                    {

                        int i1 = 1;
                        int max = (results[j].Max(x => x.PrincipleComponents));
                        while (i1 <= max)
                        {
                            if (results[j][i1 - 1].IsBest)
                            {
                                userPCs[j] = i1;
                            }
                            i1++;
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
                        this.chartWavelengthInfluence.Series[0].Points[i].Label =
                                this.chartWavelengthInfluence.Series[0].Points[i].YValues[0].ToString("F2") + "% @ " +
                                (results[this.cboAnalysisReferenceValues.SelectedIndex][useNumPCs].Wavelengths[(int)this.chartWavelengthInfluence.Series[0].Points[i].XValue]) + " nm";


                        // XValue is an index into this result's Wavelengths, not a wavelength. The
                        // wavelength found there is looked up in ModelWavelengths; if it is
                        // absent, IndexOf returns -1 and chartPixel ends at -2.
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

            // A user selection is checked after the IsBest scan and overrides it.
            if (userSelectedPCs[this.cboAnalysisReferenceValues.SelectedIndex] != -1)
            {
                numPCs = userSelectedPCs[this.cboAnalysisReferenceValues.SelectedIndex];
            }

            string strData = "";
            strData += "Wavelength, Regression Coefficient Weights";
            strData += "\r\n";
            // numPCs - 1 indexes results, so numPCs must end at least 1. With neither a selection
            // nor an IsBest entry it stays -1. Each line is one wavelength and its weight, e.g.
            // "850, 0.0123".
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

        private void pgScreenElements_PropertyValueChanged(object s, PropertyValueChangedEventArgs e)
        {
            //The changed property is the name - reflect in the list view
            if (e.ChangedItem.Label == "Name")
            {
                // Only the list text is replaced, not the whole list, so the current selection
                // stays put.
                this.lstScreenElements.Items[lstScreenElements.SelectedIndex] = e.ChangedItem.Value;
            }

            ReDrawPreview();
        }


        private void mnuAddStaticText_Click(object sender, EventArgs e)
        {
            DeviceView.StaticTextLabel text = new DeviceView.StaticTextLabel();
            // The suffix is the list count plus 1, so after a removal it can repeat an existing
            // name.
            text.Name = "StaticText_" + (this.lstScreenElements.Items.Count + 1);
            currentModel.ScreenElements.Add(text);
            this.RefreshScreenElementsList();
            // RefreshScreenElementsList adds one item per element in order, so the new element is
            // the last item.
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

        private void RefreshScreenElementsList()
        {
            this.lstScreenElements.Items.Clear();

            foreach (DeviceView.ScreenElement se in currentModel.ScreenElements)
            {
                // This is an exact type match. The simulated state shows a fixed caption instead
                // of its Name. List positions stay equal to ScreenElements positions, which the
                // add and remove handlers rely on.
                if (se.GetType() == typeof(DeviceView.SimulatedEnvironment))
                {
                    this.lstScreenElements.Items.Add("Simulated Device State");
                }
                else
                {
                    this.lstScreenElements.Items.Add(se.Name);
                }
            }

            // Clear leaves no selection, so the first item is selected whenever any exist.
            if (this.lstScreenElements.SelectedIndex == -1 && this.lstScreenElements.Items.Count > 0)
            {
                this.lstScreenElements.SelectedIndex = 0;
            }
        }

        private void mnuRemoveScreenElement_Click(object sender, EventArgs e)
        {
            // A list item must be selected, since this index goes straight to RemoveAt.
            int indexToRemove = this.lstScreenElements.SelectedIndex;
            currentModel.ScreenElements.RemoveAt(indexToRemove);
            this.RefreshScreenElementsList();
            // Selection moves to the element before the removed one, or to the new first element.
            // With none left, removing is disabled and the grid is emptied.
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

        private void pgScreenElements_SelectedObjectsChanged(object sender, EventArgs e)
        {
            // The exact type check means subclasses of Macro are not taken. Selecting anything
            // else leaves CurrentMacro as it was.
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



        private void ImportMeasurementsAndTrainingSets(ExportType aType)
        {
                importTrainingSetDialog.Filter = "F750 Training Set and Measurements (*.f750dat; *.f750ts) | *.f750dat;*.f750ts";
            if (importTrainingSetDialog.ShowDialog() == DialogResult.OK)
            {
                // This check runs before the form is disabled, so a cancel can return directly.
                // Only FileName, the first chosen file, is checked.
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
                    // The .f750dat match ignores case.
                    if (System.IO.Path.GetExtension(importTrainingSetDialog.FileName).Equals(".f750dat", StringComparison.InvariantCultureIgnoreCase))
                    {
                        isDERFile = true;
                    }

                    //Wait for file to come unlocked
                    while (FileUtils.IsFileLocked(new FileInfo(importTrainingSetDialog.FileName)))
                    {
                        if (MessageBox.Show("The specified file is currently locked by another app or process.", "Error importing training set", MessageBoxButtons.RetryCancel) == DialogResult.Cancel)
                        {
                            // The form is disabled by now, so it has to be re-enabled before
                            // returning.
                            this.Enabled = true;
                            this.UseWaitCursor = false;
                            return;
                        }
                    }

                    UpdateModelWithUI();
                    bool bOverWrite = false;
                    bool bIncrementSamples = false;
                    int startingSampleNumber=0;
                    // A row count of 1 is treated as an empty training set, and the import proceeds
                    // without asking.
                    if (gridTrainingSet.Rows.Count > 1)
                    {
                        bOverWrite = MessageBox.Show("Would you like to overwrite the existing training set?", this.Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
                        if (bOverWrite == false)
                        {
                            bIncrementSamples = MessageBox.Show("Would you like to increment specimen numbers automatically?", this.Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
                            if (bIncrementSamples)
                            {
                                foreach (DataGridViewRow row in this.gridTrainingSet.Rows)
                                {
                                    try
                                    {
                                        // This finds the highest numeric specimen number. Cells that
                                        // are null, not strings or not integers are skipped by the
                                        // catch, and the result stays 0 if none parse.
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

                    bool numRecordsExceedsAppMax = false;
                    int transform = 0;
                    // 0, 1 and 2 stand for absorbance, first and second derivative. With only Custom
                    // or nothing checked, 0 is passed.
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
                        int newVersion = -1;
                        FileStream testFile = File.OpenRead(importTrainingSetDialog.FileName);
                        // The first byte is read as the format version. An empty file gives -1 and
                        // takes the older path.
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
                                // numRecordsExceedsAppMax carries the answer about excluding empty
                                // records. On every other path it is passed as false.
                                numRecordsExceedsAppMax = MessageBox.Show(emptyRecords + " empty records were found in this training set.  Would you like to exclude these empty records?", this.Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
                            }

                            currentModel.ImportTrainingSet(importTrainingSetDialog.FileName, bOverWrite, numRecordsExceedsAppMax, transform, startingSampleNumber);
                        }
                    }
                    else
                    {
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


        private void mnuTransformSpectra_Click(object sender, EventArgs e)
        {
            this.Enabled = false;
            this.UseWaitCursor = true;

            //Unset all (except sender)
            if (sender == mnuTransformABS)
            {
                // The menu items act as a radio group. A sender not listed here, such as
                // mnuTransformCustom, changes no check marks.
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
	           // Grid edits are pushed into the model first so UpdateUIWithModel below does not
	           // overwrite them.
	           UpdateModelWithUI();

            

            foreach (TrainingSetRow row in currentModel.TrainingSetRows)
            {
                if (mnuTransformABS.Checked)
                {
                    // Each row's Spectra is switched to one of its stored variants. With no rows,
                    // CurrentSpectraType stays unchanged.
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
        // This runs even when currentModel is null, so the form is always re-enabled.
        gridTrainingSet.ReadOnly = false;
            this.Enabled = true;
            this.UseWaitCursor = false;
        }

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
                    if ((strArray.Count<string>() - (hasHeaderRow ? 1 : 0) - num5) == 0)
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
            this.searchSpectraBackgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.searchSpectraBackgroundWorker_RunWorkerCompleted);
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
                    flag3 = false;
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
            List<float> excluded = row.ExcludedWavelengths.SelectMany(x => x).ToList();

            row.SpectraRanges.Clear();
            int runStart = -1;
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
            int index = cboHuntingReferenceValues.SelectedIndex;
            if (index == -1 || currentModel.huntingResults == null || index >= currentModel.SpectraRangeRows.Count)
                return;

            SpectraRangeRow row = currentModel.SpectraRangeRows[index];
            ignoreSuggestSpectraR2Change = true;
            trkMinimumR2.Enabled = currentModel.huntingResults[index].Any(x => x.R2 > 0);
            trkMinimumR2.Value = Math.Max(trkMinimumR2.Minimum, Math.Min(trkMinimumR2.Maximum, (int)Math.Round(row.WavelengthHuntMinimumR2 * 100)));
            ignoreSuggestSpectraR2Change = false;

            lblMinimumR2Value.Text = row.WavelengthHuntMinimumR2.ToString("0.00");
            lblReferenceValueContent.Text = currentModel.KnownValueColumns[index].Title;
            txtExcludedWavelengths.Text = string.Join(", ", row.ExcludedWavelengths.SelectMany(x => x));
            gridModelSpectra.ClearSelection();
            if (index < gridModelSpectra.Rows.Count)
                gridModelSpectra.Rows[index].Selected = true;
            picSpectraGraph.Invalidate();
        }

        private void trkMinimumR2_ValueChanged(object sender, EventArgs e)
        {
            int index = cboHuntingReferenceValues.SelectedIndex;
            if (ignoreSuggestSpectraR2Change || index == -1 || currentModel.huntingResults == null)
                return;

            float minimumR2 = trkMinimumR2.Value / 100f;
            if (index < currentModel.SelectedSuggestSpectraR2s.Count)
                currentModel.SelectedSuggestSpectraR2s[index] = minimumR2;
            currentModel.SpectraRangeRows[index].WavelengthHuntMinimumR2 = minimumR2;
            ApplyHuntResults(index);
        }

        private void btnCancelSearch_Click(object sender, EventArgs e)
        {
            SearchSpectra.Cancel = true;
        }

        /// <summary>
        /// A search that was cancelled or failed puts the working tabs back.
        /// </summary>
        private void searchSpectraBackgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error == null)
                return;
            tcModel.TabPages.Remove(tpSearch);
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
            NIPALSUtils.Cancel = true;
        }

        private void cboReferenceValues_SelectedIndexChanged(object sender, EventArgs e)
        {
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
                charts[i].Visible = (i == graph);
            }
            lblPCs.Visible = lstPC1.Visible = lstPC2.Visible = (charts[graph] == chartScores);
            lblMaxError.Visible = trkMaxError.Visible = (charts[graph] == chartScores);
            chkDrawPrincipleComponents.Visible = (charts[graph] == chartRegressionCoefficients);

            if (referenceValue == -1 || results == null)
                return;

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
            double variance = referenceValues.Select(x => Math.Pow(x - referenceValues.Average(), 2)).Average();
            for (var index = 0; index < aPRESS.Length; index++)
            {
                userSelection.Points.AddXY(index + 1, 100);
                pressSeries.Points.AddXY(index + 1, Math.Max(0, 100 * (1 - aPRESS[index] / variance)));
                cvpressSeries.Points.AddXY(index + 1, Math.Max(0, 100 * (1 - aCVPRESS[index] / variance)));
            }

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

        private void menuCopyPredicitionErrorToClipboard_Click(object sender, EventArgs e)
        {
            string strCSV = "Specimen #, Title, Reference Value, Prediction, Cross Validation Prediction\r\n";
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
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
