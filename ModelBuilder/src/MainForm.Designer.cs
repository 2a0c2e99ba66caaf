using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using ModelBuilder.Controls;
using Label = System.Windows.Forms.Label;

namespace ModelBuilder
{
    public partial class MainForm
    {
        private ToolStripMenuItem macroToolStripMenuItem;

        private ToolStripMenuItem MenuItem(string aText, EventHandler aClick, params ToolStripItem[] aItems)
        {
            ToolStripMenuItem item = new ToolStripMenuItem(aText);
            if (aClick != null)
                item.Click += aClick;
            item.DropDownItems.AddRange(aItems);
            return item;
        }

        private Chart NewChart(ContextMenuStrip aMenu)
        {
            Chart chart = new Chart { Dock = DockStyle.Fill, Visible = false, ContextMenuStrip = aMenu };
            chart.ChartAreas.Add(new ChartArea("ChartArea1"));
            chart.Legends.Add(new Legend("Legend1"));
            return chart;
        }

        private ContextMenuStrip CopyMenu(out ToolStripMenuItem aItem, EventHandler aClick)
        {
            aItem = MenuItem("Copy Data to Clipboard", aClick);
            ContextMenuStrip menu = new ContextMenuStrip(components);
            menu.Items.Add(aItem);
            return menu;
        }

