/*
 * Drives the interaction on the principal-component charts and the training-set grid. The chart
 * mouse handlers share userSelectedPCs, which holds one slot per reference value chosen in
 * cboAnalysisReferenceValues. A press stores the clicked PC in that slot. Move and leave then
 * redraw markers and labels around that PC, or around the last result flagged IsBest when the slot
 * holds -1. Each chart is read as three series with one point per PC: series 0 is colored with a
 * translucent highlight for the chosen PC, and series 1 and 2 carry markers with value labels.
 * Clicking the prediction-error chart and using the grid's context menu change which training rows
 * are selected, then repaint picSpectraGraph.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using System.Xml.Linq;
using System.Deployment.Application;

namespace ModelBuilder
{
    public partial class MainForm : Form
    {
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
            HitTestResult elementResult = ((Chart)sender).HitTest(e.X, e.Y);

            // PointIndex -1 means the press missed every point, and the stored choice stays as it
            // was.
            if ((elementResult != null) && (elementResult.PointIndex != -1))
            {
                // The PC number is taken from the X value of series 0, which is 1-based: a point
                // with XValue 3 matches loop index 2 below, since the loop tests i ==
                // userSelectedPC - 1.
                int userSelectedPC = (int)((Chart)sender).Series[0].Points[elementResult.PointIndex].XValue;

                // Every point is reset on each press, so only the chosen PC keeps the large
                // markers and the alpha-128 highlight. All others get alpha 0, which makes their
                // series 0 color fully transparent.
                for (int i = 0; i < ((Chart)sender).Series[0].Points.Count(); i++)
                {
                    ((Chart)sender).Series[1].Points[i].MarkerStyle = MarkerStyle.Circle;
                    ((Chart)sender).Series[2].Points[i].MarkerStyle = MarkerStyle.Circle;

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

                // The choice is kept per entry of cboAnalysisReferenceValues, so switching
                // reference values shows that entry's own pick. MouseMove and MouseLeave read this
                // slot and let it override the IsBest choice.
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
            // Two hit tests are taken. result, limited to data points, decides which point gets
            // the hover labels. elementResult, from the general test, decides whether the pointer
            // is over the chart's points at all.
            HitTestResult result = ((Chart)sender).HitTest(e.X, e.Y, ChartElementType.DataPoint);
            HitTestResult elementResult = ((Chart)sender).HitTest(e.X, e.Y);
            int best = -1;

            // best becomes the highest 1-based PC whose result has IsBest set, since later matches
            // overwrite earlier ones, and stays -1 if none is flagged. The loop indexes results by
            // i - 1 up to the largest PrincipleComponents value, so the list must hold at least
            // that many entries.
            for (int i = 1; i <= results[cboAnalysisReferenceValues.SelectedIndex].Max(x => x.PrincipleComponents); i++)
            {
                if (results[cboAnalysisReferenceValues.SelectedIndex][i - 1].IsBest)
                {
                    best = i;
                }
            }

            // A PC picked by a press takes precedence over the flagged best one.
            if (this.userSelectedPCs[cboAnalysisReferenceValues.SelectedIndex] != -1)
            {
                best = this.userSelectedPCs[cboAnalysisReferenceValues.SelectedIndex];
            }

            // Pointer over a point: the chosen PC keeps its large markers and bold value labels in
            // the series colors, the hovered point gets labels at normal marker size, and every
            // other point loses its labels.
            if ((elementResult != null) && (elementResult.PointIndex != -1) && (elementResult.ChartElementType != ChartElementType.Nothing))
            {
                ((Chart)sender).Series[0].SmartLabelStyle.IsMarkerOverlappingAllowed = true;
                ((Chart)sender).Series[1].SmartLabelStyle.IsMarkerOverlappingAllowed = false;
                ((Chart)sender).Series[2].SmartLabelStyle.IsMarkerOverlappingAllowed = false;

                for (int i = 0; i < ((Chart)sender).Series[2].Points.Count(); i++)
                {
                    // This branch compares against the stored pick directly, not against best.
                    // With no pick (-1) no point matches, so the flagged best PC is drawn like any
                    // other point while the pointer is over the points.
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
                        // Labels show Y values with two decimals, so 0.8765 becomes "0.88". The
                        // hovered point's labels use each point's own color, where the chosen PC
                        // uses the series color.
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
                // Pointer not over any point: best, meaning the pick or else the flagged PC, is
                // restored to large labeled markers. On other points only the series 0 label is
                // blanked here; their series 1 and 2 labels are cleared by MouseLeave.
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
            // Any exception is swallowed, so leaving a chart never raises. For example, Max throws
            // on an empty results list for the selected reference value, and then no marker
            // changes.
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

                if (this.userSelectedPCs[cboAnalysisReferenceValues.SelectedIndex] != -1)
                {
                    best = this.userSelectedPCs[cboAnalysisReferenceValues.SelectedIndex];
                }

                // Same redraw as the not-over-a-point case of MouseMove, except that other points
                // also lose their series 1 and 2 labels, so no hover label remains after the
                // pointer leaves.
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
            // Invalidate schedules a repaint of the spectra graph so it reflects the emptied
            // selection.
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
            // The selected indices are copied first because ClearSelection empties SelectedRows,
            // which the inversion below still needs.
            List<int> selectedRows = new List<int>();

            foreach (DataGridViewRow Item in gridTrainingSet.SelectedRows)
            {
                selectedRows.Add(Item.Index);
            }

            gridTrainingSet.ClearSelection();

            for (int i = 0; i < gridTrainingSet.Rows.Count; i++)
            {
                // The grid's new-row placeholder is never selected.
                if (!(gridTrainingSet.Rows[i].IsNewRow))
                {
                    // Example: five data rows with rows 1 and 3 selected end up with rows 0, 2 and
                    // 4 selected.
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
            // Both items are shown only while at least one grid row is selected, and hidden
            // otherwise.
            mnuClearSelection.Visible = (gridTrainingSet.SelectedRows.Count > 0) ? true : false;
            mnuInvertSelection.Visible = (gridTrainingSet.SelectedRows.Count > 0) ? true : false;
        }

        /// <summary>
        /// Selects every training-set row whose specimen matches the clicked point on the
        /// prediction-error chart, scrolls to the first of them and repaints the spectra graph.
        /// Holding Ctrl adds to the existing selection instead of replacing it.
        /// </summary>
        private void chartPredictionError_MouseClick(object sender, MouseEventArgs e)
        {
            HitTestResult result = chartPredictionError.HitTest(e.X, e.Y, ChartElementType.DataPoint);
            HitTestResult elementResult = chartPredictionError.HitTest(e.X, e.Y);

            // The general hit test also finds a point from its label, so its index is used.
            if ((elementResult != null) && (elementResult.PointIndex != -1))
            {
                // Without Ctrl, both the grid selection and the selectedRows field are cleared, so
                // the click starts a new selection. With Ctrl, rows are appended to both.
                if (Control.ModifierKeys != Keys.Control)
                {
                    gridTrainingSet.ClearSelection();
                    selectedRows.Clear();
                }

                bool first = false;
                // The point index is read as an index into SpecimenIDs of the first result for the
                // selected reference value, so point order on the chart corresponds to that list.
                int specimenID = results[cboAnalysisReferenceValues.SelectedIndex][0].SpecimenIDs[elementResult.PointIndex];

                // Several training rows can share one specimen number, and each of them is
                // selected.
                for (int i = 0; i < currentModel.TrainingSetRows.Count; i++)
                {
                    if (currentModel.TrainingSetRows[i].SpecimenNumber == specimenID)
                    {
                        selectedRows.Add(i);
                        // The grid is switched to full-row selection before a row is marked, so
                        // Selected applies to whole rows.
                        gridTrainingSet.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
                        gridTrainingSet.Rows[i].Selected = true;

                        // if this is the first selected row scroll to it
                        if (first == false)
                        {
                            first = true;
                            // Only the first match is scrolled into view.
                            gridTrainingSet.FirstDisplayedScrollingRowIndex = gridTrainingSet.Rows[i].Index;
                        }
                    }
                }

                // Refresh repaints the spectra graph at once rather than waiting for the next
                // paint cycle.
                picSpectraGraph.Refresh();
            }
        }
    }
}
