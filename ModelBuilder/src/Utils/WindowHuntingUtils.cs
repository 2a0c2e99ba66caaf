/*
 * Chooses the number of principal components for a PLS1 NIPALS model by leave-one-out
 * cross-validation. It then fits the final model on all rows at that count and reports calibration
 * and cross-validation results. No state survives between calls, and no progress is reported.
 */
using CenterSpace.NMath.Core;
using CenterSpace.NMath.Stats;
using System;

namespace ModelBuilder.Utils {
    class WindowHuntingUtils {

        /// <summary>
        /// Here aMaxPCs is inclusive, so the defaults try 1 to 13 components. The smallest RMSECV
        /// wins, and because the comparison is strict, a tie keeps the lower count.
        /// </summary>
        public static NIPALSResults ExecuteNIPALS(DoubleMatrix aSourceData, DoubleVector aReferenceValues, int aMinPCs = 1, int aMaxPCs = 13) {
            PLS1NipalsAlgorithm algNipals = new PLS1NipalsAlgorithm();
            // Cross-validation fits its own algorithm object, so algNipals keeps the full-data fit.
            PLS1CrossValidation cvNipals = new PLS1CrossValidation(new PLS1NipalsAlgorithm(), new LeaveOneOutSubsets());

            int bestPCs = -1;
            double bestRMSECV = double.MaxValue;
            for (int pcs = aMinPCs; pcs <= aMaxPCs; pcs++) {
                cvNipals.DoCrossValidation(aSourceData, aReferenceValues, pcs);
                if (cvNipals.IsGood && Math.Sqrt(cvNipals.AverageMeanSqrError) < bestRMSECV) {
                    bestPCs = pcs;
                    bestRMSECV = Math.Sqrt(cvNipals.AverageMeanSqrError);
                }
            }

            if (bestPCs == -1) {
                throw new Exception("Error finding best number of components");
            }

            double rmsecv = bestRMSECV;

            PLS1 plsNipals = new PLS1(algNipals);
            plsNipals.Calculate(aSourceData, aReferenceValues, bestPCs);

            double sum = 0;
            double sumOfErrors = 0;
            for (int i = 0; i < aSourceData.Rows; i++) {
                sum = 0;
                for (int b = 0; b < aSourceData.Cols; b++) {
                    sum += aSourceData[i, b] * algNipals.RegressionVector[b];
                }
                sumOfErrors += aReferenceValues[i] - sum;
            }
            // The intercept is the mean residual of the coefficient-only prediction, so the
            // residuals below average zero. For example, residuals 1 and 3 give an intercept of 2,
            // and after adding it they become -1 and 1.
            double interceptCoefficient = (float)(sumOfErrors / aSourceData.Rows);

            NIPALSResults result = new NIPALSResults();
            result.PredictedValues = new float[aSourceData.Rows];
            result.CVPredictedValues = new float[aSourceData.Rows];
            result.IndividualRMSEC = new float[aSourceData.Rows];
            result.ReferenceValues = new float[aSourceData.Rows];
            for (int i = 0; i < aSourceData.Rows; i++) {
                sum = 0;
                for (int b = 0; b < aSourceData.Cols; b++) {
                    sum += aSourceData[i, b] * algNipals.RegressionVector[b];
                }
                sum += interceptCoefficient;

                // The root of the squared residual, its magnitude: a residual of -4 stores 4.
                result.IndividualRMSEC[i] = (float)Math.Abs(aReferenceValues[i] - sum);
                result.PredictedValues[i] = (float)sum;
                result.ReferenceValues[i] = (float)aReferenceValues[i];
            }

            // Cross-validation runs again at bestPCs, so that Results reflect the chosen count
            // rather than the last count the loop tried.
            cvNipals.DoCrossValidation(aSourceData, aReferenceValues, bestPCs);
            // The loop uses each Results index as a row index, so there must be no more Results
            // entries than rows.
            result.IndividualRMSECV = new float[cvNipals.Results.Length];
            for (int i = 0; i < cvNipals.Results.Length; i++) {
                DoubleMatrix sample = new DoubleMatrix(1, aSourceData.Cols);
                for (int col = 0; col < aSourceData.Cols; col++) {
                    sample[0, col] = aSourceData[i, col];
                }
                // Row i is predicted by a model fitted on every other row, as in its fold.
                DoubleMatrix trainX = new DoubleMatrix(aSourceData.Rows - 1, aSourceData.Cols);
                DoubleVector trainY = new DoubleVector(aSourceData.Rows - 1);
                for (int row = 0, t = 0; row < aSourceData.Rows; row++) {
                    if (row == i) continue;
                    for (int col = 0; col < aSourceData.Cols; col++) {
                        trainX[t, col] = aSourceData[row, col];
                    }
                    trainY[t++] = aReferenceValues[row];
                }
                PLS1 foldNipals = new PLS1(new PLS1NipalsAlgorithm());
                foldNipals.Calculate(trainX, trainY, bestPCs);
                DoubleVector prediction = foldNipals.Predict(sample);
                result.CVPredictedValues[i] = (float)prediction[0];
                // IndividualRMSECV comes from the library's result for fold i, as the root of its
                // mean squared error. CVPredictedValues comes from the manual refit above.
                PLS1CrossValidationResult cvResult = cvNipals.Results[i];
                result.IndividualRMSECV[i] = (float)Math.Sqrt(cvResult.MeanSqrError);
            }

            // The Anova wraps plsNipals fitted at bestPCs, so RMSEC and GoodnessOfFit describe the
            // final model.
            PLS1Anova topAnovaNipals = new PLS1Anova(plsNipals);
            result.PrincipleComponents = bestPCs;
            result.InterceptCoefficient = interceptCoefficient;
            result.RMSEC = topAnovaNipals.RootMeanSqrErrorPrediction;
            result.RMSECV = rmsecv;
            result.GoodnessOfFit = topAnovaNipals.CoefficientOfDetermination;
            result.RegressionCoefficients = algNipals.RegressionVector;

            return result;
        }

        /// <summary>
        /// Results for the single chosen model. The per-row arrays follow the row order of
        /// aSourceData.
        /// </summary>
        public class NIPALSResults {
            public DoubleVector RegressionCoefficients;
            public int PrincipleComponents;
            public double InterceptCoefficient;
            public double RMSEC;
            public double RMSECV;
            public double GoodnessOfFit;
            public float[] IndividualRMSECV;
            public float[] IndividualRMSEC;
            public float[] PredictedValues;
            public float[] CVPredictedValues;
            public float[] ReferenceValues;
        }
    }
}