        private void InitializeComponent()
        {
            components = new Container();
            SuspendLayout();

            // Timers and dialogs.
            graphRedrawOnDelay = new Timer(components) { Interval = 100 };
            graphRedrawOnDelay.Tick += graphRedrawOnDelay_Tick;
            updateReferenceValuesGridAsync = new Timer(components);
            saveModelDialog = new SaveFileDialog { Filter = "Model Builder Files (*.modelBuilder)|*.modelBuilder", Title = "Save Model" };
            openModelDialog = new OpenFileDialog { Filter = "Model Builder Files (*.modelBuilder)|*.modelBuilder", Title = "Open Model" };
            importTrainingSetDialog = new OpenFileDialog { Multiselect = true, Title = "Import Training Set" };
            importReferenceValuesDialog = new OpenFileDialog { Filter = "Reference Values (*.csv)|*.csv", Title = "Import Reference Values" };
            exportModelDialog = new SaveFileDialog { Filter = "CSV Files (*.csv)|*.csv", Title = "Export Model" };
            errDeviceView = new ErrorProvider(components);

            // Main menu.
            mnuFileNew = MenuItem("&New", mnuFileNew_Click);
            mnuBR0 = new ToolStripSeparator();
            mnuFileOpen = MenuItem("&Open...", mnuFileOpen_Click);
            mnuFileImportTrainingset = MenuItem("Training Set...", mnuImportTrainingSet_Click);
            mnuFileImportReferenceValues = MenuItem("Reference Values...", mnuImportReferenceValue_Click);
            mnuFileImport = MenuItem("&Import", null, mnuFileImportTrainingset, mnuFileImportReferenceValues);
            mnuFileBR1 = new ToolStripSeparator();
            mnuFileSave = MenuItem("&Save", mnuFileSave_Click);
            mnuFileSaveAs = MenuItem("Save &As...", mnuFileSaveAs_Click);
            mnuExport = MenuItem("&Export...", mnuExport_Click);
            mnuFileBR2 = new ToolStripSeparator();
            mnuFileExit = MenuItem("E&xit", mnuFileExit_Click);
            mnuFile = MenuItem("&File", null, mnuFileNew, mnuBR0, mnuFileOpen, mnuFileImport, mnuFileBR1, mnuFileSave, mnuFileSaveAs, mnuExport, mnuFileBR2, mnuFileExit);

            mnuSetupAdvancedWavelengthNotationValue = new ToolStripComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
            mnuSetupAdvancedWavelengthNotationValue.Items.AddRange(new object[] { "nm", "cm-1" });
            mnuSetupAdvancedWavelengthNotationValue.SelectedIndexChanged += mnuSetupAdvancedWavelengthNotationValue_SelectedIndexChanged;
            wavelengthNotationToolStripMenuItem = MenuItem("Wavelength Notation", null, mnuSetupAdvancedWavelengthNotationValue);
            string[] wavelengths = Enumerable.Range(0, 306).Select(i => (285 + 3 * i).ToString()).ToArray();
            lstStartWavelength = new ToolStripComboBox();
            lstStartWavelength.Items.AddRange(wavelengths);
            lstStartWavelength.SelectedIndexChanged += lstStartWavelength_SelectedIndexChanged;
            lstEndWavelength = new ToolStripComboBox();
            lstEndWavelength.Items.AddRange(wavelengths);
            lstEndWavelength.SelectedIndexChanged += lstEndWavelength_SelectedIndexChanged;
            startToolStripMenuItem = MenuItem("Start", null, lstStartWavelength);
            endToolStripMenuItem = MenuItem("End", null, lstEndWavelength);
            excludedWavelengthsToolStripMenuItem = MenuItem("Displayed Wavelengths", null, startToolStripMenuItem, endToolStripMenuItem);
            toolStripMenuItem3 = new ToolStripSeparator();
            mnuAdvanced = MenuItem("&Advanced", null, wavelengthNotationToolStripMenuItem, toolStripMenuItem3, excludedWavelengthsToolStripMenuItem);
            mnuSetup = MenuItem("&Setup", null, mnuAdvanced);

            someBigListToolStripMenuItem = MenuItem("Some Big List", null);
            toolStripMenuItem7 = new ToolStripSeparator();
            oneIveAlreadyAddedToolStripMenuItem = MenuItem("One I've Already Added", null);
            addToolStripMenuItem = MenuItem("Add", null, someBigListToolStripMenuItem, toolStripMenuItem7, oneIveAlreadyAddedToolStripMenuItem);
            sugarToolStripMenuItem = MenuItem("Sugar", null);
            removeToolStripMenuItem = MenuItem("Remove", null, sugarToolStripMenuItem);
            removeToolStripMenuItem1 = MenuItem("Remove All", null);
            overlaysToolStripMenuItem = MenuItem("Overlays", null, addToolStripMenuItem, removeToolStripMenuItem, removeToolStripMenuItem1);
            viewToolStripMenuItem = MenuItem("&View", null, overlaysToolStripMenuItem);
            viewToolStripMenuItem.Visible = false;

            mnuBuild = MenuItem("&Build", mnuBuild_Click);
            mnuCheckForUpdates = MenuItem("Check for &Updates...", mnuCheckForUpdates_Click);
            toolStripMenuItem2 = new ToolStripSeparator();
            mnuReleaseNotes = MenuItem("&Release Notes", mnuReleaseNotes_Click);
            toolStripMenuItem6 = MenuItem("&Help", null, mnuCheckForUpdates, toolStripMenuItem2, mnuReleaseNotes);
            mnuToolbar = new MenuStrip { Dock = DockStyle.Top };
            mnuToolbar.Items.AddRange(new ToolStripItem[] { mnuFile, mnuSetup, viewToolStripMenuItem, mnuBuild, toolStripMenuItem6 });

            // The menus of the tabs; tcModel_SelectedIndexChanged shows the one of the selected tab.
            mnuImportTrainingSet = MenuItem("&Import...", mnuImportTrainingSet_Click);
            mnuTransformABS = MenuItem("Absorbance", mnuTransformSpectra_Click);
            mnuTransform1DA = MenuItem("1st Derivative", mnuTransformSpectra_Click);
            mnuTransform2DA = MenuItem("2nd Derivative", mnuTransformSpectra_Click);
            mnuTransformCustom = MenuItem("Custom...", mnuTransformCustom_Click);
            mnuTransformTrainingSet = MenuItem("&Transform", null, mnuTransformABS, mnuTransform1DA, mnuTransform2DA, mnuTransformCustom);
            mnuTrainingSetMenu = new MenuStrip { Dock = DockStyle.Top };
            mnuTrainingSetMenu.Items.AddRange(new ToolStripItem[] { mnuImportTrainingSet, mnuTransformTrainingSet });
            mnuImportReferenceValue = MenuItem("&Import...", mnuImportReferenceValue_Click);
            mnuReferenceValueMenu = new MenuStrip { Dock = DockStyle.Top, Visible = false };
            mnuReferenceValueMenu.Items.Add(mnuImportReferenceValue);
            mnuSuggestSpectra = MenuItem("&Suggest Spectra", mnuSuggestSpectra_Click);
            mnuModelSpectra = new MenuStrip { Dock = DockStyle.Top, Visible = false };
            mnuModelSpectra.Items.Add(mnuSuggestSpectra);
            mnuLoadDefaultTemplate = MenuItem("Load &Default Template", mnuLoadDefaultTemplate_Click);
            mnuTransformMacro = MenuItem("Transform Macro", null);
            mnuTransformMacro.Visible = false;
            toolStripMenuItem4 = MenuItem("&Template", null, mnuLoadDefaultTemplate, mnuTransformMacro);
            mnuDeviceViewMenu = new MenuStrip { Dock = DockStyle.Top, Visible = false };
            mnuDeviceViewMenu.Items.Add(toolStripMenuItem4);

            // Context menus.
            mnuRemoveColumn = MenuItem("Remove Column", null);
            mnuRemoveColumnPopup = new ContextMenuStrip(components);
            mnuRemoveColumnPopup.Items.Add(mnuRemoveColumn);
            mnuRemoveRow = new ContextMenuStrip(components);
            mnuResetView = MenuItem("Reset View", mnuResetView_Click);
            mnuClearSelection = MenuItem("Clear Selection", mnuClearSelection_Click);
            mnuInvertSelection = MenuItem("Invert Selection", mnuInvertSelection_Click);
            graphMenuStrip = new ContextMenuStrip(components);
            graphMenuStrip.Items.AddRange(new ToolStripItem[] { mnuResetView, mnuClearSelection, mnuInvertSelection });
            graphMenuStrip.Opening += graphMenuStrip_Opening;
            copyReCoData = CopyMenu(out mnuCopyReCoData, mnuCopyReCoData_Click);
            copyPCData = CopyMenu(out copyPCsToClipboard, copyPCsToClipboard_Click);
            copyPredictionErrorMenu = CopyMenu(out menuCopyPredictionErrorToClipboard, menuCopyPredictionErrorToClipboard_Click);
            copyScoresData = CopyMenu(out mnuCopyScoresData, mnuCopyScoresData_Click);
            copyWavelengthInfluence = CopyMenu(out toolStripMenuItem1, mnuWavelengthInfluenceContext_Click);

            // Training set page.
            gridTrainingSet = new CustomDataGridView { Name = "gridTrainingSet", Dock = DockStyle.Fill };
            gridTrainingSet.CellValidating += gridTrainingSet_CellValidating;
            gridTrainingSet.RowsRemoved += gridTrainingSet_RowsRemoved;
            tpTrainingSet = new TabPage("Training Set");
            tpTrainingSet.Controls.Add(gridTrainingSet);

            // Reference values page.
            gridReferenceValues = new CustomDataGridView { Name = "gridReferenceValues", Dock = DockStyle.Fill };
            gridReferenceValues.ColumnHeaderMouseDoubleClick += gridReferenceValues_ColumnHeaderMouseDoubleClick;
            gridReferenceValues.KeyDown += gridReferenceValues_KeyDown;
            tpReferenceValues = new TabPage("Reference Values");
            tpReferenceValues.Controls.Add(gridReferenceValues);

            // Model spectra page, with the wavelength hunt panel below the grid.
            gridModelSpectra = new CustomDataGridView { Name = "gridModelSpectra", Dock = DockStyle.Fill };
            label3 = new Label { Text = "Reference Value:", AutoSize = true, Location = new Point(8, 12) };
            cboHuntingReferenceValues = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(130, 8), Width = 200 };
            cboHuntingReferenceValues.SelectedIndexChanged += cboHuntingReferenceValues_SelectedIndexChanged;
            lblMinimumR2 = new Label { Text = "Minimum R²:", AutoSize = true, Location = new Point(8, 50) };
            trkMinimumR2 = new TrackBar { Minimum = 0, Maximum = 100, TickFrequency = 10, Location = new Point(130, 42), Width = 300 };
            trkMinimumR2.ValueChanged += trkMinimumR2_ValueChanged;
            lblMinimumR2Value = new Label { Text = "0.00", AutoSize = true, Location = new Point(440, 50) };
            lblReferenceValueContent = new Label { AutoSize = true, Location = new Point(340, 12) };
            lblWavelengthCorrelationR2 = new Label { Text = "Shading shows the R² of each wavelength with the reference value.", AutoSize = true, Dock = DockStyle.Fill };
            panel4 = new Panel { Location = new Point(8, 90), Size = new Size(500, 22) };
            panel4.Controls.Add(lblWavelengthCorrelationR2);
            lblExcludedWavelengthsCaption = new Label { Text = "Excluded Wavelengths:", AutoSize = true, Location = new Point(0, 4) };
            txtExcludedWavelengths = new TextBox { ReadOnly = true, Location = new Point(150, 0), Width = 340 };
            panel3 = new Panel { Location = new Point(8, 118), Size = new Size(500, 26) };
            panel3.Controls.AddRange(new Control[] { lblExcludedWavelengthsCaption, txtExcludedWavelengths });
            pnlWavelengthHunt = new Panel { Dock = DockStyle.Bottom, Height = 150, Visible = false };
            pnlWavelengthHunt.Controls.AddRange(new Control[] { label3, cboHuntingReferenceValues, lblReferenceValueContent, lblMinimumR2, trkMinimumR2, lblMinimumR2Value, panel4, panel3 });
            splitWavelengthHunt = new Splitter { Dock = DockStyle.Bottom, Visible = false };
            tpModelSpectra = new TabPage("Model Spectra");
            tpModelSpectra.Controls.AddRange(new Control[] { gridModelSpectra, splitWavelengthHunt, pnlWavelengthHunt });

