/*
 * Scores each model wavelength on its own against each known-value column by fitting a one-point
 * regression through WindowHuntingUtils.ExecuteNIPALS over the training rows that are not
 * excluded. WavelengthHunt loops over columns on the outside and wavelengths on the inside. Before
 * each fit it reports progress through the static ProgressChanged callback and checks the static
 * Cancel flag. Each fit yields a WavelengthHuntResults with its fit statistics and the specimen
 * with the largest individual cross-validation error, or -1 values when the fit fails. Cancel and
 * ProgressChanged are static, so every caller shares them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using CenterSpace.NMath.Core;
using System.Windows;
using ModelBuilder.Data;

namespace ModelBuilder.Utils
{
    public class SearchSpectra
    {
        /// <summary>
        /// Set to true to stop WavelengthHunt at its next wavelength. The method resets it to false
        /// when it starts, so a request made before a call is lost.
        /// </summary>
        public static bool Cancel = false;

        /// <summary>
        /// Receives a status message and the fraction of work done, above 0 and at most 1.
        /// </summary>
        public delegate void ProgressChangedEventHandler(string aStatus, double aProgress);

        public static ProgressChangedEventHandler ProgressChanged;

        private static void OnProgressChanged(string aStatus, double aProgress)
        {
            if (ProgressChanged != null)
            {
                ProgressChanged(aStatus, aProgress);
            }
        }

        /// <summary>
        /// Outcome for one wavelength and one known-value column. The -1 values mark a failed fit,
        /// as written by the catch block in WavelengthHunt.
        /// </summary>
        public class WavelengthHuntResults
        {
            public float Pixel = -1f;
            public double R2 = -1d;
            public double RMSEC = -1d;
            public double RMSECV = -1d;
            public int worstSpecimen = -1;

            public WavelengthHuntResults(float aPixel, double aR2, double aRMSEC, double aRMSECV, int aWorstSpecimen)
            {
                Pixel = aPixel;
                R2 = aR2;
                RMSEC = aRMSEC;
                RMSECV = aRMSECV;
                worstSpecimen = aWorstSpecimen;
            }
        }

        /// <summary>
        /// Returns one list per known-value column, each with one entry per model wavelength in
        /// ModelWavelengths order. Cancellation throws out to the caller, while any other failure
        /// inside a fit becomes a -1 entry.
        /// </summary>
        public static List<WavelengthHuntResults>[] WavelengthHunt(F750ModelFileData currentModel)
        {
            // Number of adjacent spectrum points in each fit, starting at index i. With 1, each
            // regression has a single predictor, Spectra[i].
            int binSize = 1;

            Cancel = false;
            List<WavelengthHuntResults>[] results = new List<WavelengthHuntResults>[currentModel.KnownValueColumns.Count];
            // Float, so the progress division below is not integer division. With 2 columns and
            // 100 wavelengths, totalWork is 200 and the 50th step reports 0.25.
            float totalWork = (currentModel.KnownValueColumns.Count * currentModel.ModelWavelengths.Length);
            int currentWork = 0;
            for (int k = 0; k < currentModel.KnownValueColumns.Count; k++)
            {
                List<WavelengthHuntResults> wavelengthHuntResults = new List<WavelengthHuntResults>();
                for (int i = 0; i < currentModel.ModelWavelengths.Length; i++)
                {
                    currentWork++;
                    OnProgressChanged("Measuring correlation between " + currentModel.ModelWavelengths[i] + "nm and " + currentModel.KnownValueColumns[k].Title + "...", currentWork / totalWork);
                    // Checked outside the try, so the cancellation exception is not caught and
                    // turned into a -1 entry.
                    if (Cancel)
                    {
                        Cancel = false;
                        throw new Exception("User cancelled!");
                    }
                    try
                    {
                        double max = double.MinValue;
                        double min = double.MaxValue;

                        DoubleVector[] Ys = new DoubleVector[currentModel.KnownValueColumns.Count];

                        float[] interceptCoeff = new float[currentModel.KnownValueColumns.Count];

                        DoubleVector[] classColumnsValues = new DoubleVector[currentModel.KnownValueColumns.Count];

                        DoubleMatrix[] currentSpectraMatrix = new DoubleMatrix[currentModel.KnownValueColumns.Count];
                        float[][] IndividualRMSEC = new float[currentModel.KnownValueColumns.Count][];
                        ArrayList spectraTemp = new ArrayList();
                        ArrayList temp = new ArrayList();
                        double[] currentSpectra = new double[0];

                        for (int r = 0; r < currentModel.TrainingSetRows.Count(); r++)
                        {
                            // A new array per row is needed because spectraTemp keeps references.
                            // Reusing one array would make every stored row hold the last
                            // spectrum.
                            currentSpectra = new double[binSize];
                            //calculate spectra bins
                            for (int j = 0; j < binSize; j++)
                            {
                                currentSpectra[j] = (double)currentModel.TrainingSetRows[r].Spectra[i + j];
                            }
                            // Excluded rows are skipped, so matrix rows and known values line up
                            // with the non-excluded rows in training-set order.
                            if (currentModel.TrainingSetRows[r].Exclude == false)
                            {
                                // Finds the known row by specimen number. If none matches, First
                                // throws and the wavelength gets a -1 entry. The value must be
                                // text that double.Parse accepts.
                                double known = double.Parse(currentModel.KnownValueRows.First(x => x.SpecimenNumber == currentModel.TrainingSetRows[r].SpecimenNumber).Values[k].ToString());
                                if (known > max)
                                {
                                    max = known;
                                }
                                if (known < min)
                                {
                                    min = known;
                                }
                                temp.Add(known);
                                spectraTemp.Add(currentSpectra);
                            }
                        }

                        classColumnsValues[k] = new DoubleVector((double[])temp.ToArray(typeof(double)));

                        currentSpectraMatrix[k] = new DoubleMatrix(spectraTemp.Count, currentSpectra.Length);
                        int h = 0;
                        for (h = 0; h < currentSpectraMatrix[k].Rows; h++)
                        {
                            double[] current = (double[])spectraTemp[h];
                            for (int j = 0; j < currentSpectraMatrix[k].Cols; j++)
                            {
                                currentSpectraMatrix[k][h, j] = current[j];
                            }
                        }
                        WindowHuntingUtils.NIPALSResults nipalsResultsIV = WindowHuntingUtils.ExecuteNIPALS(currentSpectraMatrix[k], classColumnsValues[k], 1, 1);

                        interceptCoeff[k] = (float)nipalsResultsIV.InterceptCoefficient;

                        Ys[k] = nipalsResultsIV.RegressionCoefficients;

                        IndividualRMSEC[k] = nipalsResultsIV.IndividualRMSEC;

                        // A NaN intercept marks a failed fit, and the throw lands in the catch,
                        // which records -1 values.
                        if (double.IsNaN(interceptCoeff[k]))
                        {
                            throw new Exception("Error building model");
                        }
                        // Array.IndexOf below returns the first position holding this maximum, so
                        // ties go to the earliest non-excluded row.
                        float worstRMSECV = nipalsResultsIV.IndividualRMSECV.Max();

                        // The index counts only the rows left in the model, so it is looked up among
                        // those.
                        int worstSpecimen = Array.IndexOf(nipalsResultsIV.IndividualRMSECV.ToArray(), worstRMSECV);

                        // Maps that position back to a specimen number by filtering the training
                        // rows with the same Exclude test as above.
                        wavelengthHuntResults.Add(new WavelengthHuntResults(aPixel: currentModel.ModelWavelengths[i],
                                                                          aR2: nipalsResultsIV.GoodnessOfFit,
                                                                          aRMSEC: nipalsResultsIV.RMSEC,
                                                                          aRMSECV: nipalsResultsIV.RMSECV,
                                                                          aWorstSpecimen: currentModel.TrainingSetRows.Where(r => r.Exclude == false).ElementAt(worstSpecimen).SpecimenNumber));
                    }
                    catch (Exception)
                    {
                        // Keeps one entry per wavelength even on failure, so list positions still
                        // match ModelWavelengths.
                        wavelengthHuntResults.Add(new WavelengthHuntResults(aPixel: currentModel.ModelWavelengths[i],
                                                                             aR2: -1,
                                                                             aRMSEC: -1,
                                                                             aRMSECV: -1,
                                                                             aWorstSpecimen: -1));
                    }
                }
                results[k] = wavelengthHuntResults;
            }
            return results;
        }
    }
}
