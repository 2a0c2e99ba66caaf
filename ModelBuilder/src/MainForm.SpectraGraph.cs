/*
 * Paints the spectra graph and builds one PLS model per reference column from the same model data.
 * The paint handler scales the background image by the zoom to get the drawing area and splits its
 * width into 306 equal columns. On that area it draws layers in order: column highlights, a
 * coloured wavelength label strip, then one curve per training spectrum, coloured by selection or
 * by reference value. BuildSpectraGraphBitmap supplies the blank image that sets the graph's size,
 * and getPointsMinMax gives the shared vertical scale. BuildModel reads the same training rows,
 * known values and spectra ranges, and fills the nipals* fields that other parts of the form read.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Serialization;

using DeviceDataLibrary;

using ModelBuilder.Data;
using ModelBuilder.Utils;
using ModelBuilder.Controls;

using FastColoredTextBoxNS;

using CenterSpace.NMath.Core;
using CenterSpace.NMath.Stats;
using System.Collections.Generic;

namespace ModelBuilder
{
	public partial class MainForm : Form
	{
        /// <summary>
        /// Reads the pan offset, zoom and background image of picSpectraGraph, the current tab and
        /// grid selections, and currentModel; it changes only the Graphics it is given.
        /// </summary>
        private void picSpectraGraph_Paint(object sender, PaintEventArgs e)
        {
            bool useCM = false;
            // Any notation other than exactly "nm" makes the labels show wavenumbers in cm-1.
            if (!mnuSetupAdvancedWavelengthNotationValue.Text.Equals("nm")) useCM = true;

            Graphics g = e.Graphics;
            // Moving the origin by the pan offset times the zoom shifts every later coordinate, so
            // all drawing below uses unpanned positions.
            g.TranslateTransform((float)picSpectraGraph.currentX * (float)picSpectraGraph.Zoom, (float)picSpectraGraph.currentY * (float)picSpectraGraph.Zoom);
            g.Clear(Color.SlateGray);

			// Invoke runs the delegate synchronously on the form's thread, so all drawing ends
			// before the handler returns and e.Graphics is still valid.
			Invoke(new MethodInvoker(() =>
			{
	            // The size comes from the background image that BuildSpectraGraphBitmap sets,
	            // scaled by the zoom; that image must exist before the first paint.
	            float width = picSpectraGraph.BackgroundImage.Width * (float)picSpectraGraph.Zoom;
	            float height = picSpectraGraph.BackgroundImage.Height * (float)picSpectraGraph.Zoom;
	            float stepUpNM = 30;

	            // Higher zoom gives a finer label step, counted in columns. For example, zoom 3
	            // falls in the "> 2" branch and gives a step of 6.
	            if (picSpectraGraph.Zoom > 20) stepUpNM = 1;
	            else if (picSpectraGraph.Zoom > 10) stepUpNM = 2;
	            else if (picSpectraGraph.Zoom > 5) stepUpNM = 3;
	            else if (picSpectraGraph.Zoom > 2) stepUpNM = 6;
	            else if (picSpectraGraph.Zoom >= 1) stepUpNM = 13;
	            else if (picSpectraGraph.Zoom > 0.5) stepUpNM = 16;
	            else stepUpNM = 24;

	            // pixelStep is the on-screen width of one column, and pixelsStepUp is the width of
	            // one label band. Width 612 gives pixelStep 2, and with step 6 each band is 12 px.
	            float pixelStep = width / 306;
	            float pixelsStepUp = pixelStep * stepUpNM;
	            int drawnPixels = (int)(width / pixelStep);

	            List<float> lineX = new List<float>();
	            List<float> wavelength = new List<float>();
	            float lastMaxWaveLength = currentModel.ModelWavelengths[currentModel.ModelWavelengths.Length - 1];
	            float minWaveLength = currentModel.ModelWavelengths[0];

	            // This first pass records where each band starts; drawingWidth is derived from it
	            // below. The loop counts i in columns, and the thisLine check ends it at the right
	            // edge.
	            for (float i = 0; i < width; i += Math.Abs(stepUpNM))
	            {
	                float thisLine = (float)i * (float)pixelStep;
	                if (thisLine < width)
	                {
	                    lineX.Add(i * pixelStep);
	                    // Both indices scale the band's fractional position by the wavelength
	                    // count. roundUp is capped at 304 and roundDown2 at 305, so both stay
	                    // inside the array.
	                    int roundUp = (int)Math.Round(currentModel.ModelWavelengths.Length * (thisLine / width));
	                    if(roundUp > 304) roundUp = 304;
	                    int roundDown = (int)Math.Round(currentModel.ModelWavelengths.Length * (((float)i + stepUpNM) * (float)pixelStep / width));
	                    int roundDown2 = Math.Min(roundDown, 305);

	                    Font drawingFont = new Font("Segoe UI", 8);
	                    float thisWavelength = currentModel.ModelWavelengths[Math.Min(currentModel.ModelWavelengths.Length - 1, (int)i)];

	                    float averageWavelength = 0;

	                    // At step 1 a band is a single column and takes that column's wavelength.
	                    // Wider bands take the midpoint between their start and end wavelengths,
	                    // and a failed lookup leaves 0.
	                    if (stepUpNM == 1) averageWavelength = currentModel.ModelWavelengths[roundUp];
	                    else
	                    {
	                        try
	                        {
	                            averageWavelength = currentModel.ModelWavelengths[roundUp] + ((currentModel.ModelWavelengths[roundDown2] - currentModel.ModelWavelengths[roundUp]) / 2);
	                        }
	                        catch (Exception) {}
	                    }

	                    wavelength.Add(averageWavelength);
	                }
	            }

	            // The plot ends at the far edge of the last band, which can go past width. At
	            // width 612 and step 13 the last band starts at column 299 (x 598), so
	            // drawingWidth is 598 + 26 = 624.
	            float drawingWidth = (float)(lineX[lineX.Count - 1] + pixelsStepUp);
	            float actualPixels = drawingWidth / 306;

	            // The dark rectangle marks the plotted area against the SlateGray clear colour.
	            g.FillRectangle(new SolidBrush(Color.FromArgb(255, 64, 64, 64)), 0, 0, drawingWidth, height);

	            Color rowHighlightColor;

				// On tab index 3 with analysis graph 4 or 7, one column at chartPixel is shaded,
				// drawn one column to the right of chartPixel * pixelStep; -1 means nothing is
				// shaded.
				if(tcModel.SelectedIndex == 3)
	            {
	                if (cboAnalysisGraph.SelectedIndex == 4 || cboAnalysisGraph.SelectedIndex == 7)
	                {
	                    if (chartPixel != -1)
	                    {
	                        rowHighlightColor = Color.FromArgb(128, SystemColors.Highlight);
	                        g.FillRectangle(new SolidBrush(rowHighlightColor), (chartPixel * pixelStep) + pixelStep, 0, pixelStep, height);
	                    }
	                }
	            }

	            if (tcModel.SelectedTab == tpModelSpectra)
	            {
	                Color brightnessColorBase = Color.FromArgb(128, Color.ForestGreen);
	                // While the hunting panel is shown, each hunting result for the chosen
	                // reference value paints a one-column band behind the spectra.
	                if (tcModel.SelectedTab == tpModelSpectra && pnlWavelengthHunt.Visible)
	                {
	                    if (currentModel.huntingResults != null)
	                    {
	                        if (currentModel.huntingResults[cboHuntingReferenceValues.SelectedIndex].Count > 0)
	                        {
	                            float[] modelWavelengths = new float[currentModel.huntingResults[cboHuntingReferenceValues.SelectedIndex].Count];
	                            int wlCount = currentModel.huntingResults[cboHuntingReferenceValues.SelectedIndex].Count;
	                            // MaxR2 is the largest R2 among the results. The pass below turns
	                            // each R2 into a fraction of it for the palette lookup.
	                            double MaxR2 = 0;
	                            double MinR2 = 0;

	                            for (int i = 0; i < modelWavelengths.Length; i++)
	                            {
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
	                            	// Pixel is matched by value against ModelWavelengths, so it
	                            	// must equal a model wavelength exactly to find its column.
	                            	int pixelWL = Array.IndexOf(currentModel.ModelWavelengths, currentModel.huntingResults[cboHuntingReferenceValues.SelectedIndex][j].Pixel);

	                            	int pixelWLNextWL = pixelWL + 1;

	                            	// Opacity follows R2 clamped to 0..255; for example, R2 0.8
	                            	// gives alpha 204, and a negative R2 gives 0.
	                            	int alpha = (int)Math.Max(0, Math.Min(255, 255 * currentModel.huntingResults[cboHuntingReferenceValues.SelectedIndex][j].R2));

	                            	Color brightnessColor = Color.FromArgb(alpha, brightnessColorBase);
	                                float pointBrightness = (float)((currentModel.huntingResults[cboHuntingReferenceValues.SelectedIndex][j].R2 - MinR2) / (MaxR2 - MinR2));
	                                // The palette colour uses brightness clamped to 0.01..1, so it
	                                // always comes from a valid palette index. The alpha from R2
	                                // is kept.
	                                brightnessColor = Color.FromArgb(alpha, getColorForBrightness((float)Math.Max(Math.Min(pointBrightness, 1), 0.01)));

	                                g.FillRectangle(new SolidBrush(brightnessColor), pixelWL * pixelStep, 0, (pixelWLNextWL - pixelWL) * pixelStep, height);
	                            }
	                        }
	                    }
	                }

	                rowHighlightColor = Color.FromArgb(128, SystemColors.Highlight);

	                // Each selected spectra-range cell shades its pixel span. The column bound is
	                // checked against row 0's range count only, and any exception skips just that
	                // cell.
	                foreach (DataGridViewCell selectedCell in gridModelSpectra.SelectedCells)
	                {
	                    try
	                    {
	                        if (selectedCell.Value != null)
	                        {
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

	            // One shared vertical scale for all curves. Equal min and max, including the 0,0
	            // returned on failure, stops every curve below from being drawn.
	            float[] pointsMinMax = getPointsMinMax();
	            float pointsMin = pointsMinMax[0];
	            float pointsMax = pointsMinMax[1];

	            Color dotColor = Color.White;
	            int dotColorAlpha = 0;
	            
	            // When training rows are selected, unselected spectra are drawn fainter (32
	            // instead of 64), so the selection stands out. Other tabs override this value
	            // below.
	            int allSpectraAlpha = gridTrainingSet.SelectedRows.Count > 0 ? 32 : 64;
	            
	            g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
	            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

	            DataGridViewSelectedRowCollection selectedTrainingRows = gridTrainingSet.SelectedRows;
	            List<int> selectedColumns = new List<int>();
	            
				// Column indices are gathered only on the training set tab, when no rows are
				// selected but some columns are.
				if(tcModel.SelectedTab == tpTrainingSet && selectedTrainingRows.Count == 0  && gridTrainingSet.SelectedColumns.Count > 0)
				{
					foreach(DataGridViewColumn sc in gridTrainingSet.SelectedColumns)
					{
						selectedColumns.Add(sc.Index);
					}
				}
	            
	            // penOffset cancels a downward pan so the label strip stays at the top of the
	            // view. With currentY -50 and zoom 2 the translation is -100 and penOffset is 100,
	            // a net of 0. Below zoom 1 the strip stays at the image top.
	            float penOffset = Math.Max((float)(picSpectraGraph.currentY * picSpectraGraph.Zoom) * -1f, 0);

	            if (picSpectraGraph.Zoom < 1)
	            {
	                penOffset = 0;
	            }

	            // The second pass draws the label strip and grid lines, going up to drawingWidth
	            // and not just width. Bands whose start index exceeds 305 are skipped.
	            for (float i = 0; i < drawingWidth; i += stepUpNM)
	            {
	                float thisLine = (float)i * (float)pixelStep;
	                int roundUp = (int)Math.Round(currentModel.ModelWavelengths.Length * (thisLine / width));

	                if (thisLine <= drawingWidth && roundUp <= 305)
	                {
	                    int roundDown = (int)Math.Round(currentModel.ModelWavelengths.Length * (((float)i + stepUpNM) * (float)pixelStep / width));
	                    int roundDown2 = Math.Min(roundDown, 305);

	                    Font drawingFont = new Font("Segoe UI", 8);

	                    float averageWavelength = 0;
	                    float halfStepWavelength = 0;

	                    // An out-of-range end index makes the half step 0, so that band gets a
	                    // flat colour and takes its start wavelength.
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
	                        // Wavelength in nm converts to wavenumber in cm-1 as 10^7 / nm; for
	                        // example, 500 nm gives 20000.
	                        float wavenumber = 10000000f / averageWavelength;
	                        wavelengthLabel = wavenumber.ToString("#") + "cm-1";
	                    }
	                    else
	                    {
	                        wavelengthLabel = averageWavelength + "nm";
	                    }

	                    SizeF labelSize = g.MeasureString(wavelengthLabel, drawingFont);

	                    // The gradient runs from the colour at the band's lower wavelength to the
	                    // colour at its upper wavelength, so neighbouring bands blend into a
	                    // continuous spectrum.
	                    Color startColor = Color.FromArgb(200, ColorUtils.getColorFromWaveLength(averageWavelength - halfStepWavelength));
	                    Color endColor = Color.FromArgb(200, ColorUtils.getColorFromWaveLength(averageWavelength + halfStepWavelength));

	                    System.Drawing.Drawing2D.LinearGradientBrush labelBrush = new System.Drawing.Drawing2D.LinearGradientBrush(new RectangleF(i * pixelStep, penOffset, pixelsStepUp, labelSize.Height * 1.1f), startColor, endColor, 0f);
	                    g.FillRectangle(labelBrush, i * pixelStep, penOffset, pixelsStepUp, labelSize.Height * 1.1f);

	                    // Text is drawn only when the step is under 23, so labels disappear at
	                    // zoom 0.5 and below, where the step is 24.
	                    if (stepUpNM < 23)
	                    {
	                        // Text is black on bands between 480 and 590 nm and white elsewhere,
	                        // centred in the band and nudged one pixel.
	                        Color labelColor = (averageWavelength > 480 && averageWavelength < 590) ? Color.Black : Color.White;
	                        g.DrawString(wavelengthLabel, drawingFont, new SolidBrush(labelColor), i * pixelStep + (pixelsStepUp / 2 - labelSize.Width / 2) - 1, penOffset + 1);
	                    }

	                    // The grid line at each band start is almost transparent (alpha 8), so it
	                    // only faintly divides the bands.
	                    g.DrawLine(new Pen(Color.FromArgb(8, Color.White), 1), i * pixelStep, penOffset, i * pixelStep, height);
	                }
	            }

	            float valueRange = 0;
	            float minValue = 0;
	            float maxValue = 0;
	            int referenceValueIndex = -1;
	            bool useAlternateColors = false;
	            Color spectraColor = Color.FromArgb(255, Color.White);

	            // Every tab other than index 0 dims uncoloured spectra to alpha 10. It may also
	            // pick a reference column to colour curves by.
	            if (tcModel.SelectedIndex != 0)
	            {
	                allSpectraAlpha = 10;
	                List<float> referenceValues = new List<float>();

	                // The reference column comes, in priority order, from the hunting selector,
	                // the current column of the reference grid on tab 1 (less the specimen
	                // column), or the current row of the spectra range grid on tab 2.
	                if (pnlWavelengthHunt.Visible)
	                {
	                    useAlternateColors = true;
	                    referenceValueIndex = cboHuntingReferenceValues.SelectedIndex;
	                }
	                else if (tcModel.SelectedIndex == 1 && gridReferenceValues.CurrentCell != null && gridReferenceValues.CurrentCell.ColumnIndex > 0)
	                {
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
	                    // The value range spans all training rows, excluded ones included, with
	                    // NaN values skipped. With no usable values, min, max and range all stay
	                    // 0.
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
	           
	            // Each training row is drawn as one curve. An exception in one row is caught, so
	            // the remaining rows are still drawn.
	            for (int i = 0; i < currentModel.TrainingSetRows.Count(); i++)
	            {
	                TrainingSetRow trainingSetRow = currentModel.TrainingSetRows[i];

	                try
	                {
	                    if (pointsMin != pointsMax)
	                    {
	                        // Rows in selectedRows take their colour from randomColors at full
	                        // opacity. Reference colouring applies only when nothing is selected.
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
	                                    // Brightness is the value's position within the range,
	                                    // floored at 0.001. For example, value 15 with min 10 and
	                                    // max 30 gives 0.25. A zero or NaN range draws the curve
	                                    // white instead.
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

	                                    // On the reference values tab, with one cell selected, the
	                                    // curve whose specimen matches that row's first cell is
	                                    // drawn solid white so it stands out.
	                                    if (tcModel.SelectedTab == tpReferenceValues && gridReferenceValues.SelectedCells.Count == 1 && !gridReferenceValues.CurrentRow.IsNewRow)
	                                    {
	                                        int specimenNumber = 0;
	                                        if (int.TryParse(gridReferenceValues.Rows[gridReferenceValues.SelectedCells[0].RowIndex].Cells[0].Value.ToString(), out specimenNumber) && specimenNumber == trainingSetRow.SpecimenNumber)
	                                        {
	                                            dotColor = Color.White;
	                                            dotColorAlpha = 255;
	                                        }
	                                    }
	                                    // Only the first known-value row with a matching specimen
	                                    // number is used.
	                                    break;
	                                }
	                            }
	                        }
	                        else
	                        {
	                            // With neither selection nor reference colouring, the curve is
	                            // white at the alpha set above.
	                            dotColor = spectraColor;
	                            dotColorAlpha = allSpectraAlpha;
	                        }

	                        // Excluded rows get a colour but no curve. A tension of 0 makes
	                        // DrawCurve join the points with straight segments.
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

	            float penHatchSize = ((lastMaxWaveLength - currentModel.ModelWavelengths[0]) / width);
	            float pointsMaxScaled = (0 - pointsMin) / (pointsMax - pointsMin);

	            // The control's client rectangle is intersected with each ancestor's client area
	            // in screen coordinates, then mapped back to control coordinates.
	            Control visibleControl = picSpectraGraph;
	            Rectangle visibleRectangle = visibleControl.RectangleToScreen(visibleControl.ClientRectangle);
	            for (; visibleControl != null; visibleControl = visibleControl.Parent)
	            {
	                visibleRectangle = Rectangle.Intersect(visibleRectangle, visibleControl.RectangleToScreen(visibleControl.ClientRectangle));
	            }
	            visibleRectangle = picSpectraGraph.RectangleToClient(visibleRectangle);

	            g.Flush();
            }));
		}

		/// <summary>
		/// Only the image size matters here. The paint handler scales it by the zoom and draws
		/// everything itself. For example, a 612 x 300 image at zoom 2 gives a 1224 px wide graph.
		/// </summary>
		public void BuildSpectraGraphBitmap(int aWidth, int aHeight)
        {
            int drawingWidth = aWidth;
            int imageHeight = aHeight;
            Bitmap spectraBitmap = new Bitmap(drawingWidth, imageHeight);
            Graphics g = Graphics.FromImage(spectraBitmap);
            g.Clear(Color.SlateGray);
            g.Dispose();
            // The old background is disposed before it is replaced. The control gets a copy, so
            // the local bitmap can be disposed as well.
            if (picSpectraGraph.BackgroundImage != null)
                picSpectraGraph.BackgroundImage.Dispose();
            picSpectraGraph.BackgroundImage = new Bitmap(spectraBitmap);
            spectraBitmap.Dispose();
        }

		/// <summary>
		/// Brightness picks a blaze entry scaled to its last index; 1 gives the last colour, and
		/// with 11 entries 0.5 gives index 5. Values that land outside the list return white.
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
		
		/// <summary>
		/// Returns black whatever the brightness. The paint handler uses it when useAlternateColors
		/// is set.
		/// </summary>
		public Color getColorForBrightness2(float aBrightness)
		{
			return Color.Black;
		}
		
		/// <summary>
		/// The absolute value maps a negative brightness like its positive. There is no catch here,
		/// so a brightness above 1 throws on the index.
		/// </summary>
		public Color getColorForBrightness3(float aBrightness)
		{
			return blaze3[(int)(Math.Abs(aBrightness) * (blaze3.Count() - 1))];
		}

        /// <summary>
        /// Returns the minimum and maximum spectrum values over non-excluded rows as a two-element
        /// array, or 0,0 when there are no rows or any step fails outside the inner guards.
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
	                    // The spectrum is cloned so that zeroing entries outside the chosen
	                    // wavelength window leaves the model's data unchanged.
	                    float[] pointsValues = (float[])currentModel.TrainingSetRows[i].Spectra.Clone();

	                    try
	                    {
	                        // The start text is parsed, offset by 285 and divided by 3 to get a
	                        // count of leading entries to zero. "300" gives 5, clearing indices 0
	                        // to 4. A parse failure or an out-of-range index ends this step only.
	                        for (int x = 0; x < ((int.Parse(this.lstStartWavelength.Text) - 285) / 3); x++)
	                        {
	                            pointsValues[x] = 0;
	                        }
	                    }
	                    catch { }
	
	                    try
	                    {
	                        // Zeroing goes from the index derived from the end text up to index
	                        // 307, so "900" gives 205 and clears 205 onward. The zeros stay in the
	                        // data, so the range includes 0 once anything is cleared.
	                        for (int x = (int.Parse(this.lstEndWavelength.Text) - 285) / 3; x < 308; x++)
	                        {
	                            pointsValues[x] = 0;
	                        }
	                    }
	                    catch { }
	
	                    points.AddRange(pointsValues);
                	}
                }

                // Min on an empty list throws, and the catch turns that into 0,0, which the paint
                // handler treats as nothing to draw.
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
		/// Returns per-column results for components 1–12 and sets the nipals* fields used
		/// elsewhere.
		/// </summary>
		private NIPALSUtils.NIPALSResults[][] BuildModel()
		{
			// UI changes go through Invoke so they run on the form's thread. The progress bar and
			// label are repainted at once rather than on the next message.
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
            
            // There is one result array per reference column, and each nipals* field below holds
            // one entry per column.
            NIPALSUtils.NIPALSResults[][] tester = new NIPALSUtils.NIPALSResults[currentModel.KnownValueColumns.Count][];
            double Max = double.MinValue;
            double Min = double.MaxValue;

            nipalsRegressionCoefficients = new DoubleVector[currentModel.KnownValueColumns.Count];
            nipalsBCoefficients = new float[currentModel.KnownValueColumns.Count];
            nipalsReferenceValuesVector = new DoubleVector[currentModel.KnownValueColumns.Count];
            nipalsSpectraMatrix = new DoubleMatrix[currentModel.KnownValueColumns.Count];
            nipalsWavelengths = new ArrayList[currentModel.KnownValueColumns.Count];
            individualRMSEC = new float[currentModel.KnownValueColumns.Count][];

			Invoke (
				(MethodInvoker)(
					delegate {
			            // Each column takes 100 progress units. CurrentOffset, reset above and
			            // advanced by 100 after each column, matches this scale.
			            buildProgress.Maximum = 100 * currentModel.KnownValueColumns.Count;
					}
				)
			);
            
            NIPALSUtils.fixedNipalsSpectraMatrix = new DoubleMatrix[currentModel.KnownValueColumns.Count];
            NIPALSUtils.fixedNipalsReferenceValuesVector = new DoubleVector[currentModel.KnownValueColumns.Count];
            
            // Column i uses SpectraRangeRows[i], so there must be at least as many spectra range
            // rows as reference columns.
            for (int i = 0; i < currentModel.KnownValueColumns.Count; i++)
            {
                nipalsWavelengths[i] = new ArrayList();
                List<float> data = new List<float>();
                List<int> pixels = new List<int>();

                for (int j = 0; j < currentModel.SpectraRangeRows[i].SpectraRanges.Count; j++)
                {
                    // Ranges are inclusive at both ends, and overlapping ranges add the same pixel
                    // twice, giving a repeated matrix column.
                    for (int k = currentModel.SpectraRangeRows[i].SpectraRanges[j].FirstPixel; k <= currentModel.SpectraRangeRows[i].SpectraRanges[j].LastPixel; k++)
                    {
                        pixels.Add(k);
                    }
                }

                // These fields are rebuilt for each column, so after the loop they hold only the
                // last column's data.
                nipalsSpectraData = new ArrayList();
                nipalsReferenceValuesData = new ArrayList();

                ArrayList trainingSetRows = new ArrayList();
                ArrayList trainingSetNames = new ArrayList();

                foreach (int pixel in pixels)
                {
                	data.Add(currentModel.ModelWavelengths[pixel]);
                }
                
                foreach (float wavelength in data)
                {
                    float val = (float)wavelength;
                    nipalsWavelengths[i].Add(val);
                }

                for (int trainingSetRow = 0; trainingSetRow < currentModel.TrainingSetRows.Count(); trainingSetRow++)
                {
	                // Only non-excluded rows become matrix rows. Specimen numbers and names are
	                // gathered in the same order, so they line up with the matrix rows and
	                // reference values.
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
		                    // The reference value comes from the first known-value row with the
		                    // same specimen number; First throws if no row matches. Max and Min
		                    // track the extremes across all columns.
		                    double value = double.Parse(currentModel.KnownValueRows.First(e => e.SpecimenNumber == currentModel.TrainingSetRows[trainingSetRow].SpecimenNumber).Values[i].ToString());
		
		                    if (value > Max) Max = value;
		                    if (value < Min) Min = value;
		
		                    nipalsReferenceValuesData.Add(value);
		                    nipalsSpectraData.Add(spectra);
		                    trainingSetRows.Add(currentModel.TrainingSetRows[trainingSetRow].SpecimenNumber);
		                    trainingSetNames.Add(currentModel.TrainingSetRows[trainingSetRow].Name);
	                    }
	                }
                }

                nipalsReferenceValuesVector[i] = new DoubleVector((double[])nipalsReferenceValuesData.ToArray(typeof(double)));
                // The matrix has one row per used spectrum and one column per selected pixel. It
                // is filled from the stored arrays in the same order.
                nipalsSpectraMatrix[i] = new DoubleMatrix(nipalsSpectraData.Count, pixels.Count);

                for (int j = 0; j < nipalsSpectraMatrix[i].Rows; j++)
                {
                    double[] spectra = (double[])nipalsSpectraData[j];
                    
                    for (int k = 0; k < nipalsSpectraMatrix[i].Cols; k++)
                    {
                        nipalsSpectraMatrix[i][j, k] = spectra[k];
                    }
                }
                
                // The column title and index, specimen numbers, names, spectra matrix and
                // reference vector are passed with the component bounds 1 and 12.
                tester[i] = NIPALSUtils.ExecuteNIPALS (
										                currentModel.KnownValueColumns[i].Title, 
										                i, 
										                (int[])trainingSetRows.ToArray(typeof(int)),
										                (string[])trainingSetNames.ToArray(typeof(string)),
										                nipalsSpectraMatrix[i], 
										                nipalsReferenceValuesVector[i], 
										                1, 
										                12
										              );

                CurrentOffset += 100;

                // Each result gets its own float copy of this column's wavelengths, one per matrix
                // column.
                foreach (var res in tester[i])
                {
                    res.Wavelengths = new float[nipalsWavelengths[i].Count];

                    for (int g = 0; g < res.Wavelengths.Length; g++)
                    {
                        res.Wavelengths[g] = (float)nipalsWavelengths[i][g];
                    }
                }

                // For each result, regression coefficients are gathered from the first
                // PrincipleComponents results of this column. This requires those results to exist
                // at indices 0 onward.
                foreach(var d in tester[i])
                {
                    List<double[]> tempPrinCoeffGroup = new List<double[]>();
                    for (int j = 0; j < d.PrincipleComponents; j++)
                    {
                    	tempPrinCoeffGroup.Add((double[])tester[i][j].RegressionCoefficients.ToArray().Clone());
                    }

                    // Each entry after the first is passed with the coefficients of result j-1 to
                    // SubtractOneArrayFromAnother. Those coefficients are copied fresh from
                    // tester, so each step pairs model j with the unaltered model j-1. A result
                    // with 3 components pairs the coefficients of results 1 and 0, then of 2 and
                    // 1.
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
						// The wait cursor set at the start is restored only here, after every
						// column has been built.
						Cursor = Cursors.Default;
					}
				)
			);

            return tester;
		}
	}
}
