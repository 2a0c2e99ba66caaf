/*
 * Tests how the form loads, imports, edits, transforms, saves and exports model data. Spectra come
 * from synthetic training sets written by MeasurementFile, whose absorbance grows with the
 * specimen number, and reference values from small CSV files. Expected cell texts and spectrum
 * values can therefore be worked out by hand. Imports go through Import, which refreshes the grids
 * with the form disabled. Private handlers and fields are reached through App.Call and App.Get,
 * and the tests call UpdateModelWithUI to read grid edits back into the model. One test assembles
 * an older training-set layout byte by byte to check record offsets and empty records.
 */
using System;
using System.IO;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;
using DeviceDataLibrary;
using ModelBuilder;
using ModelBuilder.Controls;
using ModelBuilder.Data;
using ModelBuilder.DeviceView;
using Xunit;

namespace Tests
{
    public class ModelDataTests
    {
        /// <summary>
        /// Each test instance gets its own temporary folder.
        /// </summary>
        private readonly string folder = MeasurementFile.TempFolder();

        /// <summary>
        /// Three records a specimen; specimen s has absorbance rising with s, so the reference value
        /// s + 1 is linear in the spectra; aNoise adds measurement noise.
        /// </summary>
        /// <summary>
        /// Imports into the model and shows it in the grids with the form disabled, as the import
        /// menu does, so the grid refill is not read back into the model.
        /// </summary>
        public static void Import(MainForm aForm, Action aImport)
        {
            aForm.Enabled = false;
            aImport();
            App.Call(aForm, "UpdateUIWithModel");
            aForm.Enabled = true;
        }

        /// <summary>
        /// Record i belongs to specimen i / 3 + 1 and holds 0.5 + 0.01k(1 + i/3) + 0.001(i % 3)(k %
        /// 7) at index k: record 3, index 10 gives 0.7. The noise is seeded from i and k, so
        /// repeated calls write identical files.
        /// </summary>
        public static string TrainingSet(string aPath, int aSpecimens, float aNoise = 0)
        {
            return MeasurementFile.WriteTrainingSet(aPath, aSpecimens, i => new MeasurementFile
            {
                ModelName = "Training Set",
                Absorbance = k => 0.5f + 0.01f * k * (1 + i / 3) + 0.001f * (i % 3) * (k % 7) + aNoise * (float)new Random(i * 1000 + k).NextDouble()
            });
        }

        [Fact]
        public void Start_OpensTheBlankModelWithItsGridsAndDefaultScreen()
        {
            MainForm form = App.Start();

            TabControl tabs = App.Get<TabControl>(form, "tcModel");
            // A blank model opens with four tabs and a training-set grid of three fixed columns
            // plus 306 wavelength columns from 285 nm. It also has one numbered reference column
            // and the default 729 - 975 nm spectra range.
            Assert.Equal(new[] { "Training Set", "Reference Values", "Model Spectra", "Device View" }, tabs.TabPages.Cast<TabPage>().Select(t => t.Text));
            CustomDataGridView trainingSet = App.Get<CustomDataGridView>(form, "gridTrainingSet");
            Assert.Equal(new[] { "Exclude", "Specimen #", "Spectra Name", "285 nm" }, trainingSet.Columns.Cast<DataGridViewColumn>().Take(4).Select(c => c.HeaderText));
            Assert.Equal(3 + 306, trainingSet.Columns.Count);
            Assert.Equal("1", trainingSet.Rows[0].Cells[1].Value);
            CustomDataGridView referenceValues = App.Get<CustomDataGridView>(form, "gridReferenceValues");
            Assert.Equal("Reference Value #1", referenceValues.Columns[1].HeaderText);
            CustomDataGridView modelSpectra = App.Get<CustomDataGridView>(form, "gridModelSpectra");
            Assert.Equal("Spectra for Reference Value #1", modelSpectra.Rows[0].HeaderCell.Value);
            Assert.Equal("729 - 975 nm", modelSpectra.Rows[0].Cells[0].Value);

            // The screen designer lists ten elements and lays out a 400 × 240 preview filled with
            // sample values.
            ToolStripComboBox elements = App.Get<ToolStripComboBox>(form, "lstScreenElements");
            Assert.Equal(10, elements.Items.Count);
            Assert.Equal("Simulated Device State", elements.Items[0]);
            Panel preview = App.Get<Panel>(form, "picPreview");
            Assert.Equal(new Size(400, 240), preview.Size);
            Assert.Contains(preview.Controls.Cast<Control>(), c => c.Name == "PredictionValueVariable" && c.Text == "12.34");
            Assert.Contains(preview.Controls.Cast<Control>(), c => c.Name == "FilenameVariable" && c.Text == "Filename: Measurement_0001.f75");
        }

