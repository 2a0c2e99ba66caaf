/*
 * Keeps the main window and its in-memory model object, currentModel, in step with each other, and
 * builds a preview of the device screen. The constructor connects progress events from the spectra
 * search and NIPALS routines, detaches the build, search and analysis tabs, and sets default
 * wavelengths and drop-down widths. UpdateModelWithUI commits pending grid edits and then rebuilds
 * the model's training rows, reference columns and rows, and spectral range rows from the grids.
 * UpdateUIWithModel goes the other way, from model to grids. LoadBlankModel swaps in a fresh
 * model, seeds it, fills the grids and the default screen layout, and redraws. ReDrawPreview
 * compiles the model code and draws white labels from the parallel arrays in AssemblyUtils onto a
 * black 400 x 240 preview.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Resources;
using System.Xml.Serialization;
//Model Builder
using ModelBuilder.Utils;
using ModelBuilder.Data;
using ModelBuilder.Controls;
//Device View
using ModelBuilder.DeviceView;

namespace ModelBuilder
{
    public partial class MainForm : Form
    {
        #region "Member Fields"

        private Color[] randomColors = new Color[] { };
        private float[] trainingSetSDs = new float[256];
        private List<float> trainingSetPixelAngles1 = new List<float>();
        private List<float> trainingSetPixelAngles2 = new List<float>();
        private List<float> trainingSetPixelAngles3 = new List<float>();
        private List<float> trainingSetPixelAngles4 = new List<float>();
        private List<float> trainingSetPixelAngleSDs = new List<float>();
        /// <summary>
        /// An empty string means no file is associated with the model. Form1_FormClosing asks about
        /// saving only when this is non-empty, and LoadBlankModel sets it back to empty.
        /// </summary>
        private string currentFileName = "";
        /// <summary>
        /// LoadBlankModel replaces this object outright, so any reference taken to the old instance
        /// keeps pointing at the discarded model.
        /// </summary>
        public F750ModelFileData currentModel = new F750ModelFileData();
        /// <summary>
        /// Maps reference column titles to their IDs. ApplyReferenceValueGridChanges clears and
        /// refills it from KnownValueColumns on every call.
        /// </summary>
        private Dictionary<string, Guid> previousIDs = new Dictionary<string, Guid>();
        private List<int> selectedRows = new List<int>();
        /// <summary>
        /// The 3/4 factor turns pixel heights into points: 71 px gives 53.25 pt, and the medium
        /// size is given directly as 16. ReDrawPreview disposes all three fonts and recreates them
        /// scaled for the screen DPI.
        /// </summary>
        private Font smallFont = new Font("Arial", 15 * 3 / 4f);
        private Font mediumFont = new Font("Arial", 16);
        private Font largeFont = new Font("Arial", 71 * 3 / 4f);
        /// <summary>
        /// A value of -1 means no screen element is selected. ReDrawPreview uses this as an index
        /// into currentModel.ScreenElements to choose what the property grid shows.
        /// </summary>
        private int currentlySelectedScreenElement = -1;
        /// <summary>
        /// Nullable, so that "no position" can be told apart from the point (0, 0).
        /// </summary>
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
            // InitializeComponent creates every designer control, so it must run before any later
            // step, because each of them touches those controls.
            InitializeComponent();

            //Register for progress events from the SearchSpectra class.
            SearchSpectra.ProgressChanged += new SearchSpectra.ProgressChangedEventHandler(searchSpectraProcessChanged);
            // Both events are static, and each is given an instance handler, so the static events
            // hold a reference to this form for as long as they keep the subscription.
            NIPALSUtils.ProgressChanged += new NIPALSUtils.ProgressChangedEventHandler(nipalsProgressChanged);

            //Remove certain tabs until build needs to display progress.
            tcModel.TabPages.Remove(tpBuild);
            // The pages are only detached from tcModel, not disposed, so they can be inserted
            // again later. LoadBlankModel detaches tpBuild and tpModelAnalysis again, but not
            // tpSearch.
            tcModel.TabPages.Remove(tpSearch);
            tcModel.TabPages.Remove(tpModelAnalysis);
          
            SetRandomColors();
            SetupGrids();

            // The title carries the assembly version, read through AppUtil.AssemblyVersion.
            this.Text = getFormTitle();

            // ApplyModelSpectraGridChanges strips "nm" from range text before it looks up the
            // wavelengths.
            mnuSetupAdvancedWavelengthNotationValue.Text = "nm";

            // The grid raises these events to ask for a column title and to report a removed
            // column. Both handlers use the model column number as an index into
            // KnownValueColumns.
            gridReferenceValues.LookupColumnNameEvent += new Controls.CustomDataGridView.LookupColumnDelegate(gridReferenceValues_LookupColumnNameEvent);
            gridReferenceValues.RemoveColumnEvent += new Controls.CustomDataGridView.RemoveColumnDelegate(gridReferenceValues_RemoveColumnEvent);

            gridReferenceValues.MouseDown += new MouseEventHandler(gridReferenceValues_MouseDown);

            // The default wavelength span, 480 to 1050, is given as text.
            lstEndWavelength.Text = "1050";
            lstStartWavelength.Text = "480";

            // Releasing a key in the property grid redraws the preview, so an edit to a screen
            // element shows at once.
            pgScreenElements.KeyUp += new KeyEventHandler(MainForm_KeyUp);

            int width = 0;

            // The width returned by DropDownWidth is used for both the drop-down list and the box
            // itself. The box keeps its current height.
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

        /// <summary>
        /// Builds a new context menu on each right-click. It offers only "Reset &lt;header&gt;" for
        /// the column under the pointer, and gridReferenceValuesResetCol_MouseDown later parses
        /// that text back into the header.
        /// </summary>
        void gridReferenceValues_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right)
            {
                DataGridView.HitTestInfo info = gridReferenceValues.HitTest(e.X, e.Y);
                // A ColumnIndex of 0, the specimen column, or -1, a point outside any column,
                // falls through to the else branch and removes the menu.
                if (info.ColumnIndex >= 1)
                {
                    ContextMenuStrip menu = new ContextMenuStrip();
                    ToolStripMenuItem resetItem = new ToolStripMenuItem("Reset " + gridReferenceValues.Columns[info.ColumnIndex].HeaderText);
                    resetItem.Font = gridReferenceValues.Font;
                    // The handler is attached to MouseDown rather than Click, so the reset starts
                    // as soon as the mouse button goes down on the item.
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

        /// <summary>
        /// Finds the column by its header, clears every cell in it, the new row included, and then
        /// pushes the grid into the model. ApplyReferenceValueGridChanges turns the cleared cells
        /// into NaN. When two columns share a header, only the first is reset. If no header
        /// matches, the grid is still fixed and applied.
        /// </summary>
        void gridReferenceValuesResetCol_MouseDown(object sender, MouseEventArgs e)
        {
            string prefix = "Reset ";
            // The header is taken from the item text. For example, "Reset Reference Value #1"
            // minus the 6-character prefix leaves "Reference Value #1".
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
            // The model is rebuilt from the grid after the cells are cleared, so that the model
            // sees the null cells.
            gridReferenceValues.FixColumns();
            ApplyReferenceValueGridChanges();
        }

        /// <summary>
        /// Works like the reset handler, but looks for the "Remove " prefix and takes the column
        /// out of both the grid and the model instead of clearing it.
        /// </summary>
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

        /// <summary>
        /// Removes reference column n from the model together with spectra range row n and
        /// gridModelSpectra row n. This keeps the three lined up, because
        /// ApplyModelSpectraGridChanges pairs range row i with column i. A number that is not below
        /// the column count is ignored.
        /// </summary>
        void gridReferenceValues_RemoveColumnEvent(Controls.CustomDataGridView.RemoveColumnArgs _args)
        {
            if (currentModel.KnownValueColumns.Count() - 1 >= _args.ColumnNumber)
            {
                try
                {
                    currentModel.KnownValueColumns.RemoveAt(_args.ColumnNumber);
                    // There may be fewer range rows or grid rows than columns, so each one is
                    // removed only if it exists.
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
    
        /// <summary>
        /// When the column number is past the end of KnownValueColumns, Title is left as it was, so
        /// the grid keeps its own header.
        /// </summary>
        void gridReferenceValues_LookupColumnNameEvent(Controls.CustomDataGridView.ColumnLookupArgs _args)
        {
            if (currentModel.KnownValueColumns.Count() - 1 >= _args.ColumnNumber)
            {
                _args.Title = currentModel.KnownValueColumns[_args.ColumnNumber].Title;
            }
        }

        /// <summary>
        /// Invoke runs the update on the UI thread and blocks the caller until it finishes.
        /// Progress is a fraction: NaN is shown as 0, and 0.375 becomes 37 because the cast
        /// truncates. Application.DoEvents lets pending window messages run, so the window stays
        /// responsive.
        /// </summary>
        private void searchSpectraProcessChanged(string aStatus, double aProgress)
        {
            this.Invoke(new MethodInvoker(delegate()
            {
                if (double.IsNaN(aProgress))
                    aProgress = 0;
                pbSearchProgress.Value = (int)(aProgress * 100);
                lblSearchStatus.Text = aStatus;
                pbSearchProgress.Invalidate();
                pbSearchProgress.Refresh();
                lblBuildStatus.Invalidate();
                lblBuildStatus.Refresh();
                Application.DoEvents();
            }));
        }

        /// <summary>
        /// The bar shows CurrentOffset plus this step's percentage. For example, an offset of 100
        /// and a progress of 0.5 give 150. Unlike the search handler, this one has no NaN check and
        /// no DoEvents.
        /// </summary>
        private void nipalsProgressChanged(string aStatus, double aProgress)
        {
            this.Invoke(new MethodInvoker(delegate()
            {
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

        /// <summary>
        /// The form is disabled while the model is replaced, and input is allowed again only on the
        /// last line. LoadDefaultValues must run before UpdateUIWithModel, so that the grids show
        /// the seeded row, column and range.
        /// </summary>
        public void LoadBlankModel()
        {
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
            // Calls the menu handler directly, with mnuTransform2DA as the sender, as though the
            // user had clicked that transform item.
            mnuTransformSpectra_Click(mnuTransform2DA,null);
            this.Enabled = true;
        }

        /// <summary>
        /// Replaces all screen elements with a fixed layout. The simulated device state comes
        /// first, followed by labels whose positions are in preview pixels. The right-aligned
        /// labels at X 397 use that value as their right edge, because ReDrawPreview shifts them
        /// left by their own width, inside the 400-pixel-wide preview.
        /// </summary>
        public void LoadDefaultScreen()
        {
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
            scrPredVal.Format = "D2";
            currentModel.ScreenElements.Add(scrPredVal);

            ProgramVariableLabel scrRec = new ProgramVariableLabel();
            scrRec.Name = "RecordNumberVariable";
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
            // Selects the first entry in the list once RefreshScreenElementsList has refilled it.
            lstScreenElements.SelectedIndex = 0;
            ReDrawPreview();
        }

        #endregion

        #region "Utility Methods"

        /// <summary>
        /// EndEdit commits any cell still being edited, so the apply methods read the value that
        /// was typed. Reference values are applied before model spectra because
        /// ApplyModelSpectraGridChanges uses row indexes to look up KnownValueColumns.
        /// </summary>
        private void UpdateModelWithUI()
        {
            gridModelSpectra.EndEdit();
            gridTrainingSet.EndEdit();
            gridReferenceValues.EndEdit();

            ApplyTrainingSetGridChanges();
            ApplyReferenceValueGridChanges();
            ApplyModelSpectraGridChanges();
        }

        /// <summary>
        /// The reverse of UpdateModelWithUI: each grid is refilled from currentModel, in the same
        /// order.
        /// </summary>
        private void UpdateUIWithModel()
        {
            SyncTrainingSetGridWithModel();
            SyncReferenceValuesGridWithModel();
            SyncModelSpectraGridWithModel();
        }

        /// <summary>
        /// Seeds a new model with one training row, one reference column, one reference row and one
        /// spectral range, so that each grid has content. The row's four spectra arrays match
        /// ModelWavelengths in length, while ApplyTrainingSetGridChanges uses length + 2.
        /// </summary>
        private void LoadDefaultValues()
        {
            currentModel.TrainingSetRows.Add(new TrainingSetRow(currentModel));
            currentModel.TrainingSetRows[0].Spectra = new float[currentModel.ModelWavelengths.Length];
            currentModel.TrainingSetRows[0].AbsorbanceSpectra = new float[currentModel.ModelWavelengths.Length];
            currentModel.TrainingSetRows[0].FirstDerivativeSpectra = new float[currentModel.ModelWavelengths.Length];
            currentModel.TrainingSetRows[0].SecondDerivativeSpectra = new float[currentModel.ModelWavelengths.Length];

            // One reference value of 0, with exclude number 1.
            currentModel.KnownValueRows.Add(new KnownValueRow(currentModel, new float[] { 0.0f }, 1));
            currentModel.KnownValueColumns.Add(new KnownValueColumn(currentModel, "Reference Value #1"));
            // The range row is tied to its column by the column's ID, not by its position.
            currentModel.SpectraRangeRows.Add(new SpectraRangeRow(currentModel, currentModel.KnownValueColumns[0].ID));
            // The range is built with its parent row but only joins that row's list on the Add
            // below. It covers pixel 0 to pixel 0.
            SpectraRange sr = new SpectraRange(currentModel.SpectraRangeRows[0]);

            sr.FirstPixel = 0;
            sr.LastPixel = 0;
            currentModel.SpectraRangeRows[0].SpectraRanges.Add(sr);
        }

        /// <summary>
        /// Asks about saving only when a file name is set, so a model that was never saved closes
        /// without a prompt. Cancel, or a Save that returns false, keeps the form open. No closes
        /// without saving.
        /// </summary>
        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (currentFileName != "")
            {
                DialogResult result = MessageBox.Show("Would you like to save changes before exiting?", this.Text, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                if (result == DialogResult.Cancel)
                {
                    e.Cancel = true;
                }
                else if (result == DialogResult.Yes)
                {
                    if (!Save())
                    {
                        e.Cancel = true;
                    }
                }
            }
            
        }
    
        /// <summary>
        /// Rebuilds currentModel.TrainingSetRows from the grid. It matches each grid row to an
        /// existing model row through the Guid in its Tag, so that row objects and their derived
        /// spectra survive. It then sets trainingSetGridChanged when the row count, a specimen
        /// number, or any spectrum value differs by position. While the reference tab is selected,
        /// it also numbers any blank cells in that grid's EXCLUDE_FROM_TRAINING column.
        /// </summary>
        public void ApplyTrainingSetGridChanges()
        {
            trainingSetGridChanged = false;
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
                        // The unboxing cast throws when Tag is null or not a Guid. The new Guid
                        // then matches no old row, so a new TrainingSetRow is made.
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
                    // A null cell counts as not excluded.
                    newRow.Exclude = bool.Parse(row.Cells[EXCLUDE_FROM_TRAINING] == null || row.Cells[EXCLUDE_FROM_TRAINING].Value == null
                        ? "False" : row.Cells[EXCLUDE_FROM_TRAINING].Value.ToString());
                    // A row with a blank specimen number is left out of the model entirely, and
                    // that lowers the count checked below.
                    if (row.Cells[SPECIMEN_NO].Value != null && row.Cells[SPECIMEN_NO].Value.ToString().Trim().Length > 0)
                    {
                        try
                        {
                            // Text that is not an integer gives specimen number 0.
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
                        // Only new rows get fresh derived arrays. Reused rows keep the ones they
                        // had.
                        if (newRow != originalRow)
                        {
                            newRow.AbsorbanceSpectra = new float[currentModel.ModelWavelengths.Length + 2];
                            newRow.FirstDerivativeSpectra = new float[currentModel.ModelWavelengths.Length + 2];
                            newRow.SecondDerivativeSpectra = new float[currentModel.ModelWavelengths.Length + 2];
                        }

                        // The array for the current transform becomes the same object as Spectra,
                        // so the grid values are stored as that transform. CurrentSpectraType is
                        // compared with the enum member names as strings.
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

                        // Spectral values start at grid column 3, and grid column i goes to
                        // Spectra[i - 3]. Null or blank cells become 0, and so does text that
                        // float.TryParse rejects in the current culture.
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
            if (currentModel.TrainingSetRows.Count != rowsBeforeChange.Count())
            {
                trainingSetGridChanged = true;
            }
            else { 
                // The check is by position, so reordering rows counts as a change. Edits to Name
                // or Exclude alone do not set the flag. The inner break leaves only the value
                // loop, but the flag is already set by then.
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
            // Takes the highest integer in the reference grid's EXCLUDE_FROM_TRAINING column,
            // whether stored as an int or as numeric text, and skips anything else through the
            // catch. It then numbers each blank row after that. For example, existing values 1, 2
            // and 5 with two blank rows give the blanks 6 and 7.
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
                            // The number is stored as text, which the int.Parse branch above reads
                            // on the next pass.
                            row.Cells[EXCLUDE_FROM_TRAINING].Value = (nextNumber + 1).ToString();
                            nextNumber++;
                        }
                    }
                }
            }
            
            
        }
    
        /// <summary>
        /// Grid column 0 and the last grid column are skipped. Grid column i in between maps to
        /// model column i - 1: it renames that model column, or appends a new one when i is past
        /// the end. Model columns are never removed here; gridReferenceValues_RemoveColumnEvent
        /// does that. The rows are then rebuilt in full.
        /// </summary>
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
                // With 5 grid columns and 2 model columns, for example, index 1 renames model
                // column 0, index 2 renames model column 1, and index 3 is greater than 2, so it
                // appends a third model column.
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
                    // Grid column i goes into values[i - 1], so the last slot of this array is
                    // never written and stays 0.
                    float[] values = new float[gridReferenceValues.Columns.Count];
                    int excludeNum = 0;
                    // A blank or non-integer exclude cell gives exclude number 0.
                    if (!int.TryParse(row.Cells[EXCLUDE_FROM_TRAINING].FormattedValue.ToString(), out excludeNum))
                    {
                        excludeNum = 0;
                    }
                    float value = 0;
                    for (int i = 1; i < gridReferenceValues.Columns.Count; i++)
                    {
                        value = 0;
                        // A null cell becomes NaN, which marks the value as missing. Text that
                        // does not parse becomes 0, so an empty cell and a bad entry give
                        // different values.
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
    
        /// <summary>
        /// Rebuilds the spectra range rows. Grid row i belongs to KnownValueColumns[i], and rows
        /// with no header value are skipped. Each cell holding text such as "480 - 520nm" is
        /// checked, stripped of "nm" and spaces, and split at '-' into "480" and "520". Both ends
        /// are then looked up by exact float match in ModelWavelengths, and IndexOf gives -1 for a
        /// wavelength that is not listed. Blank or invalid cells give pixels 0 to 0.
        /// </summary>
        public void ApplyModelSpectraGridChanges()
        {
            currentModel.SpectraRangeRows.Clear();
            foreach (DataGridViewRow row in gridModelSpectra.Rows)
            {
                if (!row.IsNewRow && row.HeaderCell.Value != null)
                {
                    // Uses the row index directly as the column index, so there must be at least
                    // as many reference columns as range rows. That is why reference values are
                    // applied first.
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
                            String[] waves = rangeString.Replace("nm", "").Replace(" ", "").Split('-');
                            range.FirstPixel = Array.IndexOf(currentModel.ModelWavelengths,float.Parse(waves[0]));
                            range.LastPixel = Array.IndexOf(currentModel.ModelWavelengths, float.Parse(waves[1]));
                        }
                        else { 
                            range.FirstPixel = 0;
                            range.LastPixel = 0;
                        }
                        // Only ranges whose Range text is not empty are kept in the row.
                        if (range.Range != "" ) {
                            newRow.SpectraRanges.Add(range);
                        }
                    }
                    currentModel.SpectraRangeRows.Add(newRow);
                }
            }
        }
  
        /// <summary>
        /// Redraws the device preview from scratch. It compiles the model code, disposes the old
        /// labels, fonts and background, and then adds one label for each entry in the
        /// AssemblyUtils arrays. The picture box stays hidden while this happens, so the rebuild is
        /// not painted piece by piece.
        /// </summary>
        private void ReDrawPreview()
        { 

            CompileModelCode();

            picPreview.Visible = false;
            // The old labels are disposed, which also takes them off the preview.
            foreach (Control oldLabel in picPreview.Controls.Cast<Control>().ToList())
                oldLabel.Dispose();
            picPreview.Controls.Clear();
            if (picPreview.BackgroundImage != null)
                picPreview.BackgroundImage.Dispose();
            picPreview.BackgroundImage = null;
            picPreview.BackColor = Color.Black;

            float scalingFact;
            // Font sizes in points grow with DPI, and this factor cancels that growth so the
            // labels keep the same pixel size. At 96 DPI the factor is 1. At 144 DPI it is 0.667,
            // which makes the small font 15 x 0.667 x 3/4 = 7.5 pt.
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

            // A black 400 x 240 bitmap is drawn unscaled at the top left. It stays with picPreview
            // until the next redraw disposes it.
            Bitmap tempBitmap = new Bitmap(400, 240);
            Graphics g = Graphics.FromImage(tempBitmap);
            g.Clear(Color.Black);
            g.Dispose();
            picPreview.BackgroundImage = tempBitmap;
            picPreview.BackgroundImageLayout = ImageLayout.None;

            picPreview.Controls.Clear();

            // AssemblyUtils holds parallel arrays indexed together. Text.Length sets the loop
            // count, so the other arrays must be at least that long.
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
                // The record-number label gets no drag handlers and no move cursor, so it cannot
                // be dragged on the preview.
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
                    // Large text is also moved 15 pixels to the left.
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
                // The label has been added with AutoSize, so its width is known here. Subtracting
                // that width makes Location.X the right edge: X 397 with a width of 120, for
                // example, gives a left edge of 277.
                if (alignRight)
                {
                    lbl.Left -= lbl.Width;
                }
            }

            // Each positive entry in Beeps sounds once, with that entry as the last argument. This
            // happens on every redraw, including each key release in the property grid.
            foreach (int i in AssemblyUtils.Beeps)
            {
                if (i > 0)
                {
                    BeeperUtils.Beep(1000, 1000, i);
                }
            }
            // A value of -1, or an empty ScreenElements list, clears the property grid. Any other
            // value is used as an index into ScreenElements.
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
    }
}
