/*
 * Turns arrays into comma-separated text for a TypeConverter. Int and string arrays are joined
 * directly, jagged float arrays become one line per row, and any other value is cast to a float
 * array. Requests for types other than string go to the base converter. Any exception in either
 * path gives null.
 */
using System;
using System.Linq;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Globalization;
using System.Data;
using DeviceDataLibrary;
using System.Windows.Forms;
using System.Drawing.Design;
using System.Runtime.CompilerServices;

namespace DeviceDataLibrary
{
    public class CsvConverter: TypeConverter
    {
        public override object ConvertTo(
            ITypeDescriptorContext context,
            CultureInfo culture,
            object value,
            Type destinationType)
        {
            try
            {
                if (destinationType == typeof(string))
                {
                    // A null value throws here, and the catch turns that into a null result.
                    Type t = value.GetType();
                    if (t == typeof(int[]))
                    {
                        int[] x = (int[])value;
                        return String.Join(",", x);
                    }
                    if (t == typeof(string[]))
                    {
                        string[] s = (string[])value;
                        return String.Join(",", s);
                    }
                    // Each row becomes one line: {{1,2},{3}} gives "1,2\n3". Fractions always use a
                    // point, so a decimal comma never mixes with the separator.
                    if (t == typeof(float[][]))
                    {
                        Array y = (Array)value;
                        string[] s = new string[y.Length];
                        for (int i = 0; i < s.Length; i++)
                            s[i] = String.Join(",", ((float[])y.GetValue(i)).Select(v => v.ToString(CultureInfo.InvariantCulture)));
                        return String.Join("\n", s);
                    }
                    // Any other type lands here. For example {1.5f, 2f} gives "1.5,2", while a
                    // non-float value throws InvalidCastException and yields null.
                    float[] r = (float[])value;
                    return String.Join(",", r.Select(v => v.ToString(CultureInfo.InvariantCulture)));
                }
                // Failures of the base conversion are also caught below.
                return base.ConvertTo(context, culture, value, destinationType);
            }
            catch(Exception)
            {
                // Callers get null instead of an exception, so they must check the result.
                return null;
            }
        }
    }
}
