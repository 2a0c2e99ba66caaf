/*
 * Draws three charts from the analysis results chosen in cboAnalysisReferenceValues: model
 * linearity per component count, the ratio of reference-value standard deviation to standard
 * error, and a scatter of specimen scores. Each setup method clears its chart, rebuilds the
 * series, then styles points in a second pass that addresses series by position, so the order in
 * which series are added matters. The selected component count is 1-based: results[analysis][count
 * - 1] is read for it, and entries 0..aRMSEC_PCs.Length-1 are read for the per-count lines, so
 * results must hold that many entries. The scores graph also stores its component count and raises
 * updatingScoresPlot while it refills the PC pickers, which the picker handler checks.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

using ModelBuilder.Utils;
using System.Windows.Forms.DataVisualization.Charting;

namespace ModelBuilder
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Plots training and cross-validation goodness of fit for each component count
        /// 1..aRMSEC_PCs.Length, with a highlight column and larger, labelled markers at
        /// aSelectedPC. The point count comes from aRMSEC_PCs.Length, while the y values come from
        /// results for the current analysis.
        /// </summary>
        private void SetupModelLinearityGraph(float[] aRMSEC_PCs, float[] aRMSECV_PCs, int aSelectedPC, float[] aCVPRESS,
            float[] aPRESS)
        {
            // Clearing first lets the method run again for a new analysis or selection without
            // stacking series on the old ones.
            chartModelLinearity.Series.Clear();
            chartModelLinearity.ChartAreas[0].AxisX.MajorGrid.Enabled = false;
            chartModelLinearity.ChartAreas[0].AxisX.MinorGrid.Enabled = false;
            chartModelLinearity.ChartAreas[0].AxisY.MajorGrid.Enabled = false;
            chartModelLinearity.ChartAreas[0].AxisY.MinorGrid.Enabled = false;
            chartModelLinearity.Legends[0].HeaderSeparator = LegendSeparatorStyle.DoubleLine;
            // Left at the default Column type, so each point draws a bar; the bars are made
            // transparent below except at the selected count.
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

                // Goodness of fit is clamped to 0.01..0.99 so it stays inside the fixed 0..1 axis;
                // e.g. 1.0 plots as 0.99 and -0.3 as 0.01. X values are 1-based component counts.
                rmsecSeries.Points.AddXY(index + 1, Math.Max(Math.Min(results[cboAnalysisReferenceValues.SelectedIndex][index].GoodnessOfFit, 0.99), 0.01));
                rmsecvSeries.Points.AddXY(index + 1, Math.Max(Math.Min(results[cboAnalysisReferenceValues.SelectedIndex][index].CVGoodnessOfFit, 0.99), 0.01));
            }
            // Half-unit padding centres each integer count in its own slot; with 5 counts the axis
            // runs from 0.5 to 5.5.
            chartModelLinearity.ChartAreas[0].AxisX.Minimum = 0.5;
            chartModelLinearity.ChartAreas[0].AxisX.Maximum = aRMSEC_PCs.Length + 0.5;
            chartModelLinearity.ChartAreas[0].AxisX.IntervalOffset = 0.5;
            chartModelLinearity.ChartAreas[0].AxisY.Minimum = 0;
            chartModelLinearity.ChartAreas[0].AxisY.Maximum = 1;
            chartModelLinearity.ChartAreas[0].AxisX.Title = "Principle Components";
            chartModelLinearity.ChartAreas[0].AxisY.Title = "Model Linearity";

            // Added in this order so that Series[0], [1] and [2] in the styling loop mean
            // selection, prediction and cross validation.
            chartModelLinearity.Series.Add(userSelection);
            chartModelLinearity.Series.Add(rmsecSeries);
            chartModelLinearity.Series.Add(rmsecvSeries);
            chartModelLinearity.Series[0].Color = Color.FromArgb(128, SystemColors.Highlight);

            for (var index = 0; index < aRMSEC_PCs.Length; index++)
            {
                chartModelLinearity.Series[1].Points[index].MarkerStyle = MarkerStyle.Circle;
                chartModelLinearity.Series[2].Points[index].MarkerStyle = MarkerStyle.Circle;
                // aSelectedPC is 1-based, so a selection of 3 styles index 2; every other index
                // gets small markers and an invisible column.
                if (index == (aSelectedPC - 1))
                {
                    chartModelLinearity.Series[1].Points[index].MarkerSize = 10;
                    chartModelLinearity.Series[2].Points[index].MarkerSize = 10;
                    chartModelLinearity.Series[0].Points[index].Color = Color.FromArgb(128, SystemColors.Highlight);
                    // The label repeats the clamping used for the plotted value, so it never shows
                    // more than 0.99 or less than 0.01.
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
                    // Alpha 0 hides the bar while keeping the point, so only the selected count
                    // shows a column.
                    chartModelLinearity.Series[0].Points[index].Color = Color.FromArgb(0, SystemColors.Highlight);
                    chartModelLinearity.Series[1].Points[index].MarkerSize = 5;
                    chartModelLinearity.Series[2].Points[index].MarkerSize = 5;
                }
            }
        }


        /// <summary>
        /// Plots, per component count, the standard deviation of the reference values divided by
        /// the training and cross-validation standard errors, with the same selection styling as
        /// the linearity chart but a y axis sized to the data.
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
            // The deviation is taken once, from the reference values of the selected count's
            // result, and shared by every point in both series.
            var sTRefValues = MathUtils.StandardDeviation(results[cboAnalysisReferenceValues.SelectedIndex][aSelectedPC - 1].ReferenceValues.ToArray());
            float maxRPD = 0;

            for (var index = 0; index < aRMSEC_PCs.Length; index++)
            {
                // The error is kept at 0.001 or more, so a zero error cannot divide by zero. For
                // example, SD 2.0 and SE 0.5 give 4.0, while SE 0 gives 2000.
                rmsecSeries.Points.AddXY(index + 1, sTRefValues/Math.Max((double) results[cboAnalysisReferenceValues.SelectedIndex][index].StandardError, 0.001));
                // Both series feed one running maximum that starts at 0; it later sets the
                // selection bar height and the axis top.
                if (rmsecSeries.Points[index].YValues[0] > maxRPD)
                    maxRPD = (float) rmsecSeries.Points[index].YValues[0];
                rmsecvSeries.Points.AddXY(index + 1, sTRefValues / Math.Max((double) results[cboAnalysisReferenceValues.SelectedIndex][index].CVStandardError, 0.001));
                if (rmsecvSeries.Points[index].YValues[0] > maxRPD)
                    maxRPD = (float)rmsecvSeries.Points[index].YValues[0];
            }

            // Selection bars are built after the ratios because their height, 10% above the
            // largest ratio, is only known then; a top ratio of 4.0 gives bars and an axis maximum
            // of 4.4.
            for (var index = 0; index < aRMSEC_PCs.Length; index++)
            {
                //Adds user specified index marker
                userSelection.Points.AddXY(index + 1, maxRPD*1.1);
            }

            chartRPD.ChartAreas[0].AxisX.Minimum = 0.5;
            chartRPD.ChartAreas[0].AxisX.Maximum = aRMSEC_PCs.Length + 0.5;
            chartRPD.ChartAreas[0].AxisX.IntervalOffset = 0.5;
            chartRPD.ChartAreas[0].AxisY.Minimum = 0;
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
        /// Redraws the scores graph with the component count stored by the last call of the
        /// five-argument overload.
        /// </summary>
        private void SetupScoresGraph(float[] aRMSEC_PCs, float[] aRMSECV_PCs, float[] aCVPRESS, float[] aPRESS)
        {
            SetupScoresGraph(aRMSEC_PCs, aRMSECV_PCs, lastSelectedPCForScoresGraph, aCVPRESS, aPRESS);
        }

        /// <summary>
        /// Plots each specimen's scores on the two components picked in lstPC1 and lstPC2, using
        /// the result for aSelectedPC components; marker size shows relative cross-validation error
        /// and colour shows the reference value.
        /// </summary>
        private void SetupScoresGraph(float[] aRMSEC_PCs, float[] aRMSECV_PCs, int aSelectedPC, float[] aCVPRESS,
            float[] aPRESS)
        {
            // updatingScoresPlot stays true until the end so that lstPC1_SelectedIndexChanged
            // ignores the selection changes this method makes while refilling the pickers.
            lastSelectedPCForScoresGraph = aSelectedPC;
            updatingScoresPlot = true;
            chartScores.Titles.Clear();
            chartScores.Series.Clear();
            chartScores.ChartAreas[0].AxisX.MajorGrid.Enabled = false;
            chartScores.ChartAreas[0].AxisX.MinorGrid.Enabled = false;
            chartScores.ChartAreas[0].AxisY.MajorGrid.Enabled = false;
            chartScores.ChartAreas[0].AxisY.MinorGrid.Enabled = false;
            chartScores.Annotations.Clear();

            // Selections are read before the lists are cleared. Missing ones default to indexes 0
            // and 1 (PC2 only if the list had more than one item), and if both end up at 0 they
            // become 0 and 1.
            var PC1 = lstPC1.SelectedIndex;
            var PC2 = lstPC2.SelectedIndex;
            if (PC1 == -1) PC1 = 0;
            if (PC2 == -1)
            {
                if (lstPC2.Items.Count > 1) PC2 = 1;
                else PC2 = 0;
            }
            if (PC2 == 0 && PC1 == 0)
            {
                PC1 = 0;
                PC2 = 1;
            }
            lstPC1.Items.Clear();
            lstPC2.Items.Clear();
            // The pickers offer components 1..aSelectedPC; a stored index past the end falls back
            // to 0, e.g. PC2 index 1 with aSelectedPC 1 becomes 0, so both axes then show
            // component 1.
            for (var pc = 0; pc < aSelectedPC; pc++)
            {
                lstPC1.Items.Add(pc + 1);
                lstPC2.Items.Add(pc + 1);
            }
            lstPC1.SelectedIndex = PC1 >= lstPC1.Items.Count ? 0 : PC1;
            lstPC2.SelectedIndex = PC2 >= lstPC2.Items.Count ? 0 : PC2;
            // chartScores_MouseMove recognises this series by the text before the component
            // numbers, so that prefix must stay the same in both places.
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
                // Relative cross-validation error per specimen: |reference - predicted| /
                // reference. A reference of 0 gives infinity or NaN, and the checks below set such
                // non-finite normalised values to 0.
                residuals.Add(Math.Abs((results[cboAnalysisReferenceValues.SelectedIndex][aSelectedPC - 1].ReferenceValues[index] - results[cboAnalysisReferenceValues.SelectedIndex][aSelectedPC - 1].CVPredictedValues[index]) / results[cboAnalysisReferenceValues.SelectedIndex][aSelectedPC - 1].ReferenceValues[index]));
                yvalues.Add(results[cboAnalysisReferenceValues.SelectedIndex][aSelectedPC - 1].ReferenceValues[index]);
            }
            for (var index = 0; index < results[cboAnalysisReferenceValues.SelectedIndex][aSelectedPC - 1].ReferenceValues.Length; index++)
            {
                // Score columns are 0-based component indexes, read from the pickers after they
                // were reset above.
                dScores.Add(results[cboAnalysisReferenceValues.SelectedIndex][aSelectedPC - 1].Scores[index, (int) lstPC1.SelectedIndex]);
                dScores2.Add(results[cboAnalysisReferenceValues.SelectedIndex][aSelectedPC - 1].Scores[index, (int) lstPC2.SelectedIndex]);
            }
            for (var valueIndex = 0;
                valueIndex < results[cboAnalysisReferenceValues.SelectedIndex][aSelectedPC - 1].ReferenceValues.Length;
                valueIndex++)
            {
                // Min-max normalised error: residuals 0.1, 0.2 and 0.5 give 0, 0.25 and 1. Equal
                // residuals divide 0 by 0, and the NaN check maps that to 0.
                var maxError =
                    (residuals[valueIndex] -
                     residuals.Min()) / (residuals.Max() - residuals.Min());
                if (double.IsInfinity(maxError) || double.IsNaN(maxError) || double.IsPositiveInfinity(maxError) ||
                    double.IsNegativeInfinity(maxError))
                    maxError = 0;
                // The trackbar value is read as a percentage of the normalised range, and the test
                // is strict, so at 100 a specimen with normalised error 1 is left out. Points are
                // added only for specimens that pass, so series positions follow the kept
                // specimens in order.
                if (maxError < ( (double) trkMaxError.Value/100)) //if the specimens error is lower than the max error setting
                {
                    scoresSeries.Points.AddXY(dScores[valueIndex], dScores2[valueIndex]);
                    // Marker size is 80 times the normalised error with a floor of 3: 0.25 gives
                    // 20 and 0.02 gives 3.
                    scoresSeries.Points[scoresSeries.Points.Count - 1].MarkerSize =
                        (int) Math.Max(3, 80 * maxError);

                    // maxError is reused for the reference value normalised over all specimens,
                    // which picks the marker colour.
                    maxError = (yvalues[valueIndex] -
                     yvalues.Min()) / (yvalues.Max() - yvalues.Min());
                    if (double.IsInfinity(maxError) || double.IsNaN(maxError) ||
                        double.IsPositiveInfinity(maxError) ||
                        double.IsNegativeInfinity(maxError))
                        maxError = 0;
                    Color tmpColor = getColorForBrightness3((float) maxError);
                    scoresSeries.Points[scoresSeries.Points.Count - 1].MarkerColor =
                        Color.FromArgb(200, (int) tmpColor.R, (int) tmpColor.G, (int) tmpColor.B);
                }
            }
            // Axis bounds come from every specimen's scores, including filtered ones, so the range
            // does not change when the trackbar moves.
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
    }
}