            // Device view page: screen element menu and property grid beside the 400 x 240 preview.
            lstScreenElements = new ToolStripComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220 };
            lstScreenElements.SelectedIndexChanged += lstScreenElements_SelectedIndexChanged;
            mnuAddStaticText = MenuItem("Static Text", mnuAddStaticText_Click);
            mnuAddProgramVariable = MenuItem("Program Variable", mnuAddProgramVariable_Click);
            mnuAddRatioIndex = MenuItem("Ratio Index", mnuAddRatioIndex_Click);
            mnuAddRule = MenuItem("Rule", mnuAddRule_Click);
            macroToolStripMenuItem = MenuItem("Macro", macroToolStripMenuItem_Click);
            mnuAddScreenElement = MenuItem("&Add", null, mnuAddStaticText, mnuAddProgramVariable, mnuAddRatioIndex, mnuAddRule, macroToolStripMenuItem);
            mnuRemoveScreenElement = MenuItem("&Remove", mnuRemoveScreenElement_Click);
            mnuDeviceViewScreenElements = new MenuStrip { Dock = DockStyle.Top };
            mnuDeviceViewScreenElements.Items.AddRange(new ToolStripItem[] { lstScreenElements, mnuAddScreenElement, mnuRemoveScreenElement });
            pgScreenElements = new PropertyGrid { Dock = DockStyle.Fill, ToolbarVisible = false };
            pgScreenElements.PropertyValueChanged += pgScreenElements_PropertyValueChanged;
            pgScreenElements.SelectedObjectsChanged += pgScreenElements_SelectedObjectsChanged;
            pgScreenElements.Validating += pgScreenElements_Validating;
            pnlDeviceViewPropertyGrid = new Panel { Dock = DockStyle.Fill };
            pnlDeviceViewPropertyGrid.Controls.Add(pgScreenElements);
            picPreview = new Panel { Location = new Point(20, 20), Size = new Size(400, 240), BackColor = Color.Black };
            label1 = new Label { Visible = false };
            label2 = new Label { Visible = false };
            lblNofM = new Label { Visible = false };
            Label[] userDefinedTexts = new Label[10];
            for (int i = 0; i < userDefinedTexts.Length; i++)
                userDefinedTexts[i] = new Label { Visible = false };
            lblUserDefinedText1 = userDefinedTexts[0]; lblUserDefinedText2 = userDefinedTexts[1]; lblUserDefinedText3 = userDefinedTexts[2];
            lblUserDefinedText4 = userDefinedTexts[3]; lblUserDefinedText5 = userDefinedTexts[4]; lblUserDefinedText6 = userDefinedTexts[5];
            lblUserDefinedText7 = userDefinedTexts[6]; lblUserDefinedText8 = userDefinedTexts[7]; lblUserDefinedText9 = userDefinedTexts[8];
            lblUserDefinedText10 = userDefinedTexts[9];
            pnlScreenElements = new Panel { Dock = DockStyle.Left, Width = 450 };
            pnlScreenElements.Controls.Add(picPreview);
            pnlScreenElements.Controls.AddRange(new Control[] { label1, label2, lblNofM });
            pnlScreenElements.Controls.AddRange(userDefinedTexts);
            tpDeviceView = new TabPage("Device View");
            tpDeviceView.Controls.AddRange(new Control[] { pnlDeviceViewPropertyGrid, pnlScreenElements, mnuDeviceViewScreenElements });

