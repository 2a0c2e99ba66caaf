/*
 * Fills the main form's three model-analysis charts from arrays computed elsewhere. The first is a
 * column chart of influence per wavelength. The second plots predicted against reference values,
 * with a perfect-prediction diagonal. The third plots calibration and cross-validation error per
 * number of components, with the chosen count highlighted. Each method clears its chart's series
 * before adding new ones, so calling it again replaces the old plot. Axis ranges come from Min and
 * Max of the arrays, and Min and Max throw on an empty array, so each array passed in must hold at
 * least one value.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using ModelBuilder.Utils;

namespace ModelBuilder
{
    public partial class MainForm
    {
        /// <summary>
        /// Draws one column per value at x = 0, 1, 2 and so on. Each column is labelled with the
        /// wavelength at the same index, so aWavelengths must be at least as long as aValues.
        /// </summary>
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
            // The percent format multiplies by 100: a value of 0.25 is labelled 25%.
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

            for (int i = 0; i < aValues.Length; i++)
            {
                seriesWavelengthInfluence.Points.AddXY(i, aValues[i]);
                // Each column's brightness is its value divided by the largest value. For values
                // 2, 4 and 8 the columns get 0.25, 0.5 and 1.
                seriesWavelengthInfluence.Points[seriesWavelengthInfluence.Points.Count - 1].Color = getColorForBrightness((float)(aValues[i] / aValues.Max()));

                // The label covers the column's slot from i to i + 1. The "##" format drops
                // decimals, so a wavelength of 729.6 shows as 730.
                chartWavelengthInfluence.ChartAreas[0].AxisX.CustomLabels.Add(i, i + 1, aWavelengths[i].ToString("##"));
            }
            chartWavelengthInfluence.ChartAreas[0].AxisX.Title = "Wavelength";
            chartWavelengthInfluence.ChartAreas[0].AxisY.Title = "Regression Coefficient * (Spectra Avg / Standard Deviation)";
            // Columns sit at 0 to n - 1, so an X range of -1 to n leaves one empty slot on either
            // side.
            chartWavelengthInfluence.ChartAreas[0].AxisX.Minimum = -1;
            chartWavelengthInfluence.ChartAreas[0].AxisX.Maximum = aWavelengths.Count();
            // The Y range is exactly the value range, so the tallest column reaches the top of the
            // plot.
            chartWavelengthInfluence.ChartAreas[0].AxisY.Minimum = aValues.Min();
            chartWavelengthInfluence.ChartAreas[0].AxisY.Maximum = aValues.Max();
            chartWavelengthInfluence.ChartAreas[0].AxisX.LabelStyle.Enabled = false;

            chartWavelengthInfluence.ChartAreas[0].AxisX.LabelStyle.Format = "#.## nm";
        }

        /// <summary>
        /// Keeps the three arrays in the form's fields, then plots them. They are indexed together,
        /// so the cross-validation and reference arrays must be at least as long as
        /// aPredictionValues.
        /// </summary>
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
            for (int i = 0; i < aPredictionValues.Length; i++)
            {
                // Each specimen gives three points at the same X, its reference value: the
                // full-set prediction, the cross-validation prediction, and the reference itself
                // on the diagonal.
                seriesPrediction.Points.AddXY(aReferenceValues[i], aPredictionValues[i]);
                seriesCVPrediction.Points.AddXY(aReferenceValues[i], aCVPredictionValues[i]);
                seriesReferenceValues.Points.AddXY(aReferenceValues[i], aReferenceValues[i]);
            }

            // Plot Perfect Prediction Line
            seriesPerfectPrediction.Points.AddXY(aReferenceValues.Min(), aReferenceValues.Min());
            seriesPerfectPrediction.Points.AddXY(aReferenceValues.Max(), aReferenceValues.Max());

            // The diagonal, running from (min, min) to (max, max) of the references, is added
            // first; series added later are drawn over it.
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
            // The Abs keeps the margin outward for any sign. References from 10 to 50 give X from
            // 9 to 55. A maximum of -5 gives -5 + 0.5 = -4.5.
            chartPredictionError.ChartAreas[0].AxisX.Maximum = aReferenceValues.Max() + Math.Abs(aReferenceValues.Max()) * 0.1;
            // The Y range covers all three value sets so that no prediction falls outside the
            // plot, with a 1% margin on either side, also for negative values.
            double yMinimum = Math.Min(Math.Min(aPredictionValues.Min(), aCVPredictionValues.Min()), aReferenceValues.Min());
            double yMaximum = Math.Max(Math.Max(aPredictionValues.Max(), aCVPredictionValues.Max()), aReferenceValues.Max());
            // For example, values from -2 to 40 give a Y range of -2.02 to 40.4.
            chartPredictionError.ChartAreas[0].AxisY.Minimum = yMinimum - Math.Abs(yMinimum) * 0.01;
            chartPredictionError.ChartAreas[0].AxisY.Maximum = yMaximum + Math.Abs(yMaximum) * 0.01;
        }

        /// <summary>
        /// Plots RMSEC and RMSECV against component counts 1 to n, where element i of each array is
        /// the error with i + 1 components. aSelectedPC counts from 1 and picks the point to
        /// highlight. The arrays are indexed together, so aRMSECV_PCs must be at least as long as
        /// aRMSEC_PCs.
        /// </summary>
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
                seriesRMSEC_PCS.Points.AddXY(i + 1, aRMSEC_PCs[i]);
                seriesRMSECV_PCS.Points.AddXY(i + 1, aRMSECV_PCs[i]);
                // The selection series gets a bar at every count, as tall as the top of the Y
                // axis. Bars use the default column chart type. The loop further down makes every
                // bar but the selected one fully transparent.
                seriesSelectedPC.Points.AddXY(i + 1, Math.Max(aRMSECV_PCs.Max(), aRMSEC_PCs.Max()) * 1.2);
            }

            //setup the scale
            chartRMSE.ChartAreas[0].AxisX.Minimum = 0;
            // X runs from 0 to n + 1 so that the points at 1 and n do not sit on the plot's edges.
            // The interval offset of 1 lines the intervals up with whole component counts.
            chartRMSE.ChartAreas[0].AxisX.Maximum = aRMSEC_PCs.Length + 1;
            chartRMSE.ChartAreas[0].AxisX.IntervalOffset = 1.0f;
            // For example, errors from 0.5 to 2.0 give a Y range of 0.4 to 2.4. The selection
            // bars, at 1.2 times the maximum, then reach exactly the top.
            chartRMSE.ChartAreas[0].AxisY.Minimum = Math.Min(aRMSECV_PCs.Min(), aRMSEC_PCs.Min()) * 0.8;
            chartRMSE.ChartAreas[0].AxisY.Maximum = Math.Max(aRMSECV_PCs.Max(), aRMSEC_PCs.Max()) * 1.2;

            chartRMSE.ChartAreas[0].AxisX.Title = "Principle Components";
            chartRMSE.ChartAreas[0].AxisY.Title = "Root Mean Square Error";

            // The order of adding sets the indexes the loop below depends on: selection bars are
            // Series[0], RMSEC Series[1] and RMSECV Series[2].
            chartRMSE.Series.Add(seriesSelectedPC);
            chartRMSE.Series.Add(seriesRMSEC_PCS);
            chartRMSE.Series.Add(seriesRMSECV_PCS);

            // Half-transparent highlight colour for the selection bars; unselected bars are set to
            // alpha 0 in the loop.
            chartRMSE.Series[0].Color = Color.FromArgb(128, SystemColors.Highlight);

            for (int i = 0; i < aRMSEC_PCs.Length; i++)
            {
                chartRMSE.Series[1].Points[i].MarkerStyle = MarkerStyle.Circle;
                chartRMSE.Series[2].Points[i].MarkerStyle = MarkerStyle.Circle;
               
                // i counts from 0 while aSelectedPC counts from 1. A selection outside 1 to n
                // highlights no point and leaves every bar hidden.
                if (i == aSelectedPC - 1)
                {
                    chartRMSE.Series[1].Points[i].MarkerSize = 10;
                    chartRMSE.Series[2].Points[i].MarkerSize = 10;
                    chartRMSE.Series[0].Points[i].Color = Color.FromArgb(128, SystemColors.Highlight);
                    // The selected points get larger markers and their error printed with two
                    // decimals, so 0.4567 shows as 0.46. The text is bold, 8-point, in the colour
                    // of its own line.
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

                    // Alpha 0 hides the bar while keeping its point, so the bar indexes still line
                    // up with the component counts.
                    chartRMSE.Series[0].Points[i].Color = Color.FromArgb(0, SystemColors.Highlight);
                    chartRMSE.Series[1].Points[i].MarkerSize = 5;
                    chartRMSE.Series[2].Points[i].MarkerSize = 5;
                }
            }
        }
    }
}
