/*
 * Builds and maintains the data grids of the main form. SetupGrids lays out the training set and
 * reference values grids from the current model, and SyncReferenceValuesGridWithModel rebuilds the
 * reference values grid from the model's known value rows and columns. A hidden text box sits over
 * the reference values grid and lets the user rename a column by double-clicking its header. A new
 * name is checked against the other headers and written back to currentModel.KnownValueColumns.
 * Edits to reference value cells restart a short timer, so the graph redraws only after typing
 * pauses.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using CenterSpace.NMath.Core;
using Microsoft.Win32;
using ModelBuilder.Controls;
using ModelBuilder.Data;
using ModelBuilder.DeviceView;
using ModelBuilder.Utils;
using static ModelBuilder.Utils.NIPALSUtils;
using static ModelBuilder.Utils.SearchSpectra;
using System.Deployment.Application;
using Label = System.Windows.Forms.Label;

namespace ModelBuilder
{
    public partial class MainForm : Form
    {
        #region Component wide variables

        /// <summary>
        /// Text box placed over a reference value column header while it is renamed. It is created
        /// once in SetupReferenceValuesGridEditColumnTextbox and kept hidden between edits. While
        /// it is visible, gridReferenceValues_CellValidating skips the numeric check.
        /// </summary>
        private TextBox referenceValuesColumnHeaderEditBox;
        /// <summary>
        /// Header cell being renamed. The header double-click sets it, and the Validated handler
        /// sets it back to null after saving the name, so null means no rename is pending.
        /// </summary>
        private DataGridViewCell referenceValuesHeaderCell = null;
        /// <summary>
        /// Set by the PreviewKeyDown handler from the result of validating on Return or Tab. The
        /// KeyDown handler then swallows the key while the typed name is rejected. It keeps its
        /// value until the next Return or Tab.
        /// </summary>
        private bool cancelReferenceValuesColumnHeaderEditBoxKeyPress = false;
        private Color[] blaze;
        private Color[] blaze2;
        private Color[] blaze3;

        DoubleVector[] nipalsReferenceValuesVector; //allows for simultaneous measurements of any number of characteristics
        DoubleMatrix[] nipalsSpectraMatrix;
        ArrayList nipalsSpectraData;
        ArrayList nipalsReferenceValuesData;
        float[] nipalsBCoefficients;
        DoubleVector[] nipalsRegressionCoefficients;
        ArrayList[] nipalsWavelengths;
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
        private ToolStripMenuItem menuCopyPredictionErrorToClipboard;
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

        /// <summary>
        /// currentModel must already be set, because the training set grid reads its wavelengths to
        /// create one column per wavelength.
        /// </summary>
        private void SetupGrids()
        {
            SetupTrainingSetGrid();
            SetupReferenceValuesGrid();
            SetupModelSpectraGrid();
        }
        /// <summary>
        /// Default layout for a model with no reference data: a Specimen # column, one value column
        /// and one empty row. SyncReferenceValuesGridWithModel replaces these columns and rows.
        /// </summary>
        private void SetupReferenceValuesGrid()
        {
            gridReferenceValues.ColumnHeadersDefaultCellStyle.Font = new Font(gridReferenceValues.Font.Name, 11, FontStyle.Regular);
            gridReferenceValues.RowTemplate.MinimumHeight = 40;
            gridReferenceValues.TopLeftHeaderCell.Value="";

            gridReferenceValues.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            gridReferenceValues.ColumnHeadersHeight = 45;
            gridReferenceValues.RowHeadersWidth = 30;
            gridReferenceValues.RowHeadersWidthSizeMode = DataGridViewRowHeadersWidthSizeMode.DisableResizing;
            
            // Gives the custom grid the name of the fixed specimen column and the header prefix
            // for the value columns it adds.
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
            // Column width is the header text measured in the model spectra grid's cell font plus
            // 100 pixels of padding. For example, a header that measures 130 px gives a 230 px
            // column.
            float width;
            using (Graphics g = this.CreateGraphics())
                width = g.MeasureString(col.HeaderText, gridModelSpectra.DefaultCellStyle.Font).Width;

            col.Width = ((int)width) + 100;
            gridReferenceValues.Columns.Add(col);

            // One blank row so the user has somewhere to start typing values.
            gridReferenceValues.Rows.Add(new DataGridViewRow());

            // Numeric validation and the redraw timer are hooked to cell edits here.
            gridReferenceValues.CellValidating += new DataGridViewCellValidatingEventHandler(gridReferenceValues_CellValidating);
                
            // The header edit box is created after the columns exist and becomes a child of this
            // grid.
            SetupReferenceValuesGridEditColumnTextbox();
        }
        /// <summary>
        /// Rebuilds the whole grid from currentModel. Column 0 holds the specimen number, and there
        /// is one further column per KnownValueColumns entry, titled from it. Each KnownValueRow
        /// becomes a 40 px row that the user cannot resize. Missing or NaN values show as empty
        /// cells, and numbers are shown to two decimals.
        /// </summary>
        private void SyncReferenceValuesGridWithModel()
        {
            KnownValueRow row = null;

            // numCols starts at 1, so the value buffer always has at least one value slot, even
            // when there are no rows or every row is empty.
            int numCols = 1;
            int i;

            // numCols becomes the largest Values count of any row. For example, rows holding 2 and
            // 3 values give numCols = 3.
            for (i = 0; i < currentModel.KnownValueRows.Count();i++ )
            {
                if(currentModel.KnownValueRows[i].Values.Count() > numCols)
                {
                    numCols = currentModel.KnownValueRows[i].Values.Count();
                }
            }

            // One buffer of numCols + 1 strings is reused for every row: slot 0 for the specimen
            // and slots 1..numCols for values. Each row's loop below writes every slot before the
            // cells are created.
            DataGridViewRow[] rows = new DataGridViewRow[currentModel.KnownValueRows.Count];
            string[] vals = new string[numCols + 1];

            // Columns are rebuilt from scratch, so the headers always follow the current
            // KnownValueColumns titles.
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
                // The header text is the column's Title; the width uses the same measure-plus-100
                // rule as the default layout.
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

                // Slot j shows value j - 1. A slot past the end of this row's Values, or holding
                // NaN, becomes null, so the cell stays empty.
                for (j = 1; j < vals.Length; j++)
                {
                    // Example: Values {1.234, NaN} with numCols = 3 gives [specimen, "1.23", null,
                    // null] before the check below.
                    if (j - 1 >= row.Values.Count || float.IsNaN(row.Values[j - 1]))
                        vals[j] = null;
                    else
                        vals[j] = row.Values[j - 1].ToString("0.00");
                }
                // A row shorter than the widest row gets "" instead of null in its last slot.
                // Continuing the example, slot 3 becomes "".
                if (row.Values.Count < numCols)
                {
                    vals[vals.Length - 1] = "";
                }
                // Values past the last column are dropped; Mono's CreateCells throws on them.
                rows[i].CreateCells(gridReferenceValues, vals.Take(gridReferenceValues.Columns.Count).ToArray());
            }

            // AddRange runs only when there are rows to add.
            if (rows.Count() > 0)
                gridReferenceValues.Rows.AddRange(rows);

            // The grid is sized to the total width of all its columns plus the row header and a 20
            // px margin.
            gridReferenceValues.Width = gridReferenceValues.Columns.GetColumnsWidth(DataGridViewElementStates.None) + gridReferenceValues.RowHeadersWidth + 20;

            gridReferenceValues.FixColumns();
        }
        /// <summary>
        /// Does nothing while the form is disabled. While a header is being renamed, cell
        /// validation is skipped, so the numeric check cannot hold focus away from the header edit
        /// box.
        /// </summary>
        private void gridReferenceValues_CellValidating(object sender, DataGridViewCellValidatingEventArgs e)
        {
            if (!this.Enabled)
                return;

            if (!referenceValuesColumnHeaderEditBox.Visible)
            {
                ValidateNumericCell(sender, e);
                
                // Turning the timer off and on again restarts its countdown, so the graph redraws
                // 100 ms after the last validated edit rather than once per cell.
                graphRedrawOnDelay.Enabled = false;
                graphRedrawOnDelay.Enabled = true;
                graphRedrawOnDelay.Interval = 100;
            }
        }

        /// <summary>
        /// Shows the edit box over a double-clicked header. Column 0 (Specimen #) and the row
        /// header column (index -1) cannot be renamed.
        /// </summary>
        private void gridReferenceValues_ColumnHeaderMouseDoubleClick(object sender, DataGridViewCellMouseEventArgs e)
        {
            if (e.ColumnIndex < 1)
                return;

            referenceValuesHeaderCell = gridReferenceValues.Columns[e.ColumnIndex].HeaderCell;

            // RowIndex is the header row here, so this rectangle covers the header cell. The box
            // is a child of the grid, so these coordinates line up with it.
            Rectangle r1 = gridReferenceValues.GetCellDisplayRectangle(e.ColumnIndex, e.RowIndex, true);
            referenceValuesColumnHeaderEditBox.Width = referenceValuesHeaderCell.Size.Width;
            referenceValuesColumnHeaderEditBox.Height = referenceValuesHeaderCell.Size.Height;
            referenceValuesColumnHeaderEditBox.Left = r1.Left;
            referenceValuesColumnHeaderEditBox.Top = r1.Top;

            // A header with no value leaves the box's text as it is. Validated clears the box
            // after every rename, so that text is normally empty.
            if (referenceValuesHeaderCell.Value != null)
                referenceValuesColumnHeaderEditBox.Text = referenceValuesHeaderCell.Value.ToString();
            // Selection is cleared and focus moved so that typing goes to the box, not to a
            // selected cell.
            gridReferenceValues.ClearSelection();
            referenceValuesColumnHeaderEditBox.Show();
            referenceValuesColumnHeaderEditBox.Focus();

        }

        /// <summary>
        /// Creates the header rename box once. CausesValidation makes leaving it raise Validating
        /// and then Validated. With AcceptsReturn and AcceptsTab off, Return and Tab reach the
        /// PreviewKeyDown handler, which validates early.
        /// </summary>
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
            gridReferenceValues.Controls.Add(referenceValuesColumnHeaderEditBox);
            referenceValuesColumnHeaderEditBox.Hide();
        }

        /// <summary>
        /// Swallows the key when the last Return or Tab validation rejected the name.
        /// </summary>
        void referenceValuesColumnHeaderEditBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (cancelReferenceValuesColumnHeaderEditBoxKeyPress)
                e.Handled = true;
        }

        /// <summary>
        /// Rejects a name already used by any other column, ignoring case. For example, typing
        /// "moisture" while another header reads "Moisture" cancels validation, and focus stays in
        /// the box. referenceValuesHeaderCell must be set, and every header must hold a value for
        /// the comparison. When the name is accepted, the box closes and the grid takes focus.
        /// </summary>
        void referenceValuesColumnHeaderEditBox_Validating(object sender, CancelEventArgs e)
        {
            string newValue = referenceValuesColumnHeaderEditBox.Text.ToUpper();
            for (int i = 0; i < gridReferenceValues.Columns.Count; i++)
            {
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
        /// Return and Tab run the same duplicate check straight away. The result is stored for the
        /// KeyDown handler, so a rejected name keeps the key from acting.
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

        /// <summary>
        /// Saves an accepted header name to the grid and to the model. It runs only while a rename
        /// is pending: the cell is cleared to null at the end, so later Validated events do
        /// nothing.
        /// </summary>
        void referenceValuesColumnHeaderEditBox_Validated(object sender, EventArgs e)
        {
            if (referenceValuesHeaderCell != null)
            {
                string original = ((string)referenceValuesHeaderCell.Value);

                string newString = referenceValuesColumnHeaderEditBox.Text;

                referenceValuesHeaderCell.Value = referenceValuesColumnHeaderEditBox.Text;

                Graphics g = gridModelSpectra.CreateGraphics();
                float width = g.MeasureString(referenceValuesHeaderCell.Value.ToString(), gridModelSpectra.DefaultCellStyle.Font).Width;
                g.Dispose();
                // The column is resized with the same rule: text width plus 100 px.
                gridReferenceValues.Columns[referenceValuesHeaderCell.ColumnIndex].Width = ((int)width) + 100;

                referenceValuesColumnHeaderEditBox.Hide();
                referenceValuesColumnHeaderEditBox.Clear();

                // Grid column i maps to KnownValueColumns[i - 1], because grid column 0 is the
                // specimen. If the model does not yet have that column, a new KnownValueColumn
                // with this title is appended. For example, with one known column, renaming grid
                // column 2 gives index 1, and Count 1 <= 1, so it is added. Otherwise the existing
                // column's Title is replaced.
                if (currentModel.KnownValueColumns.Count <= referenceValuesHeaderCell.ColumnIndex - 1)
                    currentModel.KnownValueColumns.Add(new KnownValueColumn(currentModel, newString));
                else
                    currentModel.KnownValueColumns[referenceValuesHeaderCell.ColumnIndex - 1].Title = newString;

                referenceValuesHeaderCell = null;
            }
        }

        /// <summary>
        /// Lays out the training set grid from currentModel. Columns 0 to 2 are Exclude (checkbox),
        /// Specimen # and Spectra Name, matching the EXCLUDE_FROM_TRAINING, SPECIMEN_NO and
        /// SPECTRA_NAME constants. These are followed by one column per model wavelength, headed
        /// "&lt;wavelength&gt; nm", whose new cells default to "0".
        /// </summary>
        private void SetupTrainingSetGrid()
        {
            gridTrainingSet.ColumnHeadersDefaultCellStyle.Font = new Font(gridTrainingSet.Font.Name, 11, FontStyle.Regular);

            // Double buffering reduces flicker when this wide grid is redrawn.
            gridTrainingSet.DoubleBuffered(true);

            gridTrainingSet.RowTemplate.MinimumHeight = 40;
            gridTrainingSet.TopLeftHeaderCell.Value = "";

            gridTrainingSet.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            gridTrainingSet.ColumnHeadersHeight = 35;
            gridTrainingSet.RowHeadersWidth = 30;
            gridTrainingSet.RowHeadersWidthSizeMode = DataGridViewRowHeadersWidthSizeMode.DisableResizing;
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
                // Wavelength columns grow to fit their displayed cells but never shrink below 120
                // px.
                colsd[j].AutoSizeMode = DataGridViewAutoSizeColumnMode.DisplayedCells;
                colsd[j].MinimumWidth = 120; 
                colsd[j].HeaderText = currentModel.ModelWavelengths[j] + " nm";
                gridTrainingSet.Columns.Add(colsd[j]);
            } 
            // The new-record row is switched back on once all wavelength columns exist.
            gridTrainingSet.AllowUserToAddRows = true;

            gridTrainingSet.TopLeftHeaderCell.Value = "";
            // The header height ends at 45, replacing the 35 set earlier.
            gridTrainingSet.ColumnHeadersHeight = 45;
            gridTrainingSet.RowHeadersWidth = 30; 
            gridTrainingSet.RowHeadersWidthSizeMode = DataGridViewRowHeadersWidthSizeMode.DisableResizing;
            // The starting row is given a new Guid as its Tag.
            DataGridViewRow ro = new DataGridViewRow();
            ro.Tag = Guid.NewGuid();
            gridTrainingSet.Rows.Add(ro);
        }
        #endregion Initialization
    }
}