        [Fact]
        public void ImportTrainingSetV2_ReadsTrainingSetsAndMeasurementsAndAppendsSpecimens()
        {
            MainForm form = App.Start();
            string set = TrainingSet(Path.Combine(folder, "set.f750ts"), 2);
            string measurement = new MeasurementFile { FirstWavelength = 300, NumberOfWavelengths = 10 }.Write(Path.Combine(folder, "m.f750dat"));

            Import(form, () =>
            {
                // The first two imports read the same two-specimen set. With 2 as its last
                // argument, the second comes out as specimens 3 and 4, appended after the first,
                // and the single measurement file gets specimen 0.
                form.currentModel.ImportTrainingSetV2(ExportDataUtils.ExportType.FirstDerivativeAbsorbanceSpectra, false, new[] { set }, true, false, 1, 0);
                form.currentModel.ImportTrainingSetV2(ExportDataUtils.ExportType.FirstDerivativeAbsorbanceSpectra, false, new[] { set }, false, false, 1, 2);
                form.currentModel.ImportTrainingSetV2(ExportDataUtils.ExportType.AbsorbanceSpectra, true, new[] { measurement }, false, false, 0, 0);
            });

            var rows = form.currentModel.TrainingSetRows;
            Assert.Equal(new[] { 1, 1, 1, 2, 2, 2, 3, 3, 3, 4, 4, 4, 0 }, rows.Select(r => r.SpecimenNumber));
            // A specimen's three records are named for the three temperatures, in file order.
            Assert.Equal(new[] { "Min Temp", "Mid Temp", "Max Temp" }, rows.Take(3).Select(r => r.Name));
            // The first-derivative import is expected to read the third absorbance block: record
            // 3, index 10 is 3 × 0.7 = 2.1. Spectra must be the very array FirstDerivativeSpectra
            // holds.
            Assert.Equal(3 * (0.5f + 0.01f * 10 * 2), rows[3].Spectra[10], 5);
            Assert.Same(rows[3].FirstDerivativeSpectra, rows[3].Spectra);
            Assert.Equal("m.f750dat", rows[12].Name);
            // The measurement starts at 300 nm = 285 + 3·5. Index 4 lies before its data and stays
            // 0, while index 6 holds Absorbance(1) = 0.501.
            Assert.Equal(0f, rows[12].Spectra[4]);
            Assert.Equal(0.501f, rows[12].Spectra[6], 5);
            CustomDataGridView grid = App.Get<CustomDataGridView>(form, "gridTrainingSet");
            // The grid shows one row more than the model's 13. Row 3 is flagged because no
            // reference values were imported.
            Assert.Equal(13 + 1, grid.Rows.Count);
            Assert.Equal("No reference value exists for this specimen", grid.Rows[3].ErrorText);

            // A measurement file that cannot be read adds no row.
            form.currentModel.ImportTrainingSetV2(ExportDataUtils.ExportType.AbsorbanceSpectra, true, new[] { Path.Combine(folder, "missing.f750dat") }, false, false, 0, 0);
            Assert.Equal(13, form.currentModel.TrainingSetRows.Count);
        }

