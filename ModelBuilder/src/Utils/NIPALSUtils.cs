/*
 * Builds PLS1 regression models with the NMath NIPALS algorithm for one reference property at a
 * time and scores them over a range of principal component counts. The public entry first drops
 * specimens whose reference value is NaN and caches the filtered spectra and values in static
 * arrays at slot aReferenceValue. It then fits one model per count, each with calibration
 * statistics and held-out predictions from subsets built on the specimen IDs. Progress goes out
 * through ProgressChanged, the static Cancel flag is checked between counts, and one result is
 * marked IsBest. All state is static, so every run shares it.
 */
using System;
using CenterSpace.NMath.Core;
using CenterSpace.NMath.Stats;
using System.Collections.Generic;
using ModelBuilder.Properties;
using System.Linq;

namespace ModelBuilder.Utils {

    class NIPALSUtils {

        public static NIPALSResults[] ExecuteNIPALS(string aReferenceValueTitle, int aReferenceValue, int[] aSpecimenIDs, string[] aSpecimenTitles, DoubleMatrix aSourceData, DoubleVector aReferenceValues, int aMinPCs = 1, int aMaxPCs = 13) {
            // Clears any earlier cancel request, so only a request made during this run stops it.
            Cancel = false;
            // toRemove collects the indices to keep: those whose reference value is not NaN. IDs,
            // titles and spectra rows are compacted to these indices in their original order.
            List<int> toRemove = new List<int>();
            for(int i = 0; i < aReferenceValues.Length; i++){
                if (!double.IsNaN(aReferenceValues[i])) toRemove.Add(i);
            }

            // The filtered copies overwrite slot aReferenceValue of both static caches, so the
            // caller must allocate both arrays with that slot.
            fixedNipalsReferenceValuesVector[aReferenceValue] = new DoubleVector(toRemove.Count);
            fixedNipalsSpectraMatrix[aReferenceValue] = new DoubleMatrix(toRemove.Count, aSourceData.Cols);

            int[] holder = new int[toRemove.Count];
            string[] holderTitles = new string[toRemove.Count];

            for (int i = 0; i < toRemove.Count; i++) {
                fixedNipalsReferenceValuesVector[aReferenceValue][i] = aReferenceValues[toRemove[i]];
                for (int b = 0; b < aSourceData.Cols; b++) {
                    fixedNipalsSpectraMatrix[aReferenceValue][i, b] = aSourceData[toRemove[i], b];
                }
                holder[i] = aSpecimenIDs[toRemove[i]];
                holderTitles[i] = aSpecimenTitles[toRemove[i]];
            }

            // From here on the parameters point at the filtered data, so every model below sees
            // only specimens that have reference values.
            aSpecimenIDs = holder;
            aSpecimenTitles = holderTitles;

            aReferenceValues = fixedNipalsReferenceValuesVector[aReferenceValue];
            aSourceData = fixedNipalsSpectraMatrix[aReferenceValue];

            // There is one result per count from aMinPCs to aMaxPCs - 1; the defaults 1 and 13
            // give 12 results for 1 to 12 components. With aMaxPCs equal to aMinPCs the array is
            // empty, and the search below throws.
            NIPALSResults[] results = new NIPALSResults[aMaxPCs - aMinPCs];

            for (int pcs = aMinPCs; pcs < aMaxPCs; pcs++) {
                results[pcs - aMinPCs] = ExecuteNIPALS(aReferenceValue, aSpecimenIDs, aSourceData, aReferenceValues, pcs);
                results[pcs - aMinPCs].SpecimenIDs = aSpecimenIDs;
                results[pcs - aMinPCs].SpecimenTitles = aSpecimenTitles;
                if (!results[pcs - aMinPCs].IsGood) {
                    results[pcs - aMinPCs].RMSEC = 0.0;
                    results[pcs - aMinPCs].RMSECV = 0.0;
                }
                // Cancel is checked only after a whole count finishes. It is reset before
                // throwing, so the next run starts clear.
                if (Cancel) {
                    Cancel = false;
                    throw new Exception("User cancelled!");
                }
                // Progress is (pcs - aMinPCs + 1) / (aMaxPCs - aMinPCs). With the defaults 1 and 13,
                // pcs 6 reports 0.5 and the last count, 12, reports 1.0.
                OnProgressChanged("Processing " + aReferenceValueTitle + " for " + (pcs) + " Principle Components...", (((float)(pcs - aMinPCs + 1)) / ((float)(aMaxPCs - aMinPCs))));
            }

            //next find the best value for Goodness of Fit
            double bestGOF = 0.0D;
            double worstRMSE = double.MinValue;
            double bestRMSE = double.MaxValue;
            double bestLastRMSE = double.MaxValue; ;
            int bestRMSEIndex = -1;
            for (int i = aMinPCs; i < aMaxPCs; i++) {
                if (!results[i - aMinPCs].IsGood) continue;
                if (results[i - aMinPCs].RMSECV > worstRMSE) worstRMSE = results[i - aMinPCs].RMSECV;
                if (results[i - aMinPCs].CVGoodnessOfFit > bestGOF) bestGOF = results[i - aMinPCs].CVGoodnessOfFit;
            }


            //now the best value for RMSECV diminishing returns
            for (int i = aMinPCs; i < aMaxPCs; i++) {
                // Walks the counts upward over good results only. The first good result is taken
                // as best. A later result replaces it only if its RMSECV is below the previous
                // good result's and also more than 5% below the current best; the first drop
                // smaller than that ends the search. Example with RMSECV 10, 8, 7.8, 6: 10 is
                // taken, then 8 (below 9.5), then 7.8 is not below 7.6, so the search stops on 8
                // and never reaches 6.
                if (!results[i - aMinPCs].IsGood) continue;
                double currentRMSE = results[i - aMinPCs].RMSECV;
                if (currentRMSE < bestRMSE || bestRMSE == double.MaxValue) {
                    if (!(currentRMSE < (bestLastRMSE * 0.95)) && bestRMSE != double.MaxValue) break;
                    bestRMSEIndex = i - aMinPCs;
                    bestLastRMSE = currentRMSE;
                }
                bestRMSE = currentRMSE;
            }

            // This is reached only when no result is good.
            if (bestRMSEIndex == -1) {
                throw new Exception("Error finding best number of components");
            }

            // Exactly one entry gets IsBest; every other entry stays false.
            results[bestRMSEIndex].IsBest = true;

            return results;
        }