            // Build and search progress pages.
            lblBuildStatus = new Label { AutoSize = true, Location = new Point(20, 20), Text = "Initializing..." };
            buildProgress = new ProgressBar { Location = new Point(20, 50), Width = 500 };
            btnCancel = new Button { Text = "Cancel", Location = new Point(20, 85) };
            btnCancel.Click += btnCancel_Click;
            tpBuild = new TabPage("Building Model");
            tpBuild.Controls.AddRange(new Control[] { lblBuildStatus, buildProgress, btnCancel });
            lblSearchStatus = new Label { AutoSize = true, Location = new Point(20, 20), Text = "Initializing..." };
            pbSearchProgress = new ProgressBar { Location = new Point(20, 50), Width = 500 };
            btnCancelSearch = new Button { Text = "Cancel", Location = new Point(20, 85) };
            btnCancelSearch.Click += btnCancelSearch_Click;
            tpSearch = new TabPage("Suggesting Spectra");
            tpSearch.Controls.AddRange(new Control[] { lblSearchStatus, pbSearchProgress, btnCancelSearch });

            // Model analysis page: reference value and chart pickers above the one chart shown.
            lblReferenceValues = new Label { Text = "Reference Value:", AutoSize = true, Location = new Point(8, 12) };
            cboAnalysisReferenceValues = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(120, 8), Width = 180 };
            cboAnalysisReferenceValues.SelectedIndexChanged += cboReferenceValues_SelectedIndexChanged;
            lblGraph = new Label { Text = "Graph:", AutoSize = true, Location = new Point(310, 12) };
            cboAnalysisGraph = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(360, 8), Width = 220 };
            cboAnalysisGraph.Items.AddRange(new object[] { "Root Mean Square Error", "Model Linearity", "Prediction Error", "Explained Variance",
                "Regression Coefficients", "Error/Deviation Ratio", "Scores", "Wavelength Influence" });
            cboAnalysisGraph.SelectedIndexChanged += cboGraph_SelectedIndexChanged;
            lstPrincipleComponentsLabel = new Label { Text = "Principle Components:", AutoSize = true, Location = new Point(8, 46) };
            lstPrincipleComponents = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(160, 42), Width = 60 };
            lstPrincipleComponents.SelectedIndexChanged += lstPrincipleComponents_SelectedIndexChanged;
            chkDrawPrincipleComponents = new CheckBox { Text = "Show Principle Components", AutoSize = true, Location = new Point(240, 44), Visible = false };
            chkDrawPrincipleComponents.CheckedChanged += chkDrawPrincipleComponents_CheckedChanged;
            lblPCs = new Label { Text = "PCs:", AutoSize = true, Location = new Point(240, 46), Visible = false };
            lstPC1 = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(280, 42), Width = 50, Visible = false };
            lstPC1.SelectedIndexChanged += lstPC1_SelectedIndexChanged;
            lstPC2 = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(340, 42), Width = 50, Visible = false };
            lstPC2.SelectedIndexChanged += lstPC1_SelectedIndexChanged;
            lblMaxError = new Label { Text = "Max Error:", AutoSize = true, Location = new Point(400, 46), Visible = false };
            trkMaxError = new TrackBar { Minimum = 0, Maximum = 100, Value = 100, TickFrequency = 10, Location = new Point(470, 38), Width = 200, Visible = false };
            panel1 = new Panel { Dock = DockStyle.Top, Height = 80 };
            panel1.Controls.AddRange(new Control[] { lblReferenceValues, cboAnalysisReferenceValues, lblGraph, cboAnalysisGraph, lstPrincipleComponentsLabel,
                lstPrincipleComponents, chkDrawPrincipleComponents, lblPCs, lstPC1, lstPC2, lblMaxError, trkMaxError });
            chartRMSE = NewChart(copyPCData);
            chartModelLinearity = NewChart(copyPCData);
            chartPredictionError = NewChart(copyPredictionErrorMenu);
            chartExplainedVariance = NewChart(copyPCData);
            chartRegressionCoefficients = NewChart(copyReCoData);
            chartRPD = NewChart(copyPCData);
            chartScores = NewChart(copyScoresData);
            chartWavelengthInfluence = NewChart(copyWavelengthInfluence);
            foreach (Chart chart in new[] { chartRMSE, chartModelLinearity, chartExplainedVariance, chartRPD })
            {
                chart.MouseDown += chartPCGraphsCommon_MouseDown;
                chart.MouseMove += chartPCGraphsCommon_MouseMove;
                chart.MouseLeave += chartPCGraphsCommon_MouseLeave;
            }
            chartPredictionError.MouseClick += chartPredictionError_MouseClick;
            chartPredictionError.MouseMove += chart_MouseMove;
            chartRegressionCoefficients.MouseMove += chart_MouseMove;
            chartScores.MouseMove += chartScores_MouseMove;
            chartWavelengthInfluence.MouseMove += chartWavelengthInfluence_MouseMove;
            chartWavelengthInfluence.MouseLeave += chartWavelengthInfluence_MouseLeave;
            tpModelAnalysis = new TabPage("Model Analysis");
            tpModelAnalysis.Controls.AddRange(new Control[] { chartRMSE, chartModelLinearity, chartPredictionError, chartExplainedVariance,
                chartRegressionCoefficients, chartRPD, chartScores, chartWavelengthInfluence, panel1 });

            tcModel = new ModelTabControl { Dock = DockStyle.Fill };
            tcModel.TabPages.AddRange(new[] { tpTrainingSet, tpReferenceValues, tpModelSpectra, tpDeviceView, tpBuild, tpSearch, tpModelAnalysis });
            tcModel.SelectedIndexChanged += tcModel_SelectedIndexChanged;
            pnlTabPanel = new Panel { Dock = DockStyle.Left, Width = 700 };
            pnlTabPanel.Controls.Add(tcModel);
            splitter = new Splitter { Dock = DockStyle.Left, Width = 5 };

            // The spectra graph fills the rest of the window.
            picSpectraGraph = new MultitouchCanvas { Dock = DockStyle.Fill, ContextMenuStrip = graphMenuStrip };
            picSpectraGraph.Paint += picSpectraGraph_Paint;
            picSpectraGraph.MouseUp += picSpectraGraph_MouseUp;
            picSpectraGraph.KeyDown += picSpectraGraph_KeyDown;
            picSpectraGraph.KeyUp += picSpectraGraph_KeyUp;
            picSpectraGraph.DoubleClick += picSpectraGraph_DoubleClick;
            picSpectraGraph.Load += picSpectraGraph_Load;

            // Docking runs from the last control added, so the menus go in last to sit on top.
            ClientSize = new Size(1280, 800);
            Controls.AddRange(new Control[] { picSpectraGraph, splitter, pnlTabPanel, mnuDeviceViewMenu, mnuModelSpectra, mnuReferenceValueMenu, mnuTrainingSetMenu, mnuToolbar });
            MainMenuStrip = mnuToolbar;
            StartPosition = FormStartPosition.CenterScreen;
            Load += Form1_Load;
            FormClosing += Form1_FormClosing;
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