        [Fact]
        public void ImportTrainingSet_ReadsOldDeviceExportsAndExcludesEmptyRecords()
        {
            // Count byte 0, a UInt16 specimen count, then 16383-byte records from byte 2 on; record
            // 4's timestamp is 0, which counts as empty.
            byte[] file = new byte[2 + 6 * 16383 + 2];
            // Byte 0 stays 0 as the count byte, and bytes 1 and 2 hold the specimen count 2.
            BitConverter.GetBytes((ushort)2).CopyTo(file, 1);
            for (int record = 0; record < 6; record++)
            {
                /// <summary>
                /// Within each record: ticks at +2, first wavelength 285 at +15, wavelength count
                /// 306 at +17. Spectra floats start at +35 + 10240 + 4·306, with value record +
                /// j/1000 at pixel j.
                /// </summary>
                int start = 2 + record * 16383;
                long ticks = record == 4 ? 0 : new DateTime(2015, 3, 4).Ticks - new DateTime(1601, 1, 1).Ticks;
                BitConverter.GetBytes(ticks).CopyTo(file, start + 2);
                BitConverter.GetBytes((ushort)285).CopyTo(file, start + 15);
                BitConverter.GetBytes((ushort)306).CopyTo(file, start + 17);
                for (int j = 0; j < 306; j++)
                    BitConverter.GetBytes(record + j / 1000f).CopyTo(file, start + 35 + 10240 + 4 * 306 + 4 * j);
            }
            string path = Path.Combine(folder, "old.f750ts");
            File.WriteAllBytes(path, file);
            F750ModelFileData model = new F750ModelFileData();

            // Only record 4, with its zero timestamp, counts as empty.
            Assert.Equal(1, model.GetEmptyTrainingSetRowCount(path));
            model.ImportTrainingSet(path, true, true, 0, 10);

            // Specimens are numbered from the offset 10 plus 1. The empty Mid Temp record 4 is
            // left out, so specimen 12 has only Min and Max.
            Assert.Equal(new[] { 11, 11, 11, 12, 12 }, model.TrainingSetRows.Select(r => r.SpecimenNumber));
            Assert.Equal(new[] { "Min Temp", "Mid Temp", "Max Temp", "Min Temp", "Max Temp" }, model.TrainingSetRows.Select(r => r.Name));
            Assert.Equal(0f, model.TrainingSetRows[1].Spectra[19]);
            // Record 1 is expected to hold 0 at index 19 and 1 + 20/1000 = 1.02 at index 20. Row 4
            // is record 5, whose absorbance at index 20 is 5.02.
            Assert.Equal(1.02f, model.TrainingSetRows[1].Spectra[20], 5);
            Assert.Equal(5.02f, model.TrainingSetRows[4].AbsorbanceSpectra[20], 5);

            // A later record that starts with a nonzero byte has its header one byte further on.
            file[2 + 5 * 16383] = 1;
            // Array.Copy handles overlapping ranges as if through a temporary buffer, so record 5
            // moves one byte later intact. The 16000 bytes cover its spectra, which end near
            // +12700, and the file's two spare trailing bytes give room.
            Array.Copy(file, 2 + 5 * 16383 + 1, file, 2 + 5 * 16383 + 2, 16000);
            File.WriteAllBytes(path, file);
            // Read again with different flags, the file gives six rows and row 5 still holds 5.02.
            // The one-byte shift was therefore followed.
            model.ImportTrainingSet(path, true, false, 0, 10);
            Assert.Equal(6, model.TrainingSetRows.Count);
            Assert.Equal(5.02f, model.TrainingSetRows[5].Spectra[20], 5);
        }

