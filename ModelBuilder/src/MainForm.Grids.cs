/*
 * Keeps the form's training set grid and model spectra grid in step with currentModel, and draws
 * and hit-tests the spectra graph. SyncTrainingSetGridWithModel rebuilds the training grid from
 * the model's training rows and flags specimens that have no known value row.
 * SyncModelSpectraGridWithModel first prunes and fills currentModel.SpectraRangeRows against
 * KnownValueColumns, then rebuilds the range grid, adding a trailing blank column for new input.
 * An edited range cell is snapped onto ModelWavelengths by ValidateModelSpectraRange, then the
 * model is updated and the graph redrawn. getPointsFromValues turns one spectrum into graph
 * points, and the Ctrl-click handler reuses it to find and select the training row whose line is
 * under the cursor.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Collections.Generic;
using ModelBuilder.Data;
using ModelBuilder.Controls;

namespace ModelBuilder {
    /// <summary>
    /// This is the main form for the F750L Model Builder application.
    /// </summary>
    public partial class MainForm : Form {
        /// <summary>
        /// Applies the Training Set Grid changes to the currentModel instance.
        /// </summary>
        public void SyncTrainingSetGridWithModel() {
            // One grid row per model training row; the rows are built off-grid and added in a
            // single AddRange call after the loop.
            DataGridViewRow[] rows = new DataGridViewRow[currentModel.TrainingSetRows.Count];
            // Reused for every row; the slots from 3 up hold spectrum points and are all rewritten
            // for each row, so no value carries over from the previous row.
            string[] values = new string[309];
            TrainingSetRow currentRow = null;
            // Existing grid rows are dropped first, so a sync is a full replacement and not a
            // merge.
            this.gridTrainingSet.Rows.Clear();
            int index;
            int index2;

            for (index = 0; index < rows.Count(); index++) {
                // If the lookup throws, a fresh TrainingSetRow for the model is shown in its
                // place, so the grid keeps the same row count.
                try {
                    currentRow = currentModel.TrainingSetRows[index];
                } catch {
                    currentRow = new TrainingSetRow(this.currentModel);
                }

                rows[index] = new DataGridViewRow();
                rows[index].HeaderCell.Value = "";
                rows[index].MinimumHeight = 40;
                rows[index].Resizable = DataGridViewTriState.False;
                // The row ID in Tag lets later code map a grid row back to its model row without
                // relying on grid position.
                rows[index].Tag = currentRow.ID;
                values[EXCLUDE_FROM_TRAINING] = currentRow.Exclude.ToString();
                // Excluded rows are drawn in gray text so they stand apart from rows used in
                // training.
                if (currentRow.Exclude == true) {
                    rows[index].DefaultCellStyle.ForeColor = Color.Gray;
                }
                else {
                    rows[index].DefaultCellStyle.ForeColor = Color.Black;
                }
                values[SPECIMEN_NO] = currentRow.SpecimenNumber.ToString();
                values[SPECTRA_NAME] = currentRow.Name;

                // For example, a 200-point spectrum fills columns 3 to 202 from points 0 to 199,
                // and columns 203 to 308 get "0".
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

                // CreateCells assigns the values to cells in column order, so the array order must
                // match the grid's column layout.
                rows[index].CreateCells(this.gridTrainingSet, values);
                // Mono's check box cell draws only a bool true as ticked, not the string "True".
                rows[index].Cells[EXCLUDE_FROM_TRAINING].Value = currentRow.Exclude;
            }

            // AddRange is skipped for an empty model, so the grid is simply left cleared.
            if (rows.Count() != 0)
                this.gridTrainingSet.Rows.AddRange(rows);

            // Second pass over the added rows, reading specimen numbers back from the cells; a
            // missing or non-integer value fails TryParse and the row gets no error text.
            foreach (DataGridViewRow row in this.gridTrainingSet.Rows) {
                int specimenNumber = 0;
                if (int.TryParse(row.Cells[SPECIMEN_NO] == null || row.Cells[SPECIMEN_NO].Value == null ? "" : row.Cells[SPECIMEN_NO].Value.ToString(), out specimenNumber)) {
                    if (this.currentModel.KnownValueRows.Count(x => x.SpecimenNumber == specimenNumber) == 0) {
                        // Setting ErrorText makes the grid show an error marker on this row; the
                        // rule is that every specimen should have at least one known value row.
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
            // Columns 0 and 2 take free text; every other column must be numeric or blank, and any
            // exception cancels the edit so the cell stays in edit mode.
            try {
                if (e.ColumnIndex > 0 &&
                    e.ColumnIndex != 2) //Not the exclude flag or the Name Field
                    ValidateNumericCell(sender, e);
            
            } //Happens if the value is not something we want to allow
            catch (Exception) {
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
            // A fixed header height, since header resizing is disabled just above.
            this.gridModelSpectra.ColumnHeadersHeight = 45;

            //Adjust horizontal width of vertical headers
            this.gridModelSpectra.RowHeadersWidth = 30;
            // Row header width is fixed here but recomputed from the label widths each time the
            // grid is synced.
            this.gridModelSpectra.RowHeadersWidthSizeMode =
                DataGridViewRowHeadersWidthSizeMode.DisableResizing;

            this.gridModelSpectra.AutomaticColumnPrefix = "Range";
            this.gridModelSpectra.AllowUserToAddRows = false;
            this.gridModelSpectra.AllowUserToDeleteRows = false;

            // One "Range #1" column and one empty row give the user a cell to type in before any
            // model sync has run.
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

            // Wiring the handler here means each call of this method attaches it once more, so the
            // setup is meant to run once per grid.
            this.gridModelSpectra.CellValidating +=
                new DataGridViewCellValidatingEventHandler(gridModelSpectra_CellValidating);
        }

        /// <summary>
        /// Applies the Model Spectra Grid changes to the currentModel instance.
        /// </summary>
        private void SyncModelSpectraGridWithModel() {
            // Orphans are collected first and removed after the scan, so the collection is not
            // changed while the foreach is enumerating it.
            List<SpectraRangeRow> orphanedSpectraRows = new List<SpectraRangeRow>();

            //Remove data in Spectra list for those columns that no longer exist
            foreach (SpectraRangeRow row in this.currentModel.SpectraRangeRows) {
                // A range row is an orphan when no known value column has its KnownValueID any
                // longer.
                if (this.currentModel.KnownValueColumns.Count(x => x.ID == row.KnownValueID) == 0) {
                    orphanedSpectraRows.Add(row);
                }
            }
            // Removes the first pending entry from the model and from this list until the list is
            // empty.
            while (orphanedSpectraRows.Count > 0) {
                this.currentModel.SpectraRangeRows.Remove(orphanedSpectraRows[0]);
                orphanedSpectraRows.RemoveAt(0);
            }

            //Remove blank cells
            foreach (SpectraRangeRow row in this.currentModel.SpectraRangeRows) {
                // Same collect-then-remove pattern for each row's ranges.
                List<SpectraRange> emptyRanges = new List<SpectraRange>();
                foreach (SpectraRange range in row.SpectraRanges) {
                    // Only an exact empty string counts as blank here; text made only of spaces is
                    // kept.
                    if (range.Range == "")
                        emptyRanges.Add(range);
                }
                foreach (SpectraRange range in emptyRanges) {
                    row.SpectraRanges.Remove(range);
                } 
            }

            //Make sure that newly added properties are added to the Spectra list
            foreach (KnownValueColumn col in this.currentModel.KnownValueColumns) {
                // After this pass each known value column has at least one range row whose
                // KnownValueID matches it.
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
            int maxSpectraColumns = 1;
            // Rows are read by the same position as KnownValueColumns, so the two lists are
            // treated as parallel. Example: rows with 2, 3 and 1 ranges give maxSpectraColumns 3;
            // the start value of 1 means an empty model still gets one column.
            for (int index = 0; index < this.currentModel.KnownValueColumns.Count(); index++) {
                for (int index2 = 0; index2 < this.currentModel.SpectraRangeRows[index].SpectraRanges.Count(); index2++) {
                    if (this.currentModel.SpectraRangeRows[index].SpectraRanges.Count() > maxSpectraColumns)
                        maxSpectraColumns = 
                            this.currentModel.SpectraRangeRows[index].SpectraRanges.Count();
                    
                } 
            }
            // Looks for any row with a non-empty range in the first maxSpectraColumns slots; if
            // one is found, one extra column is added for entering a new range. With ranges found
            // and a maximum of 3, the grid gets 4 columns; with none it keeps 1.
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
            if (!emptyRow)
                maxSpectraColumns += 1; 
            
            //Clear and rebuild the grid control contents
            this.gridModelSpectra.Columns.Clear();

            // Columns are rebuilt from scratch with headers "Range #1", "Range #2" and so on, one
            // per computed column.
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
            // This Graphics object is used only to measure the row header labels and is disposed
            // once all rows are built.
            Graphics g = this.gridModelSpectra.CreateGraphics();
            this.gridModelSpectra.Rows.Clear();
            // rows was sized by KnownValueColumns, while the labels come from
            // KnownValueColumns[index], so range rows and columns are paired by position.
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
                // A row with no ranges shows a default range, and a matching SpectraRange is added
                // to the model, so the next sync finds one range in this row.
                if (spectraRow.SpectraRanges.Count == 0) {
                    string[] values = new string[]{
                        "729 - 975 nm"};
                    rows[index].CreateCells(this.gridModelSpectra, values);

                    SpectraRange newRange = new Data.SpectraRange(spectraRow);
                    newRange.Range = "729nm - 975 nm";
                    spectraRow.SpectraRanges.Add(newRange);
                }
                else {
                    // Slots past the row's own ranges stay null; the last slot is set to "" so the
                    // trailing input column is blank. Example: 4 columns and 2 ranges give [r0,
                    // r1, null, ""].
                    string[] values = new string[maxSpectraColumns];
                    for (int index2 = 0; index2 < maxSpectraColumns; index2++) {
                        if ((spectraRow.SpectraRanges.Count - 1) >= index2)
                            values[index2] = spectraRow.SpectraRanges[index2].Range;
                    }
                    if (spectraRow.SpectraRanges.Count < maxSpectraColumns)
                        values[values.Length - 1] = "";
                    rows[index].CreateCells(this.gridModelSpectra, values);
                } 
            }
            g.Dispose();

            this.gridModelSpectra.Rows.AddRange(rows);
            // The header width is the widest measured label plus 40 px, and the grid width is the
            // sum of its column widths plus that header width plus 20 px.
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
                // While the form is disabled, edits are taken as typed with no checks and no model
                // update.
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

                // The value is passed by reference; on success it comes back rewritten as the
                // snapped range text.
                string value = e.FormattedValue.ToString();
                e.Cancel = !ValidateModelSpectraRange(ref value);
                // On a failed check the edit is still accepted: blank input is kept as entered,
                // and any other text is replaced by "". A cell left as "" is removed by the next
                // model sync.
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
                    // A valid range is written back in its snapped form, both to the cell and to
                    // the open editor, so the user sees the adjusted wavelengths right away.
                    this.gridModelSpectra.Rows[e.RowIndex].Cells[e.ColumnIndex].Value = value;
                    this.gridModelSpectra.EditingControl.Text = value;
                    this.gridModelSpectra.UpdateCellValue(e.ColumnIndex, e.RowIndex);
                }

                // The model is updated and the graph redrawn only after the cell holds its final
                // text; an exception from either cancels the edit.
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
                // "nm" is stripped and the text is split on '-', and exactly two parts are
                // required. For example, "750nm - 900 nm" gives "750 " and " 900 ", and float
                // parsing accepts the surrounding spaces.
                string[] rangePoints = aValue.Replace("nm", "").Split(new char[] { '-' });
                if (rangePoints.Length != 2)
                    return false;

                int startIndex = -1;
                int endIndex = -1;
                float[] wavelengths;
                float temp = 0;
                // A first part that does not parse becomes 0, so " - 900" means 0 to 900; a second
                // part that does not parse throws, and the catch returns false.
                if (!float.TryParse(rangePoints[0], out temp))
                    rangePoints[0] = "0";

                // The two points are put in ascending order, so "900 - 750" is treated like "750 -
                // 900".
                if (float.Parse(rangePoints[0]) < float.Parse(rangePoints[1]))
                    wavelengths = new float[] {
                        float.Parse(rangePoints[0]),float.Parse(rangePoints[1])
                    };
                else
                    wavelengths = new float[] {
                        float.Parse(rangePoints[1]),float.Parse(rangePoints[0])
                    };

                // The first wavelength at or above the low point becomes the start, and the first
                // at or above the high point becomes the end. With wavelengths 700, 710, 720 and
                // 730, the input "705-725" gives start 1 and end 3, so the result is "710 - 730
                // nm".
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

                // A low point above every wavelength leaves start at -1, which falls back to the
                // first wavelength; a high point above every wavelength falls back to the last.
                if (startIndex == -1)
                    startIndex = 0;

                if (endIndex == -1)
                    endIndex = this.currentModel.ModelWavelengths.Length - 1;

                // The range always spans at least two wavelengths; if both points land on the last
                // one, the bumped index is out of range, and the throw makes the catch return
                // false.
                if (startIndex == endIndex)
                    endIndex++;
                // The returned text uses the model's own wavelength values, formatted with the
                // current culture.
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

            // Only runs if no earlier check cancelled the edit; blank or whitespace input is
            // allowed, and other text must parse as a double or the edit is cancelled.
            if (!e.Cancel)
                if (!double.TryParse(e.FormattedValue.ToString(), out temp))
                    if (e.FormattedValue.ToString().Trim().Length > 0) {
                        e.Cancel = true;
                    }
        }

        private void SetRandomColors() {
            // Fills the randomColors field that the rest of the form reads.
            randomColors = new Color[65535];
            //Sets random colors for all possible values of 16 bit integers
            Random r = new Random();
            for (int i = 0; i < randomColors.Length; i++) {
                do {
                    // Each channel is drawn from 0 to 254, and a color is drawn again until its
                    // brightness is at least 0.5, so only lighter colors are kept.
                    randomColors[i] = Color.FromArgb(r.Next(0, 255), r.Next(0, 255), r.Next(0, 255));
                } while (randomColors[i].GetBrightness() < 0.5f);
            }
        }

        /// <summary>
        /// Maps one spectrum to polyline points within aWidth by aHeight, scaled between min and
        /// max around a zero line, with values outside the start and end wavelength list box
        /// choices set to zero, and with only points near the visible scroll window kept.
        /// </summary>
        private PointF[] getPointsFromValues(
            float aWidth,
            float min,
            float max,
            float aHeight, 
            float[] aValues) {

            // Works on a copy so that zeroing values does not change the model's spectrum.
            float[] values = (float[])aValues.Clone();
            try {
                // Start text "300" gives (300 - 285) / 3 = 5, so points 0 to 4 are zeroed; text
                // that does not parse throws, is swallowed, and leaves the values as they are.
                for(int x = 0; x < (int.Parse(lstStartWavelength.Text) - 285) / 3; x++)
                {
                    values[x] = 0;
                }
            }
            catch { }
            try {
                // End text "900" gives (900 - 285) / 3 = 205, so points 205 to 307 are zeroed; an
                // index past the array end throws and ends the loop silently.
                for (int x = ((int.Parse(lstEndWavelength.Text)) - 285) / 3; x < 308; x++) {
                    values[x] = 0;
                }
            }
            catch { }

            // currentX is zero or negative when scrolled; a positive value is clamped to 0, and
            // the result is the scroll amount as a fraction of the control width.
            float xOffset = (float)(Math.Abs(Math.Min(picSpectraGraph.currentX, 0)) / picSpectraGraph.Width);
            float visibleWidth = (float)(picSpectraGraph.Width * picSpectraGraph.Zoom);
            // The width is split into 306 equal steps, one per point index.
            float stepWidth = aWidth / 306F;
            List<PointF> points = new List<PointF>();
            PointF point = new PointF();

            // Example: min -1 and max 3 give 0.75 and 0.25, so the zero line sits 75% of the way
            // down. If min and max are both 0, these become NaN, and the check below sets Y to 0.
            float negativePercentage = (float)(Math.Abs(max) / (Math.Abs(min) + Math.Abs(max)));
            float positivePercentage = (float)(Math.Abs(min) / (Math.Abs(min) + Math.Abs(max)));
            
            float origin = (float)(aHeight * negativePercentage);
            float offset = (float)(0);
            // The height is reduced to 85% only after the origin is set, so a value equal to max
            // with a height of 100 lands at 75 - 63.75 = 11.25.
            aHeight = aHeight * 0.85F;

            for (int index = 0; index < values.Length; index++) {
                float xPos = (float) (stepWidth * (index));
                // Points are kept only from the scroll position up to two control widths past it,
                // so each call handles just the part of the curve near the view.
                bool aboveScrollPos = xPos > (visibleWidth * xOffset);
                bool belowVisibleWidth = (xPos) < (visibleWidth * xOffset) + picSpectraGraph.Width * 2;
                if (aboveScrollPos && belowVisibleWidth) {
                    point.X = (float)Math.Min(xPos, aWidth) - stepWidth;
                    if (values[index] < 0) {
                        // value / min is positive for a negative value, so negative values are
                        // drawn below the zero line, scaled by the negative share of the height.
                        point.Y = (float)origin + (float)((float)values[index] / (float)min * (aHeight * positivePercentage));
                        point.Y = point.Y - (float)(offset / 2);
                    } else {
                        point.Y = (float)origin - (float)((float)values[index] / (float)max * (aHeight * negativePercentage));
                        point.Y = point.Y - (float)(offset / 2);
                    }
                    if (double.IsNaN((double)point.Y)) {
                        point.Y = 0;
                    }
                    points.Add(point);                
                }
            }
            // A final point at the right edge on the zero line ends every polyline.
            points.Add(new PointF(aWidth, origin - (float)(offset / 2)));
            return points.ToArray();
        }

        /// <summary>
        /// Redraws the spectra graph.
        /// </summary>
        public void RenderSpectraGraph() {
            // The data is refreshed before the bitmap is rebuilt at the control's current size.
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
                // Ctrl-click selects the training row whose spectrum line passes under the cursor.
                this.Cursor = Cursors.WaitCursor;

                // Element 0 is used as the minimum and element 1 as the maximum, the same scale
                // passed to getPointsFromValues.
                float[] pointsMinMax = this.getPointsMinMax();
                float min = pointsMinMax[0];
                float max = pointsMinMax[1];
                int closestValue = -1;
                int currentCount = -1;
                int stepping = 5;
                // One slot per grid row except the last; excluded rows and the case min == max
                // leave their slots null, and null slots are skipped in the hit test.
                PointF[][] pps = new PointF[this.gridTrainingSet.Rows.Count - 1][];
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

                // The click is moved into graph coordinates by taking away the scroll position
                // scaled by zoom.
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
                                    closestValue = valueIndex;
                                }
                            }                        
                        }
                    }
                    if (currentCount != 1 && currentCount != -1)
                        break;
                }

                if (closestValue != -1) {
                    // Full row selection is forced so the selected spectrum shows as a whole row.
                    if (!(this.gridTrainingSet.SelectionMode == DataGridViewSelectionMode.FullRowSelect))
                        this.gridTrainingSet.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
                    // With Shift held, only the hit row stays selected; without it, the hit row's
                    // selection is toggled.
                    if (Control.ModifierKeys.HasFlag(Keys.Shift)) {
                        this.gridTrainingSet.ClearSelection();
                        this.gridTrainingSet.Rows[closestValue].Selected = true;
                    }
                    else
                        this.gridTrainingSet.Rows[closestValue].Selected = !this.gridTrainingSet.Rows[closestValue].Selected;

                }
                // The graph is repainted only when the final pass hit at least one line.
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
            // The graph is rebuilt first, then zoom goes back to 1 and scroll back to the top-left
            // origin.
            this.UpdateSpectraGraphData();
            this.BuildSpectraGraphBitmap(
                this.picSpectraGraph.Width,
                this.picSpectraGraph.Height);
            this.picSpectraGraph.Zoom = 1.0;
            this.picSpectraGraph.currentY = 0;
            this.picSpectraGraph.currentX = 0;
            this.picSpectraGraph.Invalidate();
        }

        /// <summary>
        /// Performs zoom functionality for the Spectra Graph.
        /// </summary>
        private void picSpectraGraph_KeyDown(object sender, KeyEventArgs e) {
            // Holding Ctrl shows the move cursor, and any other key restores the default cursor.
            if (e.KeyCode == Keys.ControlKey)
                this.picSpectraGraph.Cursor = Cursors.SizeAll;
            else
                this.picSpectraGraph.Cursor = Cursors.Default;

            // Each plus or minus key press changes zoom by 0.1; this handler sets no upper or
            // lower bound.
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
    }
}
