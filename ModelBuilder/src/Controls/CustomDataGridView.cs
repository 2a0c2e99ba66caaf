/*
 * Extends the grid with self-managing columns and clipboard copy and paste. FixColumns appends an
 * empty column when the last one gains content, removes other columns without meaningful values
 * unless their header is listed in StaticColumns, and renumbers the rest; it runs after each cell
 * edit (deferred through BeginInvoke) and after a paste unless the first header is "Exclude".
 * Column titles pass through LookupColumnNameEvent so a subscriber can rename them, and each
 * removal is reported through RemoveColumnEvent before it happens. Ctrl+V parses tab-separated
 * clipboard text, adds rows and converts values by the grid's Name, after which the owning
 * MainForm is told to refresh.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Linq;

using System.ComponentModel;
using System.Drawing;

namespace ModelBuilder.Controls
{
    public class CustomDataGridView : DataGridView
    {
        /// <summary>
        /// Carries the number of a column about to be removed; FixColumns fills it with the
        /// column's grid index minus one.
        /// </summary>
        public class RemoveColumnArgs : EventArgs
        {
            public int ColumnNumber;

            public RemoveColumnArgs(int aColumnNo)
            {
                ColumnNumber = aColumnNo;
            }
        }
        public event RemoveColumnDelegate RemoveColumnEvent = null;
        /// <summary>
        /// Header texts of columns that FixColumns never removes or renames; matching is by exact
        /// HeaderText, so a column whose header changes loses this protection.
        /// </summary>
        public List<string> StaticColumns = new List<string>();
        /// <summary>
        /// Default automatic headers are this prefix, " #" and a number, e.g. prefix "Sample" gives
        /// "Sample #3".
        /// </summary>
        public string AutomaticColumnPrefix = "";

        public delegate void RemoveColumnDelegate(RemoveColumnArgs _args);


        /// <summary>
        /// Runs three passes in order: grow, prune, renumber. Growing first keeps a trailing empty
        /// column in place before pruning, which skips only the last column.
        /// </summary>
        public void FixColumns()
        {

            // A column is appended only when some row's last cell has non-blank text, so an empty
            // column always waits at the right; with no rows the loop doesn't run and nothing is
            // added, which keeps Rows[0] below from being reached on an empty grid.
            bool lAddColumnToEnd = true;
            for (int i = 0; i < Rows.Count; i++)
            {
                if (Rows[i].Cells[Rows[i].Cells.Count - 1].FormattedValue.ToString().Trim().Length > 0)
                {
                    lAddColumnToEnd = false;
                    break;
                }
            }

            if (lAddColumnToEnd == false)
            {

                DataGridViewColumn newCol = new DataGridViewColumn(); // Create new DataGridViewColumn  
                newCol.CellTemplate = new DataGridViewTextBoxCell(); // Create new DataGridViewCell  
                // One past the first row's cell count, e.g. 5 cells give "#6".
                int lNewColumn = Rows[0].Cells.Count + 1;
                string lNewColumnName = AutomaticColumnPrefix + " #" + lNewColumn.ToString();

                ColumnLookupArgs lResult = OnLookupColumnNameEvent(lNewColumn, lNewColumnName);
                if (lResult != null)
                    newCol.HeaderText = lResult.Title;
                else
                    newCol.HeaderText = lNewColumnName;
             
                newCol.SortMode = DataGridViewColumnSortMode.NotSortable; // Prevent sorting  

                float w;
                using (Graphics g = this.CreateGraphics())
                    w = (float)g.MeasureString(newCol.HeaderText, DefaultCellStyle.Font).Width;
                // Width is the measured header text plus 100 pixels, e.g. 60 px of text gives 160.
                newCol.Width = (int)w + 100;

                this.Columns.Add(newCol);  // Add the new created column to the grid  

            }

            List<DataGridViewColumn> lColsToRemove = new List<DataGridViewColumn>();
            for (int i = 0; i < Columns.Count - 1; i++) // Loop through all columns except last column 
            {
                DataGridViewColumn columnToCheck = Columns[i];
                bool lFound = false;
                foreach (DataGridViewRow row in Rows)  // Check all rows  
                {
                    if (!row.IsNewRow)  // Exclude NewRow row (only contain "*" in RowHeader column)  
                    {
                        float lCellValue = 0;
                        // A cell counts as filled when it parses as a float, or when its
                        // non-numeric text is longer than one character after trimming; a lone "x"
                        // or "-" counts as empty.
                        if (row.Cells[columnToCheck.Index].FormattedValue != null && row.Cells[columnToCheck.Index].FormattedValue.ToString().Trim().Length > 0)
                        {
                            if (float.TryParse(row.Cells[columnToCheck.Index].FormattedValue.ToString(), out lCellValue))
                            {
                                lFound = true;
                                break; // Found a non-empty cell, skip to next column  
                            }
                            else
                            {
                                if (row.Cells[columnToCheck.Index].FormattedValue.ToString().Trim().Length > 1)
                                {
                                    lFound = true;
                                    break;
                                }
                            }
                        }
                    }
                }

                // Columns are collected first and removed afterwards, so Columns isn't changed
                // while the loop above walks it.
                if (lFound == false && !StaticColumns.Contains(Columns[i].HeaderText))  // No non-empty cell found (no DataGridViewTextBoxCell with values  
                {
                    lColsToRemove.Add(Columns[i]);
                }

            }


            foreach (DataGridViewColumn lCol in lColsToRemove)
            {
                // The index is read before removal; removals run left to right, so each reported
                // number already reflects the columns removed before it.
                OnRemoveColumnEvent(lCol.Index-1);
                Columns.Remove(lCol);
            }

            // Numbers every non-static column consecutively from #1. The lookup gets the grid
            // index minus one while the default name uses the running count; with one static
            // column at index 0, columns 1 and 2 get lookup numbers 0 and 1 and names "#1" and
            // "#2".
            int lCounter = 0;
            for (int i = 0; i < Columns.Count; i++)
            {
                if (!StaticColumns.Contains(Columns[i].HeaderText))
                {

                    DataGridViewColumn newCol = Columns[i];
                    string lNewColumnName = AutomaticColumnPrefix + " #" + (lCounter + 1).ToString();

                    ColumnLookupArgs lResult = OnLookupColumnNameEvent(i-1, lNewColumnName);
                    if (lResult != null)
                        newCol.HeaderText = lResult.Title;
                    else
                    {
                        newCol.HeaderText = lNewColumnName;
                    }
                    lCounter++;

                }
            }
        }

        public delegate void LookupColumnDelegate(ColumnLookupArgs _args);
        public event LookupColumnDelegate LookupColumnNameEvent = null;

        public class ColumnLookupArgs : System.EventArgs
        {
            public int ColumnNumber;
            public string Title="";

            public ColumnLookupArgs(int aColumnNo, string aTitle)
            {
                ColumnNumber = aColumnNo;
                Title = aTitle;
            }
        }

        /// <summary>
        /// Returns null when nobody subscribes; otherwise subscribers may overwrite Title on the
        /// args, and the same object is returned so the caller reads the possibly changed title.
        /// </summary>
        protected ColumnLookupArgs OnLookupColumnNameEvent(int aColumnNumber, string aTitle)
        {
            if (LookupColumnNameEvent == null)
                return null;
            else
            {
                ColumnLookupArgs lResult = new ColumnLookupArgs(aColumnNumber, aTitle);
                LookupColumnNameEvent(lResult);
                return lResult;
            }
        }

        protected void OnRemoveColumnEvent(int aColumnNumber)
        {
            if (RemoveColumnEvent == null)
                return;
            else
                RemoveColumnEvent(new RemoveColumnArgs(aColumnNumber));

        }

       


        /// <summary>
        /// Gates FixColumns after cell edits and column growth during paste; the FixColumns call
        /// after Ctrl+V doesn't check it.
        /// </summary>
        public bool AutomaticallyAddAndRemoveColumns = true;

        private IContainer components = null;

        public CustomDataGridView()
        {
            InitializeComponent();

         
        }

		/// <summary>
		/// BeginInvoke runs FixColumns from the message loop after the edit has finished, instead
		/// of changing columns inside the grid's own end-edit event.
		/// </summary>
		private void CustomDataGridView_CellEndEdit(object sender, DataGridViewCellEventArgs e)
		{
			// Can leave these here - doesn't hurt if not needed
			if (AutomaticallyAddAndRemoveColumns)
				BeginInvoke(new MethodInvoker(FixColumns));
		}

        

        private void gridShared_MouseDown(object sender, MouseEventArgs e)
        {
            DataGridView grid = (DataGridView)sender;
            DataGridView.HitTestInfo hit;

            hit = grid.HitTest(e.X, e.Y);

            // Row headers and the top-left corner (column -1) switch to row-header selection,
            // column headers (row -1) to column-header selection; clicks on cells leave the mode
            // unchanged.
            if ((hit.ColumnIndex == -1 && hit.RowIndex >= 0) ||
                (hit.ColumnIndex == -1 && hit.RowIndex == -1))
            {
                if (grid.SelectionMode != DataGridViewSelectionMode.RowHeaderSelect)
                {
                    grid.SelectionMode = DataGridViewSelectionMode.RowHeaderSelect;
                }
            }
            else if (hit.RowIndex == -1 && hit.ColumnIndex >= 0)
            {
                if (grid.SelectionMode != DataGridViewSelectionMode.ColumnHeaderSelect)
                {
                    grid.SelectionMode = DataGridViewSelectionMode.ColumnHeaderSelect;
                }
            }
        }

        private void gridShared_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                // Modifiers must be exactly Control, so Ctrl+Shift+C and Ctrl+Shift+V are not
                // handled here.
                if (e.Modifiers == Keys.Control && e.KeyCode == Keys.C)
                {
                    CopyToClipboard((DataGridView)sender);
                    return;
                }
                if (e.Modifiers == Keys.Control && e.KeyCode == Keys.V)
                {
                    Cursor = Cursors.WaitCursor;
                    e.Handled = true;
                    DataGridView dgView = null;
                    DataGridViewTextBoxEditingControl dgTextEditControl = null;

                    try
                    {
                        dgView = (DataGridView)sender;

                        // Paste needs a selected cell, since the start cell comes from the
                        // selection. The casts below expect MainForm four parents up; if any step
                        // fails, the message box below is shown.
                        PasteClipboardValue(dgView);
                        ((MainForm)this.Parent.Parent.Parent.Parent).ApplyTrainingSetGridChanges();
                        ((MainForm)this.Parent.Parent.Parent.Parent).RenderSpectraGraph();
                    }
                    catch (Exception er)
                    {
                        MessageBox.Show("Error pasting data from clipboard!");
                    }
                    if (dgTextEditControl == null)
                    {
                        if (!((DataGridView)sender).Columns[0].HeaderText.Equals("Exclude"))
                        FixColumns();
                    }
                    Cursor = Cursors.Default;
                }
            }
            catch (Exception) { }
        }

        private void CopyToClipboard(DataGridView aControl)
        {
            // Header text is copied only when every row of gridTrainingSet is selected; other
            // copies hold values only.
            if (aControl.SelectedRows.Count == aControl.Rows.Count && aControl.Name.Equals("gridTrainingSet"))
            {
                aControl.ClipboardCopyMode = DataGridViewClipboardCopyMode.EnableAlwaysIncludeHeaderText;
            }
            else
            {
                aControl.ClipboardCopyMode = DataGridViewClipboardCopyMode.EnableWithoutHeaderText;
            }
            // Copy to clipboard
            DataObject dataObj = aControl.GetClipboardContent();
            if (dataObj != null)
                Clipboard.SetDataObject(dataObj);
        }

        /// <summary>
        /// Finds the start cell, parses the clipboard text, may drop a header line, adds rows, may
        /// drop a leading column in gridTrainingSet, then writes the values with per-grid
        /// conversion.
        /// </summary>
        private void PasteClipboardValue(DataGridView aControl)
        {
            // Get the starting cell for the paste
            DataGridViewCell startCell = GetStartCell(aControl);

            // Get the clipboard values and load them into a 2D array
            Dictionary<int, Dictionary<int, string>> clipboardValue = ClipBoardValues( Clipboard.GetText() );

            // Initialize variables that will determine where to 
            // paste the data from the clipboard
            int lRowNo = startCell.RowIndex;

            bool lAddEmptyLine = false;
            // A first line with more than 200 cells whose cell 200 contains "nm" is treated as a
            // header row and dropped. This leaves key 0 missing, so the first remaining line is
            // looked up below.
            if (clipboardValue[0].Keys.Count > 200)
            {
                // Key 200 exists whenever the first line has more than 200 keys, because cell keys
                // run from 0 without gaps.
                if (clipboardValue[0][200].ToString().Contains("nm"))
                {
                    lAddEmptyLine = true;
                }
            }
            if (lAddEmptyLine)
            {
                
                clipboardValue.Remove(0);
            }

            if (clipboardValue.Count > 0)
            {
                // Counts rows from the current row through the second-to-last, e.g. 10 rows with
                // current row 4 gives 5, so pasting 7 lines adds 2 rows of minimum height 30.
                // CurrentRow is used here, not the start cell.
                int lRowsLeft = (aControl.Rows.Count - 1) - aControl.CurrentRow.Index;
     
                if (lRowsLeft <= clipboardValue.Count)
                {
                    int lNewRows = clipboardValue.Count - lRowsLeft;
                    DataGridViewRow[] newRow = new DataGridViewRow[lNewRows];
                    for (int r = 0; r < lNewRows; r++)
                    {
                        newRow[r] = new DataGridViewRow();
                        newRow[r].MinimumHeight = 30;
                    }
                    aControl.Rows.AddRange(newRow);

                }

            }

            bool lFirstCellEmpty = false;
            // A blank first cell on the first remaining line of gridTrainingSet drops column 0
            // from every line and shifts the rest left, e.g. "\t1\t2" becomes cells 0:"1" and
            // 1:"2".
            if (aControl.Name.Equals("gridTrainingSet") && clipboardValue.Values.First()[0].Trim().Length == 0)
                lFirstCellEmpty = true;

            if (lFirstCellEmpty)
            {
                Dictionary<int, Dictionary<int, string>> newClipboardValue = new Dictionary<int, Dictionary<int, string>>();

                foreach (int i in clipboardValue.Keys)
                {
                    newClipboardValue.Add(i, new Dictionary<int, string>());
                    foreach (int j in clipboardValue[i].Keys)
                    {
                        if (j > 0)
                            newClipboardValue[i].Add(j - 1, clipboardValue[i][j]);
                    }
                }
                clipboardValue = newClipboardValue;
            }


            // Set the DataGridView values to those in the clipboard
            foreach (int i in clipboardValue.Keys)
            {
                int lColNo = startCell.ColumnIndex;
                foreach (int j in clipboardValue[i].Keys)
                {
                    if (lColNo <= aControl.Columns.Count - 1 && lRowNo <= aControl.Rows.Count - 1)
                    {
                        DataGridViewCell lCell = aControl[lColNo, lRowNo];

                        // Column 0 takes a bool (false if unparsable), column 1 an int (the string
                        // "0" if unparsable), column 2 raw text and later columns a float (0 if
                        // unparsable).
                        if (aControl.Name.Equals("gridTrainingSet"))
                        {
                            if (lColNo == 0)
                            {
                                bool lCheckVal = false;
                                if (bool.TryParse(clipboardValue[i][j], out lCheckVal))
                                    lCell.Value = lCheckVal;
                                else
                                    lCell.Value = false;
                            }
                            else if (lColNo == 1)
                            {
                                int lRepVal = 0;
                                if (int.TryParse(clipboardValue[i][j], out lRepVal))
                                    lCell.Value = lRepVal;
                                else
                                    lCell.Value = "0";
                            }
                            else if (lColNo == 2)
                            {
                                lCell.Value = clipboardValue[i][j];
                            }
                            else if (lColNo > 2)
                            {
                                float lCellValue = 0;
                                // float.TryParse uses the current culture, so the decimal
                                // separator follows the system settings.
                                if (float.TryParse(clipboardValue[i][j], out lCellValue))
                                    lCell.Value = lCellValue;
                                else
                                    lCell.Value = 0;
                            }
                        }
                        else if (aControl.Name.Equals("gridReferenceValues"))
                        {
                            // Column 0 takes an int and other columns a float after removing "%",
                            // e.g. "12.5%" becomes 12.5; a value that fails to parse leaves the
                            // cell as it was.
                            if (lColNo == 0)
                            {
                                int lRows = 0;
                                if (int.TryParse(clipboardValue[i][j], out lRows))
                                    lCell.Value = lRows;
                            }
                            else
                            {
                                float lCellValue = 0;
                                string lTemp = clipboardValue[i][j].Replace("%","");
                                if (float.TryParse(lTemp, out lCellValue))
                                    lCell.Value = lCellValue;

                            }
                        }
                        else
                        {
                            lCell.Value = clipboardValue[i][j];
                        }
                    }
                    else if (AutomaticallyAddAndRemoveColumns)
                    {

                        // Adds columns copying the cell template of the column to their left until
                        // the target index exists; values here go in as raw text without the
                        // per-grid conversion, and no rows are added in this branch.
                        while (lColNo >= aControl.Columns.Count)
                        {
                            aControl.Columns.Add(new DataGridViewColumn(aControl.Columns[lColNo - 1].CellTemplate));

                        }
                        DataGridViewCell lCell = aControl[lColNo, lRowNo];
                        lCell.Value = clipboardValue[i][j];
                    }

                    lColNo++;
                }

                lRowNo++;
            }

            
        }

        /// <summary>
        /// Takes the smallest row and smallest column over all selected cells independently, so
        /// cells at (row 2, col 5) and (row 4, col 1) give row 2, col 1 even though that cell isn't
        /// selected.
        /// </summary>
        private DataGridViewCell GetStartCell(DataGridView dgView)
        {
            if (dgView.SelectedCells.Count == 0)
                return null;

            int rowIndex = dgView.Rows.Count - 1;
            int colIndex = dgView.Columns.Count - 1;

            foreach (DataGridViewCell dgvCell in dgView.SelectedCells)
            {
                if (dgvCell.RowIndex < rowIndex)
                    rowIndex = dgvCell.RowIndex;
                if (dgvCell.ColumnIndex < colIndex)
                    colIndex = dgvCell.ColumnIndex;
            }

            return dgView[colIndex, rowIndex];
        }

        private Dictionary<int, Dictionary<int, string>> ClipBoardValues(string clipboardValue)
        {
            Dictionary<int, Dictionary<int, string>> clipboardValues = new Dictionary<int, Dictionary<int, string>>();

            // Splits on CR, LF or both; any LF left is removed later per cell. Empty lines are
            // skipped, so row keys can have gaps.
            string[] lines = clipboardValue.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

            for (int i = 0; i <= lines.Length - 1; i++)
            {
                if (lines[i].Trim().Length > 0)
                {

                    // Row keys are indexes into the split lines and cell keys are tab positions
                    // from 0, so an empty field between two tabs keeps its slot as an empty
                    // string.
                    clipboardValues[i] = new Dictionary<int, string>();
                    string[] lineCells = lines[i].Split('\t');

                    if (lineCells.Length == 0)
                        clipboardValues[i][0] = string.Empty;
                    else
                    {
                        for (int j = 0; j <= lineCells.Length - 1; j++)
                            clipboardValues[i][j] = lineCells[j].Replace("\n", "");
                    }
                }
            }

            return clipboardValues;
        }

        private void CustomDataGridView_DataError(object sender, DataGridViewDataErrorEventArgs e)
        {
            // With a handler attached the grid shows no default error dialog for bad values; the
            // event is also cancelled.
            e.Cancel = true;
        }

        private void CustomDataGridView_UserDeletingRow(object sender, DataGridViewRowCancelEventArgs e)
        {
            // The wait cursor spans the deletion; UserDeletedRow restores the default.
            Cursor = Cursors.WaitCursor;
        }

        private void CustomDataGridView_UserDeletedRow(object sender, DataGridViewRowEventArgs e)
        {
            Cursor = Cursors.Default;
        }


        private void CustomDataGridView_EditingControlShowing(object sender, DataGridViewEditingControlShowingEventArgs e)
        {
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Sets the header and cell styles and attaches each private handler above, including
        /// KeyDown and MouseDown.
        /// </summary>
        private void InitializeComponent()
        {
            DataGridViewCellStyle columnHeaderStyle = new DataGridViewCellStyle();
            DataGridViewCellStyle defaultStyle = new DataGridViewCellStyle();
            DataGridViewCellStyle rowHeaderStyle = new DataGridViewCellStyle();
            ((ISupportInitialize)(this)).BeginInit();
            this.SuspendLayout();
            // 
            // column header style
            // 
            columnHeaderStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
            columnHeaderStyle.BackColor = SystemColors.Control;
            columnHeaderStyle.Font = new Font("Segoe UI", 11F);
            columnHeaderStyle.ForeColor = SystemColors.WindowText;
            columnHeaderStyle.SelectionBackColor = SystemColors.Highlight;
            columnHeaderStyle.SelectionForeColor = SystemColors.HighlightText;
            columnHeaderStyle.WrapMode = DataGridViewTriState.True;
            this.ColumnHeadersDefaultCellStyle = columnHeaderStyle;
            // 
            // default cell style
            // 
            defaultStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
            defaultStyle.BackColor = SystemColors.Window;
            defaultStyle.Font = new Font("Segoe UI", 12F);
            defaultStyle.ForeColor = SystemColors.ControlText;
            defaultStyle.SelectionBackColor = SystemColors.Highlight;
            defaultStyle.SelectionForeColor = SystemColors.HighlightText;
            defaultStyle.WrapMode = DataGridViewTriState.False;
            this.DefaultCellStyle = defaultStyle;
            // 
            // row header style
            // 
            rowHeaderStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
            rowHeaderStyle.BackColor = SystemColors.Control;
            rowHeaderStyle.Font = new Font("Segoe UI", 12F);
            rowHeaderStyle.ForeColor = SystemColors.WindowText;
            rowHeaderStyle.SelectionBackColor = SystemColors.Highlight;
            rowHeaderStyle.SelectionForeColor = SystemColors.HighlightText;
            rowHeaderStyle.WrapMode = DataGridViewTriState.True;
            this.RowHeadersDefaultCellStyle = rowHeaderStyle;
            // 
            // CustomDataGridView
            // 
            this.Size = new Size(311, 261);
            this.CellEndEdit += new DataGridViewCellEventHandler(this.CustomDataGridView_CellEndEdit);
            this.DataError += new DataGridViewDataErrorEventHandler(this.CustomDataGridView_DataError);
            this.EditingControlShowing += new DataGridViewEditingControlShowingEventHandler(this.CustomDataGridView_EditingControlShowing);
            this.UserDeletedRow += new DataGridViewRowEventHandler(this.CustomDataGridView_UserDeletedRow);
            this.UserDeletingRow += new DataGridViewRowCancelEventHandler(this.CustomDataGridView_UserDeletingRow);
            this.KeyDown += new KeyEventHandler(this.gridShared_KeyDown);
            this.MouseDown += new MouseEventHandler(this.gridShared_MouseDown);
            ((ISupportInitialize)(this)).EndInit();
            this.ResumeLayout(false);
        }
   
    }
}