        [Fact]
        public void ImportReferenceValues_ReadsHeaderAndValuesOrAppendsNumberedColumns()
        {
            MainForm form = App.Start();
            string withHeader = Path.Combine(folder, "rv.csv");
            // The header has spaces after its commas, which the column titles keep. The values use
            // decimal points.
            File.WriteAllText(withHeader, "Specimen #, Dry Matter, TSS\n1, 3.1, 5.6\n2, 3.5, 5.8\n");
            string noHeader = Path.Combine(folder, "rv2.csv");
            File.WriteAllText(noHeader, "1, 4.5\n");

            var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            Import(form, () =>
            {
                // Decimal points are read as such where the machine writes decimal commas.
                System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
                form.currentModel.ImportReferenceValues(withHeader, true, true);
                // The header-less file adds a second row for specimen 1 with a single value; its
                // missing second cell shows as empty text.
                form.currentModel.ImportReferenceValues(noHeader, false, false);
                // The culture goes back before Import refreshes the grids, so the cell texts are
                // formatted in the original culture.
                System.Threading.Thread.CurrentThread.CurrentCulture = culture;
            });

            Assert.Equal(new[] { " Dry Matter", " TSS" }, form.currentModel.KnownValueColumns.Select(c => c.Title));
            Assert.Equal(new[] { 1, 2, 1 }, form.currentModel.KnownValueRows.Select(r => r.SpecimenNumber));
            Assert.Equal(new[] { 3.5f, 5.8f }, form.currentModel.KnownValueRows[1].Values);
            CustomDataGridView grid = App.Get<CustomDataGridView>(form, "gridReferenceValues");
            // Values are shown with two decimals.
            Assert.Equal("5.80", grid.Rows[1].Cells[2].Value);
            Assert.Equal("", grid.Rows[2].Cells[2].Value);

            // Two columns may share a title.
            File.WriteAllText(withHeader, "Specimen #,Brix,Brix\n1,3,4\n");
            // Two columns both titled Brix must stay separate through a grid round trip, so 3 and
            // 4 come back in their own columns.
            Import(form, () => form.currentModel.ImportReferenceValues(withHeader, true, true));
            App.Call(form, "UpdateModelWithUI");
            Assert.Equal(new[] { 3f, 4f }, form.currentModel.KnownValueRows[0].Values.Take(2));
        }