        /// <summary>
        /// Returns the angle from p1 to p2 in degrees, measured from the positive x axis, between
        /// -180 and 180; (0,0) to (1,1) gives 45.
        /// </summary>
        public static float GetAngleOfLineBetweenTwoPoints(System.Drawing.PointF p1, System.Drawing.PointF p2) {
            var xDiff = p2.X - p1.X;
            var yDiff = p2.Y - p1.Y;
            return (float)Math.Atan2(yDiff, xDiff) * (float)(180.0 / Math.PI);
        }

        /// <summary>
        /// Fits one PLS1 model with aPCs components on all rows and fills the calibration
        /// statistics from it. It then refits on each cross-validation training subset to get a
        /// held-out prediction for each row. A failed fit returns early with only ReferenceValue
        /// and IsGood set.
        /// </summary>
        public static NIPALSResults ExecuteNIPALS(int aReferenceValue, int[] aSpecimenIDs, DoubleMatrix aSourceData, DoubleVector aReferenceValues, int aPCs) {
            NIPALSResults result = new NIPALSResults();
            result.ReferenceValue = aReferenceValue;

            PLS1NipalsAlgorithm algNipals = new PLS1NipalsAlgorithm();
            PLS1 plsNipals = new PLS1(algNipals);

            # region Algorithm

            plsNipals.Calculate(aSourceData, aReferenceValues, aPCs);

            result.IsGood = plsNipals.IsGood;
            if (!result.IsGood) return result;

            double sum = 0;

            double sumOfErrors = 0;

            // useReferenceIntercept is fixed at false, so the else branch sets the intercept. That
            // intercept is the mean, over rows, of Predict's output minus the plain dot product
            // with RegressionVector. An exception anywhere in the loop sets the intercept to zero,
            // and the float cast rounds it to single precision.
            bool useReferenceIntercept = false;

            double interceptCoefficient = 0.0;
            if (useReferenceIntercept) {
                try {
                    for (int i = 0; i < aSourceData.Rows; i++) {
                        sum = 0;
                        for (int b = 0; b < aSourceData.Cols; b++) {
                            sum += aSourceData[i, b] * algNipals.RegressionVector[b];
                        }
                        sumOfErrors += (aReferenceValues[i] - sum);
                    }
                }
                catch (Exception) {
                    sumOfErrors = 0;
                }
                interceptCoefficient = (float)(sumOfErrors / aSourceData.Rows);
            } else {
                try {
                    for (int i = 0; i < aSourceData.Rows; i++) {
                        sum = 0;
                        DoubleVector testVector = new DoubleVector(aSourceData.Cols);
                        for (int b = 0; b < aSourceData.Cols; b++) {
                            testVector[b] = aSourceData[i, b];
                            sum += aSourceData[i, b] * algNipals.RegressionVector[b];
                        }
                        sumOfErrors += (double)(plsNipals.Predict(testVector)) - sum;
                    }
                } catch (Exception) {
                    sumOfErrors = 0;
                }

                interceptCoefficient = (float)(sumOfErrors / aSourceData.Rows);
            }

            result.Scores = plsNipals.Calculator.Scores;


            PLS1Anova topAnovaNipals = new PLS1Anova(plsNipals);
            result.PrincipleComponents = aPCs;
            result.InterceptCoefficient = interceptCoefficient;
            result.RMSEC = topAnovaNipals.RootMeanSqrErrorPrediction;
            result.GoodnessOfFit = topAnovaNipals.CoefficientOfDetermination;

            result.RegressionCoefficients = algNipals.RegressionVector;

            result.PredictedValues = new float[aSourceData.Rows];
            result.CVPredictedValues = new float[aSourceData.Rows];
            result.IndividualRMSEC = new float[aSourceData.Rows];
            result.ReferenceValues = new float[aSourceData.Rows];
            List<float> tstList = new List<float>();
            result.PRESS = 0;
            // In the calibration pass each prediction is the dot product plus the intercept.
            // IndividualRMSEC holds the absolute residual, and PRESS sums the squared residuals;
            // PRESS is later divided by the row count, so it ends up as a mean.
            for (int i = 0; i < aSourceData.Rows; i++) {
                sum = 0;
                for (int b = 0; b < aSourceData.Cols; b++) {
                    sum += aSourceData[i, b] * algNipals.RegressionVector[b];
                }
                sum += interceptCoefficient;

                tstList.Add((float)Math.Abs(aReferenceValues[i] - sum));
                result.IndividualRMSEC[i] = (float)Math.Abs(aReferenceValues[i] - sum);
                result.PRESS += (float)Math.Pow(Math.Abs(aReferenceValues[i] - sum), 2);
                result.PredictedValues[i] = (float)sum;
                result.ReferenceValues[i] = (float)aReferenceValues[i];
            }

            // StandardError is the sample standard deviation of the absolute residuals.
            result.StandardError = MathUtils.StandardDeviation(tstList.ToArray());

            #endregion


            // result keeps a reference to the full-data RegressionVector. The cross-validation
            // below builds new objects and leaves that reference as it is.
            algNipals = null;
            plsNipals = null;

            algNipals = new PLS1NipalsAlgorithm();
            plsNipals = new PLS1(algNipals);

            // This generator feeds the library's cross-validation, and it is also asked below for
            // the testing subsets that drive the manual refits.
            TrainingSetCrossValidationSubsetGenerator cv1 = new TrainingSetCrossValidationSubsetGenerator(aSpecimenIDs);
            PLS1CrossValidation cvNipals = new PLS1CrossValidation(algNipals, cv1);

            cvNipals.DoCrossValidation(aSourceData, aReferenceValues, aPCs);
            // RMSECV is the square root of the library's average mean squared error over the
            // subsets.
            result.RMSECV = Math.Sqrt(cvNipals.AverageMeanSqrError);

            result.IndividualRMSECV = new float[aSpecimenIDs.Length];

            Subset[] cvSubsets = cv1.GetTestingSubsets(aSourceData, aSourceData);
            double totalSum = 0;
            tstList.Clear();
            for (int k = 0; k < cvSubsets.Length; k++) {
                // The training data for subset k is every row whose index is not in the subset,
                // copied in order. The sizes assume the subset's indices are distinct and in
                // range.
                DoubleMatrix newMatrix = new DoubleMatrix(aSpecimenIDs.Length - cvSubsets[k].Length, aSourceData.Cols);
                DoubleVector newVector = new DoubleVector(aReferenceValues.Length - cvSubsets[k].Length);
                int trainingRow = 0;
                for (int row = 0; row < aSpecimenIDs.Length; row++) {
                    if (Array.IndexOf(cvSubsets[k].Indices, row) == -1) {
                        for (int col = 0; col < aSourceData.Cols; col++) {
                            newMatrix[trainingRow, col] = aSourceData[row, col];
                        }
                        newVector[trainingRow] = aReferenceValues[row];
                        trainingRow++;
                    }
                }

                // These values are overwritten below once the subset's rows are predicted.
                for (int i = 0; i < cvSubsets[k].Length; i++) {
                    result.CVPredictedValues[cvSubsets[k][i]] = 1.0f;
                    result.IndividualRMSECV[cvSubsets[k][i]] = 1.0f;
                }

                algNipals = new PLS1NipalsAlgorithm();
                plsNipals = new PLS1(algNipals);
                plsNipals.Calculate(newMatrix, newVector, aPCs);


                // The test matrix holds the held-out rows. Predict returns one value per row in
                // the same order, and cvSubsets[k][i] maps each value back to its specimen row.
                newMatrix = new DoubleMatrix(cvSubsets[k].Length, aSourceData.Cols);
                for (int i = 0; i < cvSubsets[k].Length; i++) {
                    for (int col = 0; col < aSourceData.Cols; col++) {
                        newMatrix[i, col] = aSourceData[cvSubsets[k][i], col];
                    }
                }

                DoubleVector testVector = plsNipals.Predict(newMatrix);
                for (int i = 0; i < cvSubsets[k].Length; i++) {
                    result.CVPredictedValues[cvSubsets[k][i]] = (float)testVector[i];
                    result.IndividualRMSECV[cvSubsets[k][i]] = (float)Math.Abs(aReferenceValues[cvSubsets[k][i]] - testVector[i]);
                    tstList.Add((float)Math.Abs(aReferenceValues[cvSubsets[k][i]] - testVector[i]));
                    // totalSum adds each held-out squared residual. A row that falls in no subset
                    // keeps a CVPredictedValue of 0 and adds nothing here.
                    totalSum += Math.Pow(Math.Abs(aReferenceValues[cvSubsets[k][i]] - testVector[i]), 2);
                }
            }

            // The CV goodness of fit is r squared of a line fitted with the reference values as x
            // and the held-out predictions as y, over every row.
            List<double> refListNipals = new List<double>();
            List<double> yhatListNipals = new List<double>();
            for (int i = 0; i < result.IndividualRMSECV.Length; i++) {
                yhatListNipals.Add(result.CVPredictedValues[i]);
                refListNipals.Add(aReferenceValues[i]);
            }

            double CVr2Nipals, intcptNipals, slopeNipals;
            MathUtils.LinearRegression(refListNipals.ToArray(), yhatListNipals.ToArray(), 0, yhatListNipals.Count(), out CVr2Nipals, out intcptNipals, out slopeNipals);
            result.CVGoodnessOfFit = CVr2Nipals;
            // CVPRESS is the mean squared held-out residual from the manual refits.
            result.CVPRESS = totalSum / yhatListNipals.Count();
            result.PRESS = result.PRESS / yhatListNipals.Count();
            result.CVStandardError = MathUtils.StandardDeviation(tstList.ToArray());

            result.RegressionCoefficientWeights = new double[aSourceData.Cols];
            result.SpectraPixelMaximums = new double[aSourceData.Cols];
            result.SpectraPixelMinimums = new double[aSourceData.Cols];
            for (int wave = 0; wave < aSourceData.Cols; wave++) {
                result.SpectraPixelMaximums[wave] = double.MinValue;
                result.SpectraPixelMinimums[wave] = double.MaxValue;
            }
            // For each wavelength column the weight is |mean / sample standard deviation| of that
            // column across specimens, stored alongside the column's minimum and maximum. A single
            // specimen or a constant column can make the standard deviation zero and the weight
            // infinite or NaN.
            for (int wavenum = 0; wavenum < aSourceData.Cols; wavenum++) {
                double[] holder = new double[aSourceData.Rows];
                for (int i = 0; i < aSourceData.Rows; i++) {
                    holder[i] = aSourceData[i, wavenum];
                }
                result.RegressionCoefficientWeights[wavenum] = Math.Abs(holder.Average() / MathUtils.StandardDeviation(holder));
                result.SpectraPixelMinimums[wavenum] = holder.Min();
                result.SpectraPixelMaximums[wavenum] = holder.Max();
            }

            return result;
        }
        /// <summary>
        /// Holds one model's outputs. The per-row arrays use the index of the filtered specimen
        /// rows, and the entry method sets SpecimenIDs and SpecimenTitles in that same order.
        /// </summary>
        public class NIPALSResults {
            public int ReferenceValue;
            public DoubleVector RegressionCoefficients;
            public double PRESS;
            public double CVPRESS;
            public int PrincipleComponents;
            public double InterceptCoefficient;
            public double RMSEC;
            public double RMSECV;
            public double GoodnessOfFit;
            public double CVGoodnessOfFit;
            public List<double[]> PrincipleComponentRegressionCoefficients = new List<double[]>();
            public float[] IndividualRMSECV;
            public float[] IndividualRMSEC;
            public float[] PredictedValues;
            public float[] CVPredictedValues;
            public float[] ReferenceValues;
            public int[] SpecimenIDs = new int[0];
            public string[] SpecimenTitles = new string[0];
            public bool IsGood;
            public bool IsBest;
            public double[] RegressionCoefficientWeights = new double[0];
            public double[] SpectraPixelMinimums = new double[0];
            public double[] SpectraPixelMaximums = new double[0];

            public float[] Wavelengths;
            public float StandardError;
            public float CVStandardError;
            public DoubleMatrix Scores;
        }
        public delegate void ProgressChangedEventHandler(string aStatus, double aProgress);
        /// <summary>
        /// The second argument passed to ProgressChanged is a fraction from 0 to 1.
        /// </summary>
        public static NIPALSUtils.ProgressChangedEventHandler ProgressChanged;
        private static void OnProgressChanged(string aStatus, double aProgress) {
            if (ProgressChanged != null) {
                ProgressChanged(aStatus, aProgress);
            }
        }
        /// <summary>
        /// Setting this to true during a run makes the entry method throw after the current count.
        /// </summary>
        public static bool Cancel = false;
        /// <summary>
        /// These caches are indexed by the aReferenceValue slot and are never allocated here, so
        /// the caller must allocate them first.
        /// </summary>
        public static DoubleMatrix[] fixedNipalsSpectraMatrix;
        public static DoubleVector[] fixedNipalsReferenceValuesVector;
    }
}
