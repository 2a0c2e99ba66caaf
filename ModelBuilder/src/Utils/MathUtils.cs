/*
 * Static numeric helpers for least-squares line fits, sample standard deviations, array minimum
 * and maximum, point distance, angles and a covariance-weighted difference. Each method works only
 * on its arguments, and the two angle-conversion constants are the only shared state.
 */
using System;
using System.Drawing;

namespace ModelBuilder.Utils {
    class MathUtils {
		private const float Rad2Deg = (float)(180.0 / Math.PI);
		private const float Deg2Rad = (float)(Math.PI / 180.0);

        public class LinearSlope {
            public double StandardError;
            public double Slope;
            public double Intercept;
            public double R2;
        }

        /// <summary>
        /// Fits y = Slope*x + Intercept by least squares; y must be at least as long as x. Slope is
        /// Sxy/Sxx from centred sums, and R2 is the explained sum of squares over the total sum of
        /// squares. For x {1,2,3} and y {2,4,6}: the means are 2 and 4, Sxy is 4 and Sxx is 2, so
        /// the slope is 2, the intercept is 0 and R2 is 1. Equal x values make Sxx zero, and the
        /// division gives NaN or infinity.
        /// </summary>
        public static LinearSlope GetSlope2(double[] x, double[] y) {
            LinearSlope result = new LinearSlope();
            double xsum = 0.0;
            double ysum = 0.0;
            double xxsum = 0.0;
            for (int i = 0; i < x.Length; ++i) {
                xsum += x[i];
                xxsum += x[i] * x[i];
                ysum += y[i];
            }
            double xavg = xsum / x.Length;
            double yavg = ysum / x.Length;

            double xavgsqsum = 0.0;
            double yavgsqsum = 0.0;
            double ysavgs = 0.0;

            for (int i = 0; i < x.Length; ++i) {
                xavgsqsum += (x[i] - xavg) * (x[i] - xavg);
                yavgsqsum += (y[i] - yavg) * (y[i] - yavg);
                ysavgs += (x[i] - xavg) * (y[i] - yavg);
            }

            double slope = ysavgs / xavgsqsum;
            double intercept = yavg - slope * xavg;

            int n = x.Length;

            // Create a line based on the slope and intercept.

            double sumred = 0.0;
            double red = 0.0;
            for (int i = 0; i < x.Length; ++i) {
                double yHat = slope * x[i] + intercept;
                sumred += (yHat - y[i]) * (yHat - y[i]);
                red += (yHat - yavg) * (yHat - yavg);

            }
            double r2 = red / yavgsqsum;

            // sumred is the residual sum of squares. Dividing it by n gives its mean, and
            // StandardError divides that again by Sxx.
            double SSE = sumred / n;
            
            double sterror = SSE / xavgsqsum;

            result.Slope = slope;
            result.Intercept = intercept;
            result.R2 = r2;
            result.StandardError = sterror;
            return result;
        }


        /// <summary>
        /// Subtracts the reference values from the spectra element by element. Each difference is
        /// weighted by values[i,0]*values[0,i] from the covariance matrix, and the weighted
        /// differences are summed; the absolute value of that sum is returned. aCovariance needs at
        /// least as many rows and columns as aSpectra has elements.
        /// </summary>
        public static double SquareMahalanobis(double[] aSpectra, double[] aReferenceValues, double[,] aCovariance) {
            double[] difference = new double[aSpectra.Length];
            for (int i = 0; i < aSpectra.Length; i++) {
                difference[i] = aSpectra[i] - aReferenceValues[i];
            }

            double[] correlation = MultipleDoubleArrays(aCovariance);

            double sum = 0;
            for (int i = 0; i < difference.Length; i++) {
                sum += (difference[i] * correlation[i]);
            }

            return Math.Abs(sum);
        }

        private static double[] MultipleDoubleArrays(double[,] values) {
            double[] result = new double[values.GetLength(0)];
            for (int i = 0; i < result.Length; i++) {
                result[i] = values[i, 0] * values[0, i];
            }
            return result;
        }