        [Fact]
        public void EditingTheGrids_UpdatesTheModel()
        {
            MainForm form = App.Start();
            Import(form, () =>
            {
                form.currentModel.ImportTrainingSetV2(ExportDataUtils.ExportType.SecondDerivativeAbsorbanceSpectra, false, new[] { TrainingSet(Path.Combine(folder, "set.f750ts"), 2) }, true, false, 2, 0);
                form.currentModel.ImportReferenceValues(WriteReferenceValues(2), true, true);
            });
            CustomDataGridView trainingSet = App.Get<CustomDataGridView>(form, "gridTrainingSet");
            CustomDataGridView referenceValues = App.Get<CustomDataGridView>(form, "gridReferenceValues");
            CustomDataGridView modelSpectra = App.Get<CustomDataGridView>(form, "gridModelSpectra");

            // Cells are set as text, as a user would type them, and UpdateModelWithUI reads them
            // back.
            trainingSet.Rows[1].Cells[0].Value = "True";
            trainingSet.Rows[2].Cells[1].Value = "7";
            modelSpectra.Rows[0].Cells[0].Value = "700-800";
            float lastValue = form.currentModel.TrainingSetRows[0].Spectra[305];
            App.Call(form, "UpdateModelWithUI");
            Assert.True(form.currentModel.TrainingSetRows[1].Exclude, "row not excluded");
            Assert.Equal(7, form.currentModel.TrainingSetRows[2].SpecimenNumber);
            // Index 305 is the last of the 306 wavelength columns, and its value must survive the
            // round trip through grid text.
            Assert.Equal(lastValue, form.currentModel.TrainingSetRows[0].Spectra[305]);

            // A row with fewer spectrum values shows zeros past its end.
            Import(form, () => form.currentModel.TrainingSetRows[4].Spectra = new[] { 9f });
            // A one-value spectrum shows 9 in the first wavelength cell and 0 in the next.
            Assert.Equal("9", trainingSet.Rows[4].Cells[3].Value);
            Assert.Equal("0", trainingSet.Rows[4].Cells[4].Value);

            // A pasted block whose first line holds the wavelength captions starts at its data.
            Clipboard.SetText("\t\t\t" + string.Join("\t", Enumerable.Range(0, 306).Select(k => (285 + 3 * k) + " nm")) + "\r\nFalse\t8\tPasted\t1.5\t2.5\r\n");
            // The caption line's three leading tabs skip the Exclude, Specimen # and Spectra Name
            // columns. The data line fills those three plus two spectrum values, with 1.5 and 2.5
            // at indexes 0 and 1. Pasting starts at the current cell, here the top-left one.
            trainingSet.CurrentCell = trainingSet[0, 0];
            Assert.Empty(App.Answering(() => App.Call(trainingSet, "gridShared_KeyDown", trainingSet, new KeyEventArgs(Keys.Control | Keys.V))));
            Assert.Equal(new object[] { 8, "Pasted", 2.5f }, new[] { form.currentModel.TrainingSetRows[0].SpecimenNumber, (object)form.currentModel.TrainingSetRows[0].Name, form.currentModel.TrainingSetRows[0].Spectra[1] });
            SpectraRange range = form.currentModel.SpectraRangeRows[0].SpectraRanges[0];
            // Typed ends land on the 285 + 3k grid: 700 becomes 702 (k = 139) and 800 becomes 801
            // (k = 172).
            Assert.Equal("702 - 801 nm", range.Range);
            Assert.Equal(139, range.FirstPixel);

            object[] typed = { "1000 - 900nm" };
            Assert.True((bool)App.Call(form, "ValidateModelSpectraRange", typed));
            // Reversed ends are put in order and the space before nm restored, and 1000 becomes
            // 1002 = 285 + 3·239. The result comes back through the argument array.
            Assert.Equal("900 - 1002 nm", typed[0]);
            Assert.False((bool)App.Call(form, "ValidateModelSpectraRange", new object[] { "not a range" }));

            // Rename the second reference column by double-clicking its header; a duplicate is refused.
            App.Call(form, "gridReferenceValues_ColumnHeaderMouseDoubleClick", referenceValues, new DataGridViewCellMouseEventArgs(2, -1, 0, 0, new MouseEventArgs(MouseButtons.Left, 2, 0, 0, 0)));
            TextBox editBox = App.Get<TextBox>(form, "referenceValuesColumnHeaderEditBox");
            editBox.Text = "dry matter";
            var refused = new System.ComponentModel.CancelEventArgs();
            // dry matter is refused although its case differs from Dry Matter, so titles are
            // compared without regard to case.
            App.Call(form, "referenceValuesColumnHeaderEditBox_Validating", editBox, refused);
            Assert.True(refused.Cancel, "duplicate name accepted");
            editBox.Text = "Sugar";
            App.Call(form, "referenceValuesColumnHeaderEditBox_Validated", editBox, EventArgs.Empty);
            // Column 2 in the double-click was the second reference column, TSS, which Sugar now
            // replaces.
            Assert.Equal("Sugar", form.currentModel.KnownValueColumns[1].Title);

            // Resetting the first reference column from its right-click menu empties it, and the
            // grid drops empty columns.
            App.Call(form, "gridReferenceValuesResetCol_MouseDown", new ToolStripMenuItem("Reset Dry Matter"), null);
            // The menu item's text names the column. After the reset only Sugar remains, and
            // specimen 2's TSS value 4.6 + 1.2 = 5.8 moves to index 0.
            Assert.Equal(new[] { "Sugar" }, form.currentModel.KnownValueColumns.Select(c => c.Title));
            Assert.Equal(5.8f, form.currentModel.KnownValueRows[1].Values[0]);

            // Removing a column from its right-click menu removes that column and its spectra row.
            App.Call(form, "gridReferenceValuesRemoveCol_MouseDown", new ToolStripMenuItem("Remove Sugar"), null);
            // Removing the last column also removes its spectra range row.
            Assert.Empty(form.currentModel.KnownValueColumns);
            Assert.Empty(form.currentModel.SpectraRangeRows);
        }

        public string WriteReferenceValues(int aSpecimens)
        {
            // Rows are s, s + 1 and 4.6 + 0.6s, as in ModelBuildTests, and each call overwrites
            // the file.
            string path = Path.Combine(folder, "values.csv");
            File.WriteAllLines(path, new[] { "Specimen #,Dry Matter,TSS" }.Concat(Enumerable.Range(1, aSpecimens).Select(s => s + "," + (s + 1) + "," + (4.6 + s * 0.6))));
            return path;
        }

