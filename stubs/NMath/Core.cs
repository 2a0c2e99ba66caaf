// Stand-in for CenterSpace NMath's CenterSpace.NMath.Core vector and matrix types (a commercial library
// that no registry serves): only the members that ModelBuilder calls.
namespace CenterSpace.NMath.Core
{
    public class DoubleVector
    {
        private readonly double[] values;

        public DoubleVector(int length) { values = new double[length]; }

        public DoubleVector(double[] values) { this.values = (double[])values.Clone(); }

        public double this[int index]
        {
            get { return values[index]; }
            set { values[index] = value; }
        }

        public int Length { get { return values.Length; } }

        public double[] ToArray() { return (double[])values.Clone(); }
    }

    public class DoubleMatrix
    {
        private readonly double[,] values;

        public DoubleMatrix(int rows, int cols) { values = new double[rows, cols]; }

        public int Rows { get { return values.GetLength(0); } }

        public int Cols { get { return values.GetLength(1); } }

        public double this[int row, int col]
        {
            get { return values[row, col]; }
            set { values[row, col] = value; }
        }
    }
}