        public static double Euclidean(Point p1, Point p2) {
            return Math.Sqrt(Math.Pow((p1.X - p2.X), 2) + Math.Pow((p1.Y - p2.Y), 2));
		}
		/// <summary>
		/// Atan2(d, 1) equals atan(d), so the result lies strictly between -90 and 90 degrees; a
		/// difference of 1 gives 45.
		/// </summary>
		public static float Angle(float x1,float x2)
        {
			return (float)Math.Atan2(x1 - x2, 1) * Rad2Deg;
		}

        /// <summary>
        /// An empty array returns double.MaxValue, and Max likewise returns double.MinValue, so an
        /// empty input looks like an extreme value.
        /// </summary>
        public static double Min(double[] aList) {
            double result = double.MaxValue;
            foreach (double item in aList) {
                if (item < result) result = item;
            }
            return result;
        }

        public static double Max(double[] aList) {
            double result = double.MinValue;
            foreach (double item in aList) {
                if (item > result) result = item;
            }
            return result;
        }


        /// <summary>
        /// http://www.macresearch.org/standard-deviation-vb-net
        /// http://en.wikipedia.org/wiki/Standard_deviation
        /// </summary>
        public static float StandardDeviation(float[] num) {
            double sum1 = 0;
            double sum2 = 0;
            for (int i = 0; i < num.Length; i++) {
                sum1 += num[i];
                sum2 += Math.Pow(num[i], 2);
            }

            // Sample standard deviation from one pass of sums: (n*Σx² - (Σx)²) / (n(n-1)). For
            // {2,4,6}: Σx is 12 and Σx² is 56, so top is 3*56 - 144 = 24, bot is 6 and the result
            // is 2. A single element makes both top and bot zero and returns NaN.
            double top = ((num.Length * sum2) - Math.Pow(sum1, 2));
            double bot = ((double)num.Length * (num.Length - 1));
            return (float)Math.Sqrt(top / bot);
        }

        /// <summary>
        /// Uses the same one-pass formula as the float overload but keeps the result in double.
        /// </summary>
        public static double StandardDeviation(double[] num) {
            double sum1 = 0;
            double sum2 = 0;
            for (int i = 0; i < num.Length; i++) {
                sum1 += num[i];
                sum2 += Math.Pow(num[i], 2);
            }

            double top = ((num.Length * sum2) - Math.Pow(sum1, 2));
            double bot = ((double)num.Length * (num.Length - 1));
            return Math.Sqrt(top / bot);
        }

        /// <summary>
        /// Fits y on x over the half-open range [inclusiveStart, exclusiveEnd). It returns the
        /// square of Pearson's r, and the slope Sxy/Sxx taken from uncentred sums. For x {1,2,3}
        /// and y {2,4,6} with count 3: ssX = 14 - 36/3 = 2, sCo = 28 - 72/3 = 4, the slope is 2,
        /// the intercept is 4 - 2*2 = 0, and r = 12/√144 = 1.
        /// </summary>
        public static void LinearRegression(double[] xVals, double[] yVals,
                                 int inclusiveStart, int exclusiveEnd,
                                 out double rsquared, out double yintercept,
                                 out double slope) {
            double sumOfX = 0;
            double sumOfY = 0;
            double sumOfXSq = 0;
            double sumOfYSq = 0;
            double ssX = 0;
            double sumCodeviates = 0;
            double sCo = 0;
            // An empty range makes count zero, so every output becomes NaN.
            double count = exclusiveEnd - inclusiveStart;

            for (int i = inclusiveStart; i < exclusiveEnd; i++) {
                double x = xVals[i];
                double y = yVals[i];
                sumCodeviates += x * y;
                sumOfX += x;
                sumOfY += y;
                sumOfXSq += x * x;
                sumOfYSq += y * y;
            }
            ssX = sumOfXSq - ((sumOfX * sumOfX) / count);
            double RNumerator = (count * sumCodeviates) - (sumOfX * sumOfY);
            double RDenom = (count * sumOfXSq - (sumOfX * sumOfX))
             * (count * sumOfYSq - (sumOfY * sumOfY));
            sCo = sumCodeviates - ((sumOfX * sumOfY) / count);

            double meanX = sumOfX / count;
            double meanY = sumOfY / count;
            double dblR = RNumerator / Math.Sqrt(RDenom);
            rsquared = dblR * dblR;
            yintercept = meanY - ((sCo / ssX) * meanX);
            slope = sCo / ssX;
        }
    }
}