        [Fact]
        public void TransformMenu_SwitchesEveryRowsSpectra()
        {
            MainForm form = App.Start();
            Import(form, () => form.currentModel.ImportTrainingSetV2(ExportDataUtils.ExportType.SecondDerivativeAbsorbanceSpectra, false, new[] { TrainingSet(Path.Combine(folder, "set.f750ts"), 1) }, true, false, 2, 0));

            // After switching to ABS, every row's Spectra is its absorbance series, and only the
            // chosen menu item is checked. Record 0 at index 10 is 0.5 + 0.1 = 0.6.
            App.Call(form, "mnuTransformSpectra_Click", App.Get<ToolStripMenuItem>(form, "mnuTransformABS"), null);

            Assert.Equal("Absorbance", form.currentModel.CurrentSpectraType);
            Assert.All(form.currentModel.TrainingSetRows, r => Assert.Equal(r.AbsorbanceSpectra, r.Spectra));
            Assert.Equal(0.6f, form.currentModel.TrainingSetRows[0].Spectra[10], 5);
            Assert.True(App.Get<ToolStripMenuItem>(form, "mnuTransformABS").Checked);
            Assert.False(App.Get<ToolStripMenuItem>(form, "mnuTransform2DA").Checked);

            // An excluded row keeps a ticked box through the grid's refill.
            CustomDataGridView trainingSet = App.Get<CustomDataGridView>(form, "gridTrainingSet");
            // The tick is set as a bool. The transform must carry it into the model and keep it
            // after refilling the grid.
            trainingSet.Rows[1].Cells[0].Value = true;
            App.Call(form, "mnuTransformSpectra_Click", App.Get<ToolStripMenuItem>(form, "mnuTransform1DA"), null);
            // First derivative reads the third block: 3 × 0.6 = 1.8.
            Assert.Equal(1.8f, form.currentModel.TrainingSetRows[0].Spectra[10], 5);
            Assert.True(form.currentModel.TrainingSetRows[1].Exclude, "row not excluded");
            Assert.Equal((object)true, trainingSet.Rows[1].Cells[0].Value);
        }

        [Fact]
        public void SaveAndOpen_RoundTripTheModelFile()
        {
            MainForm form = App.Start();
            Import(form, () =>
            {
                form.currentModel.ImportTrainingSetV2(ExportDataUtils.ExportType.SecondDerivativeAbsorbanceSpectra, false, new[] { TrainingSet(Path.Combine(folder, "set.f750ts"), 2) }, true, false, 2, 0);
                form.currentModel.ImportReferenceValues(WriteReferenceValues(2), true, true);
            });
            App.Call(form, "mnuTransformSpectra_Click", App.Get<ToolStripMenuItem>(form, "mnuTransform1DA"), null);
            // A static label, a screen rule and a ratio label all go into ScreenElements. After
            // loading, the rule is expected in ScreenRules, with its ActionDetails typed to match
            // its action.
            form.currentModel.ScreenElements.Add(new StaticTextLabel { Name = "Greeting", Text = "Hello", Location = new Point(5, 100) });
            form.currentModel.ScreenElements.Add(new ScreenRule { Name = "HideModel", Action = ScreenRule.ScreenRuleActionType.HideScreenElement });
            form.currentModel.ScreenElements.Add(new RatioIndexLabel { Name = "Ratio", Formula = "A[700] / A[900]" });
            string path = Path.Combine(folder, "model.modelBuilder");

            Assert.Empty(App.Answering(() => Assert.True((bool)App.Call(form, "SaveModel", path))));
            // The saved file begins with version byte 6.
            Assert.Equal(6, File.ReadAllBytes(path)[0]);
            App.Call(form, "LoadFilePath", path);

            F750ModelFileData model = form.currentModel;
            Assert.Equal(6, model.TrainingSetRows.Count);
            Assert.Equal("FirstDerivative", model.CurrentSpectraType);
            Assert.Equal(model.TrainingSetRows[4].FirstDerivativeSpectra, model.TrainingSetRows[4].Spectra);
            Assert.Equal(new[] { "Dry Matter", "TSS" }, model.KnownValueColumns.Select(c => c.Title));
            Assert.Equal(model.KnownValueColumns[1].ID, model.SpectraRangeRows[1].KnownValueID);
            Assert.Equal("729 - 975 nm", model.SpectraRangeRows[1].SpectraRanges[0].Range);
            Assert.Equal(5.8f, model.KnownValueRows[1].Values[1], 4);
            StaticTextLabel greeting = model.ScreenElements.OfType<StaticTextLabel>().Single(e => e.Name == "Greeting");
            Assert.Equal(new Point(5, 100), greeting.Location);
            Assert.Equal(ScreenRule.ScreenRuleActionType.HideScreenElement, model.ScreenRules.Single().Action);
            Assert.IsType<ScreenRule.HideScreenElementAction>(model.ScreenRules.Single().ActionDetails);
            Assert.Equal("HideModel", model.ScreenRules.Single().Name);
            Assert.Contains(model.ScreenElements, e => e.Name == "PredictionValueVariable");
            Assert.Equal("A[700] / A[900]", model.ScreenElements.OfType<RatioIndexLabel>().Single(e => e.Name == "Ratio").Formula);
            Assert.Equal("Simulated Device State", model.SimulatedEnvironment.Name);

            // A model saved before the transform series holds only the Spectra of each row.
            byte[] saved = File.ReadAllBytes(path);
            // ASCII decoding maps each byte to one char, so the index of the XML declaration is
            // also its byte offset.
            int xmlStart = System.Text.Encoding.ASCII.GetString(saved).IndexOf("<?xml");
            // The backreference makes each removed element close with the name it opened with. The
            // bytes before the XML are kept as saved.
            string xml = System.Text.RegularExpressions.Regex.Replace(System.Text.Encoding.UTF8.GetString(saved, xmlStart, saved.Length - xmlStart),
                "<(Absorbance|FirstDerivative|SecondDerivative)Spectra>[^<]*</\\1Spectra>\\s*", "");
            File.WriteAllBytes(path, saved.Take(xmlStart).Concat(System.Text.Encoding.UTF8.GetBytes(xml)).ToArray());
            // Loaded without the per-type series, each row's second-derivative series is expected
            // to equal its Spectra.
            Assert.All(F750ModelFileData.Load(path).TrainingSetRows, r => Assert.Equal(r.Spectra, r.SecondDerivativeSpectra));
        }

