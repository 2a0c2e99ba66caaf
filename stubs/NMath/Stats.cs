// Stand-in for CenterSpace NMath's CenterSpace.NMath.Stats PLS1 regression, ANOVA and cross-validation
// (a commercial library that no registry serves): only the members that ModelBuilder calls, computed
// from the data passed in.
using System;
using System.Collections.Generic;
using System.Linq;
using CenterSpace.NMath.Core;

namespace CenterSpace.NMath.Stats
{
    /// <summary>Exists only as a parameter type of ICrossValidationSubsets.</summary>
    public class DataFrame { }

    /// <summary>Row indices held out together in one cross-validation fold.</summary>
    public class Subset
    {
        public Subset(int[] indices) { Indices = (int[])indices.Clone(); }

        public int[] Indices { get; private set; }

        public int Length { get { return Indices.Length; } }

        public int this[int i] { get { return Indices[i]; } }

        public Subset Append(int index) { return new Subset(Indices.Concat(new[] { index }).ToArray()); }
    }

    public interface ICrossValidationSubsets
    {
        Subset[] GetTestingSubsets(DataFrame predictorData, DataFrame responseData);
        Subset[] GetTestingSubsets(DoubleMatrix predictorData, DoubleMatrix responseData);
    }

    public class LeaveOneOutSubsets : ICrossValidationSubsets
    {
        /// <summary>
        /// The DataFrame overload returns null, unlike the real class, which gives the
        /// leave-one-out subsets for data frames as well.
        /// </summary>
        public Subset[] GetTestingSubsets(DataFrame predictorData, DataFrame responseData) { return null; }

        public Subset[] GetTestingSubsets(DoubleMatrix predictorData, DoubleMatrix responseData)
        {
            return Enumerable.Range(0, predictorData.Rows).Select(i => new Subset(new[] { i })).ToArray();
        }
    }

    /// <summary>
    /// PLS1 by NIPALS on mean-centred X and y. Holds the last fit: regression vector b in X's units,
    /// the scores, and the means, so that a prediction is mean(y) + (x - mean(x)) . b.
    /// </summary>
    public class PLS1NipalsAlgorithm
    {
        private double[] xMeans = new double[0];
        private double yMean;

        public DoubleVector RegressionVector { get; private set; }

        public DoubleMatrix Scores { get; private set; }

        /// <summary>Returns false when the fit cannot be made.</summary>
        internal bool Fit(DoubleMatrix x, DoubleVector y, int components)
        {
            int n = x.Rows, p = x.Cols;
            RegressionVector = new DoubleVector(p);
            Scores = new DoubleMatrix(n, Math.Max(components, 0));
            xMeans = new double[p];
            for (int j = 0; j < p; j++)
                for (int i = 0; i < n; i++) xMeans[j] += x[i, j] / n;
            yMean = Enumerable.Range(0, n).Sum(i => y[i]) / n;
            if (components < 1 || components > n - 1 || components > p)
                return false;
            double[,] e = new double[n, p];
            double[] f = new double[n];
            for (int i = 0; i < n; i++)
            {
                f[i] = y[i] - yMean;
                for (int j = 0; j < p; j++) e[i, j] = x[i, j] - xMeans[j];
            }

            double[,] w = new double[p, components], loadings = new double[p, components];
            double[] q = new double[components];
            double firstNorm = 0;
            bool good = true;
            for (int a = 0; a < components; a++)
            {
                double[] wa = new double[p];
                for (int j = 0; j < p; j++)
                    for (int i = 0; i < n; i++) wa[j] += e[i, j] * f[i];
                double norm = Math.Sqrt(wa.Sum(v => v * v));
                if (a == 0)
                    firstNorm = norm;
                double[] t = new double[n];
                for (int i = 0; i < n; i++)
                    for (int j = 0; j < p; j++) t[i] += e[i, j] * wa[j] / norm;
                double tt = t.Sum(v => v * v);
                // A weight vector that is zero next to the first one means y is used up: the fit
                // fails, and the regression vector keeps the components found so far.
                if (norm <= 1e-12 * firstNorm || double.IsNaN(norm) || tt == 0)
                {
                    good = false;
                    components = a;
                    break;
                }
                q[a] = Enumerable.Range(0, n).Sum(i => f[i] * t[i]) / tt;
                for (int j = 0; j < p; j++)
                {
                    w[j, a] = wa[j] / norm;
                    for (int i = 0; i < n; i++) loadings[j, a] += e[i, j] * t[i] / tt;
                }
                for (int i = 0; i < n; i++)
                {
                    Scores[i, a] = t[i];
                    f[i] -= q[a] * t[i];
                    for (int j = 0; j < p; j++) e[i, j] -= t[i] * loadings[j, a];
                }
            }

            // b = W (P'W)^-1 q; P'W is upper triangular for NIPALS, so back substitution solves it.
            double[] c = new double[components];
            for (int a = components - 1; a >= 0; a--)
            {
                double sum = q[a];
                for (int k = a + 1; k < components; k++)
                    sum -= Enumerable.Range(0, p).Sum(j => loadings[j, a] * w[j, k]) * c[k];
                c[a] = sum / Enumerable.Range(0, p).Sum(j => loadings[j, a] * w[j, a]);
            }
            for (int j = 0; j < p; j++)
                RegressionVector[j] = Enumerable.Range(0, components).Sum(a => w[j, a] * c[a]);
            return good && !Enumerable.Range(0, p).Any(j => double.IsNaN(RegressionVector[j]) || double.IsInfinity(RegressionVector[j]));
        }