        [Fact]
        public void SaveDialog_RefusesPathsWithSymbolsOrAccents()
        {
            MainForm form = App.Start();
            SaveFileDialog dialog = App.Get<SaveFileDialog>(form, "saveModelDialog");
            var plain = new System.ComponentModel.CancelEventArgs();
            var accented = new System.ComponentModel.CancelEventArgs();

            dialog.FileName = Path.Combine(folder, "model_1.modelBuilder");
            // Both names go through the dialog's FileOk handler. Only the name with è is
            // cancelled, and it shows exactly one message.
            App.Answering(() => App.Call(form, "saveModelDialog_FileOk", dialog, plain));
            dialog.FileName = Path.Combine(folder, "modèle.modelBuilder");
            var messages = App.Answering(() => App.Call(form, "saveModelDialog_FileOk", dialog, accented));

            Assert.False(plain.Cancel);
            Assert.True(accented.Cancel);
            Assert.Equal(new[] { "File names or File path cannot contain symbols or diacritic characters." }, messages);
        }

        [Fact]
        public void ExportCSV_WritesSpecimensNamesReferenceValuesAndSpectra()
        {
            MainForm form = App.Start();
            form.currentModel.ImportTrainingSetV2(ExportDataUtils.ExportType.AbsorbanceSpectra, false, new[] { TrainingSet(Path.Combine(folder, "set.f750ts"), 2) }, true, false, 0, 0);
            // Only specimen 1 gets reference values.
            form.currentModel.ImportReferenceValues(WriteReferenceValues(1), true, true);
            string path = Path.Combine(folder, "export.csv");

            App.Call(form, "ExportCSV", form.currentModel, path, "export");

            string[] lines = File.ReadAllLines(path);
            // Six records make six data lines after the header, and the spectrum columns are
            // headed by wavelength.
            Assert.StartsWith("Specimen, Name, Dry Matter, TSS, 285, 288,", lines[0]);
            Assert.Equal(7, lines.Length);
            // Record 0 at index 1 is 0.5 + 0.01 = 0.51. Record 3, the first of specimen 2, has 0.5
            // + 0.02 = 0.52 there.
            Assert.StartsWith("1,#1 - Min Temp, 2, 5.2, 0.5, 0.51,", lines[1]);
            // Specimen 2 has no reference values, so its cells stay empty.
            Assert.StartsWith("2,#2 - Min Temp, , , 0.5, 0.52,", lines[4]);
        }
    }
}