        internal double Predict(DoubleMatrix x, int row)
        {
            double value = yMean;
            for (int j = 0; j < x.Cols; j++) value += (x[row, j] - xMeans[j]) * RegressionVector[j];
            return value;
        }

        public DoubleVector Predict(DoubleMatrix x)
        {
            return new DoubleVector(Enumerable.Range(0, x.Rows).Select(i => Predict(x, i)).ToArray());
        }
    }

    public class PLS1
    {
        internal double[] Observed = new double[0];
        internal double[] Fitted = new double[0];

        public PLS1(PLS1NipalsAlgorithm algorithm) { Calculator = algorithm; }

        public PLS1NipalsAlgorithm Calculator { get; private set; }

        public bool IsGood { get; private set; }

        public void Calculate(DoubleMatrix x, DoubleVector y, int components)
        {
            IsGood = Calculator.Fit(x, y, components);
            Observed = Enumerable.Range(0, y.Length).Select(i => y[i]).ToArray();
            Fitted = Predict(x).ToArray();
        }

        public double Predict(DoubleVector x)
        {
            DoubleMatrix row = new DoubleMatrix(1, x.Length);
            for (int j = 0; j < x.Length; j++) row[0, j] = x[j];
            return Calculator.Predict(row, 0);
        }

        public DoubleVector Predict(DoubleMatrix x) { return Calculator.Predict(x); }
    }

    /// <summary>Goodness of a PLS1 fit on its own rows.</summary>
    public class PLS1Anova
    {
        public PLS1Anova(PLS1 pls)
        {
            double mean = pls.Observed.Average();
            double sse = pls.Observed.Select((y, i) => (y - pls.Fitted[i]) * (y - pls.Fitted[i])).Sum();
            double sst = pls.Observed.Sum(y => (y - mean) * (y - mean));
            RootMeanSqrErrorPrediction = Math.Sqrt(sse / pls.Observed.Length);
            CoefficientOfDetermination = 1 - sse / sst;
        }

        public double RootMeanSqrErrorPrediction { get; private set; }

        public double CoefficientOfDetermination { get; private set; }
    }

    public class PLS1CrossValidationResult
    {
        public double MeanSqrError { get; internal set; }
    }

    public class PLS1CrossValidation
    {
        private readonly ICrossValidationSubsets subsets;

        public PLS1CrossValidation(PLS1NipalsAlgorithm algorithm, ICrossValidationSubsets subsets)
        {
            Calculator = algorithm;
            this.subsets = subsets;
            Results = new PLS1CrossValidationResult[0];
        }

        public PLS1NipalsAlgorithm Calculator { get; private set; }

        public PLS1CrossValidationResult[] Results { get; private set; }

        public double AverageMeanSqrError { get; private set; }

        public bool IsGood { get; private set; }

        /// <summary>For each testing subset, fits on the other rows and predicts the subset's rows.</summary>
        public void DoCrossValidation(DoubleMatrix x, DoubleVector y, int components)
        {
            DoubleMatrix response = new DoubleMatrix(y.Length, 1);
            for (int i = 0; i < y.Length; i++) response[i, 0] = y[i];
            List<PLS1CrossValidationResult> results = new List<PLS1CrossValidationResult>();
            IsGood = true;
            foreach (Subset subset in subsets.GetTestingSubsets(x, response))
            {
                int[] training = Enumerable.Range(0, x.Rows).Where(i => !subset.Indices.Contains(i)).ToArray();
                DoubleMatrix trainX = new DoubleMatrix(training.Length, x.Cols);
                DoubleVector trainY = new DoubleVector(training.Length);
                for (int i = 0; i < training.Length; i++)
                {
                    trainY[i] = y[training[i]];
                    for (int j = 0; j < x.Cols; j++) trainX[i, j] = x[training[i], j];
                }
                IsGood &= Calculator.Fit(trainX, trainY, components);
                double squares = subset.Indices.Sum(i => Math.Pow(y[i] - Calculator.Predict(x, i), 2));
                results.Add(new PLS1CrossValidationResult { MeanSqrError = squares / subset.Length });
            }
            Results = results.ToArray();
            AverageMeanSqrError = Results.Length == 0 ? double.NaN : Results.Average(r => r.MeanSqrError);
        }
    }
}
