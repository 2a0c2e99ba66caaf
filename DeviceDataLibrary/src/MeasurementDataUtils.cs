/*
 * Parses versioned binary measurement records into Measurement objects, and writes chosen parts of
 * many such files to one CSV. Both paths start with LoadLinearInterpolationData, which reads a
 * record's header and stores three things in static fields: the polynomial coefficients C0–C5, a
 * 256-entry pixel wavelength table, and an interpolated wavelength grid spaced 3 apart.
 * LoadMeasurement then rewinds and reads the whole record field by field, and version checks
 * decide which fields are present. Export fills those statics from the first file only, writes a
 * header and calls ExportData for every file; ExportData appends rows through the static
 * streamWriter. Because the state is static, a later load overwrites what an earlier one left, and
 * ExportData depends on Export having set up the writer, grid and coefficients first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Windows.Forms;

namespace DeviceDataLibrary
{
    /// <summary>
    /// Holds no instance state. Every member is static, so any loads or exports that run at the
    /// same time share the coefficient fields, both wavelength grids and the writer.
    /// </summary>
    public class MeasurementDataUtils
    {
        /// <summary>
        /// Each raw spectrum block holds this many 4-byte floats. ExportData's seek arithmetic
        /// multiplies by it to step over whole blocks, so changing it moves every offset computed
        /// from it.
        /// </summary>
        internal const UInt16 SPECTROMETER_PIXEL_COUNT = 256;

        /// <summary>
        /// Polynomial coefficients from the most recently parsed header. C4 and C5 are read only
        /// for version 5 and later. pixelWavelength(int) and the coefficient cells of ExportData's
        /// spectrum rows read these values.
        /// </summary>
        private static float C0 = 0;
        private static float C1 = 0;
        private static float C2 = 0;
        private static float C3 = 0;
        private static float C4 = 0;
        private static float C5 = 0;
        /// <summary>
        /// One wavelength per pixel, rebuilt on every header parse. Export uses it as the column
        /// labels for raw-spectrum exports.
        /// </summary>
        private static float[] spectrometerWavelengths = new float[0];
        /// <summary>
        /// Grid that starts at the header's first wavelength and rises by 3 per entry, with its
        /// length taken from the header. ExportData uses its length to skip and read interpolated
        /// arrays and to size the zero padding in CSV rows.
        /// </summary>
        private static int[] interpolatedWavelengths = new int[0];

        /// <summary>
        /// Writer for the CSV being produced. Export creates it before calling ExportData, which
        /// writes to it directly instead of receiving it as a parameter.
        /// </summary>
        private static StreamWriter streamWriter;

        /// <summary>
        /// The numeric values are what callers pass as aSpectraID to Export. ExportData compares
        /// against the two derivative members to decide how far to skip before reading.
        /// </summary>
        public enum ScanTypes
        {
            ModelResults = 0,
            ModelResultsandRecordDetails = 1,
            RawLampOnShutterClosedSpectra = 2,
            RawLampOnShutterOpenSpectra = 3,
            RawLampOffShutterClosedSpectra = 4,
            RawLampOffShutterOpenSpectra = 5,
            RawReflectanceSpectra = 6,
            InterpolatedAbsorbanceSpectra = 7,
            Interpolated1stDerivativeAbsorbanceSpectra = 8,
            Interpolated2ndDerivativeAbsorbanceSpectra = 9
        }

        /// <summary>
        /// Reads the whole file only to return byte 0, which holds the format version. An empty
        /// file makes the index throw. Export calls this on the first file to choose its header
        /// columns.
        /// </summary>
        public static int DetectVersion(string aFile)
        {
            var lBytes = File.ReadAllBytes(aFile);
            return lBytes[0];
        }

        /// <summary>
        /// Maps an export ID to the text of the first header cell for spectrum exports. IDs outside
        /// 0 to 11 return an empty string, so that cell holds only its trailing comma.
        /// </summary>
        private static string getSpectraName(int aSpectra)
        {
            switch (aSpectra)
            {
                case 0:
                    return "AutomaticIntegrationScan2Spectra";
                case 1:
                    return "LampOnShutterClosedSpectra";
                case 2:
                    return "AutomaticIntegrationScan2Spectra";
                case 3:
                    return "LampOnShutterOpenSpectra";
                case 4:
                    return "LampOffShutterOpenSpectra";
                case 5:
                    return "LampOffShutterClosedSpectra";
                case 6:
                    return "ReflectanceSpectra";
                case 7:
                    return "AbsorbanceSpectra";
                case 8:
                    return "Smoothed1stDerivativeAbsorbanceSpectra";
                case 9:
                    return "Interpolated1stDerivativeAbsorbanceSpectra";
                case 10:
                    return "Smoothed2ndDerivativeAbsorbanceSpectra";
                case 11:
                    return "Interpolated2ndDerivativeAbsorbanceSpectra";
            }

            return "";
        }

        /// <summary>
        /// Opens the file read-only while allowing other readers, parses its header from offset 0
        /// into the static fields, then closes it. Export calls this once, for the first file.
        /// </summary>
        private static void LoadLinearInterpolationData(string aFilename)
        {
            FileStream fs = File.Open(aFilename, FileMode.Open, FileAccess.Read, FileShare.Read);
            LoadLinearInterpolationData(fs, 0);
            fs.Close();
        }

        /// <summary>
        /// Parses only the header of a record that starts at aOffset. It skips the
        /// version-dependent fields it does not need, keeps the first wavelength, the count and the
        /// coefficients, then derives both wavelength tables. The stream is left just after the
        /// coefficients, so a caller that wants the rest of the record must seek back.
        /// </summary>
        private static void LoadLinearInterpolationData(Stream fs, int aOffset)
        {
            fs.Seek(aOffset, SeekOrigin.Begin);
            // Read only to decide whether C4 and C5 follow C3 further down.
            int lFileVersion = fs.ReadByte();

            // date/time data
            fs.Seek(8, SeekOrigin.Current);

            //model name
            int lModelLength = fs.ReadByte();
            // The model name has a one-byte length prefix, so it spans at most 255 bytes, and the
            // seek skips exactly that many.
            fs.Seek(lModelLength, SeekOrigin.Current);
            //integration times
            fs.Seek(sizeof(UInt16) * 2, SeekOrigin.Current);

            // first wavelength
            byte[] lFirstWavelengthBytes = new byte[sizeof(UInt16)];
            fs.Read(lFirstWavelengthBytes, 0, sizeof(UInt16));
            UInt16 lFirstWavelength = BitConverter.ToUInt16(lFirstWavelengthBytes, 0);
            byte[] lNumberOfWavelengthsBytes = new byte[sizeof(UInt16)];
            fs.Read(lNumberOfWavelengthsBytes, 0, sizeof(UInt16));
            UInt16 lNumberOfWavelengths = BitConverter.ToUInt16(lNumberOfWavelengthsBytes, 0);
          
            // A new array is allocated on every call, so a Measurement that kept the previous
            // array reference is not changed by a later parse.
            interpolatedWavelengths = new int[lNumberOfWavelengths];

            for (int i = 0; i < interpolatedWavelengths.Length; i++)
            {
                // The step is fixed at 3. A first wavelength of 400 with a count of 4 gives 400,
                // 403, 406, 409.
                interpolatedWavelengths[i] = lFirstWavelength + i * 3;
            }

            byte[] lCBytes = new byte[sizeof(float)];
            fs.Read(lCBytes, 0, sizeof(float));
            C0 = BitConverter.ToSingle(lCBytes, 0);

            lCBytes = new byte[sizeof(float)];
            fs.Read(lCBytes, 0, sizeof(float));
            C1 = BitConverter.ToSingle(lCBytes, 0);

            lCBytes = new byte[sizeof(float)];
            fs.Read(lCBytes, 0, sizeof(float));
            C2 = BitConverter.ToSingle(lCBytes, 0);

            lCBytes = new byte[sizeof(float)];
            fs.Read(lCBytes, 0, sizeof(float));
            C3 = BitConverter.ToSingle(lCBytes, 0);

            // Files before version 5 store four coefficients and newer ones store six. This test
            // must match the one in LoadMeasurement, or the two parsers read different byte
            // positions.
            if (lFileVersion >= 5)
            {
                lCBytes = new byte[sizeof(float)];
                fs.Read(lCBytes, 0, sizeof(float));
                C4 = BitConverter.ToSingle(lCBytes, 0);
                lCBytes = new byte[sizeof(float)];
                fs.Read(lCBytes, 0, sizeof(float));
                C5 = BitConverter.ToSingle(lCBytes, 0);
            }

            // Built from the coefficients just read, so the table always matches the last header
            // parsed.
            spectrometerWavelengths = new float[SPECTROMETER_PIXEL_COUNT];
            for (int i = 0; i < SPECTROMETER_PIXEL_COUNT; i++)
            {
                spectrometerWavelengths[i] = pixelWavelength(i);
            }
        }

        /// <summary>
        /// Evaluates the calibration polynomial from the static coefficients. When C4 + C5 is zero
        /// it is a cubic in the zero-based pixel; otherwise it is a fifth-degree polynomial in
        /// pixel + 1. Example: C0 = 300, C1 = 2 and the rest zero gives pixel 10 → 300 + 20 = 320;
        /// with a nonzero C4, the same pixel would be evaluated at 11.
        /// </summary>
        private static float pixelWavelength(int aPixel)
        {
            // The test uses the sum, so coefficients that cancel, such as C4 = 1 and C5 = -1, also
            // take the cubic branch with zero-based pixels.
            if (C4 + C5 == 0)
            {
                return (float)(C0 + (C1 * aPixel) + (C2 * Math.Pow(aPixel, 2)) + (C3 * Math.Pow(aPixel, 3)));
            }
            else
            {
                return (float)(C0 + (C1 * (aPixel + 1)) + (C2 * Math.Pow((aPixel + 1), 2)) + (C3 * Math.Pow((aPixel + 1), 3)) +
                                    (C4 * Math.Pow((aPixel + 1), 4)) + (C5 * Math.Pow((aPixel + 1), 5)));
            }
        }

        /// <summary>
        /// Loads the files in order, one entry per path. A file that fails to parse adds null
        /// instead of stopping the loop, so the list always has aFiles.Length entries, and callers
        /// must check each one.
        /// </summary>
        public static List<Measurement> LoadMeasurements(string[] aFiles)
        {
            List<Measurement> lMeasurements = new List<Measurement>();
            for (int i = 0; i < aFiles.Length; i++)
            {
                lMeasurements.Add(LoadMeasurement(aFiles[i]));
            }
            return lMeasurements;
        }

        /// <summary>
        /// Any failure, including an unknown version, a missing file or a short read, becomes a
        /// null return.
        /// </summary>
        public static Measurement LoadMeasurement(string aFilename)
        {
            try { 
                using (FileStream fs = File.Open(aFilename, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // Only the file name, without its directory, is stored on the Measurement, and
                    // the record is read from offset 0 of the file.
                    return LoadMeasurement(Path.GetFileName(aFilename), fs, 0);
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Parses one full record that starts at aOffset in fs, which lets a record sit inside a
        /// larger stream. Fields are read strictly in file order, and each version check changes
        /// where every later field starts. A new field therefore has to be added at its matching
        /// position and behind the same version test the writer uses.
        /// </summary>
        public static Measurement LoadMeasurement(String aFileName, Stream fs, int aOffset)
        {
            Measurement lMeasurement = new Measurement();
            // Refills the static coefficients and grid from this record's header. The measurement
            // then holds the newly allocated grid array, which later parses replace instead of
            // modifying.
            LoadLinearInterpolationData(fs, aOffset);
            lMeasurement.InterpolatedWavelengths = interpolatedWavelengths;

            // The header parse left the stream past the coefficients. Rewinding to aOffset is
            // needed so that the field-by-field read starts again at the version byte.
            fs.Seek(aOffset, SeekOrigin.Begin);
            lMeasurement.Filename = aFileName;


            //Check the file type
            lMeasurement.FileVersion = (byte)fs.ReadByte();
            
            // Versions up to 9 are accepted. A higher one shows a blocking message box and then
            // throws; LoadMeasurement(string) turns that throw into a null return.
            if (lMeasurement.FileVersion > 9)
            {
                MessageBox.Show("Unknown file version v" + lMeasurement.FileVersion + " in file: " + aFileName + "\n\nUpgrade required.");
                throw new Exception("Invalid file version!  Upgrade required.");
            }

            //Timestamp
            byte[] lTimestamp = new byte[8];
            // BitConverter uses the machine's byte order, little-endian on common platforms, for
            // this value and every multi-byte value below.
            fs.Read(lTimestamp, 0, 8);
            Int64 lExcelTime = 0;
            DateTime lStartDateTime = new DateTime();
            try
            {
                //Convert windows time to Unix FILETIME
                lExcelTime = BitConverter.ToInt64(lTimestamp, 0);
                // The stored count is treated as 100-nanosecond ticks from the epoch parsed here,
                // the same unit DateTime uses. Adding the epoch's own ticks therefore gives an
                // absolute DateTime.
                lExcelTime += DateTime.Parse("01/01/1601 00:00:00").Ticks;
                lStartDateTime = new DateTime(lExcelTime);
                // A date outside the accepted window, or a tick sum that DateTime cannot
                // represent, lands in the catch. CreatedDateTime is then the default DateTime
                // instead of the load failing.
                if ((lStartDateTime.Ticks < (new DateTime(2012, 1, 1).Ticks)) || (lStartDateTime.Ticks > (new DateTime(2100, 1, 1)).Ticks)) { throw new Exception("Error!"); }
                lMeasurement.CreatedDateTime = lStartDateTime;
            }
            catch { lMeasurement.CreatedDateTime = new DateTime(); }


            //Model
            int lModelLength = fs.ReadByte();
            // The length byte limits the name to 255 bytes. At end of stream ReadByte returns -1,
            // and allocating the array with that length throws.
            byte[] lModelName = new byte[lModelLength];
            fs.Read(lModelName, 0, lModelLength);
            // Decoded as UTF-8, whereas the prediction names further down are decoded as ASCII.
            lMeasurement.ModelName = Encoding.UTF8.GetString(lModelName);

            //Integration Times
            byte[] lIntTime = new byte[sizeof(UInt16)];
            fs.Read(lIntTime, 0, sizeof(UInt16));
            lMeasurement.ShutterOpenIntegrationTime = BitConverter.ToUInt16(lIntTime, 0);

            lIntTime = new byte[sizeof(UInt16)];
            fs.Read(lIntTime, 0, sizeof(UInt16));
            lMeasurement.ShutterClosedIntegrationTime = BitConverter.ToUInt16(lIntTime, 0);

            // From version 5 the stored integration times are in tenths, so a stored 1234 becomes
            // 123.4. Older files keep the stored value unchanged.
            if (lMeasurement.FileVersion >= 5)
            {
                lMeasurement.ShutterClosedIntegrationTime /= 10.0f;
                lMeasurement.ShutterOpenIntegrationTime /= 10.0f;
            }

            //First wavelength of interpolated calibration data
            byte[] lFirstWavelengthBytes = new byte[sizeof(UInt16)];
            fs.Read(lFirstWavelengthBytes, 0, sizeof(UInt16));
            lMeasurement.FirstWavelength = BitConverter.ToUInt16(lFirstWavelengthBytes, 0);

            //Number of interpolated wavelengths available
            byte[] lNumberOfWavelengthsBytes = new byte[sizeof(Int16)];
            fs.Read(lNumberOfWavelengthsBytes, 0, sizeof(Int16));
            // This count sizes the four interpolated arrays below. A count of zero gives empty
            // arrays and reads nothing for them.
            lMeasurement.NumberOfWavelengths = BitConverter.ToInt16(lNumberOfWavelengthsBytes, 0);

            //Linear interpolation values.
            byte[] lCBytes = new byte[sizeof(float)];
            fs.Read(lCBytes, 0, sizeof(float));
            lMeasurement.C0 = BitConverter.ToSingle(lCBytes, 0);

            lCBytes = new byte[sizeof(float)];
            fs.Read(lCBytes, 0, sizeof(float));
            lMeasurement.C1 = BitConverter.ToSingle(lCBytes, 0);

            lCBytes = new byte[sizeof(float)];
            fs.Read(lCBytes, 0, sizeof(float));
            lMeasurement.C2 = BitConverter.ToSingle(lCBytes, 0);

            lCBytes = new byte[sizeof(float)];
            fs.Read(lCBytes, 0, sizeof(float));
            lMeasurement.C3 = BitConverter.ToSingle(lCBytes, 0);

            // Uses the same version test as the header parse, so both parsers agree on where the
            // raw spectra begin.
            if (lMeasurement.FileVersion >= 5)
            {
                lCBytes = new byte[sizeof(float)];
                fs.Read(lCBytes, 0, sizeof(float));
                lMeasurement.C4 = BitConverter.ToSingle(lCBytes, 0);

                lCBytes = new byte[sizeof(float)];
                fs.Read(lCBytes, 0, sizeof(float));
                lMeasurement.C5 = BitConverter.ToSingle(lCBytes, 0);
            }

            // The raw scan values indexed against the spectrometer's wavelength/pixel 
            //  calibration data. 256 values long (1024 bytes).
            lMeasurement.LampOnShutterClosedSpectra = new float[SPECTROMETER_PIXEL_COUNT];
            // One 4-byte buffer is reused for every float; each read overwrites it before the
            // conversion.
            byte[] lSpectraBytes = new byte[sizeof(float)];
            for (int i = 0; i < SPECTROMETER_PIXEL_COUNT; i++)
            {
                fs.Read(lSpectraBytes, 0, sizeof(float));
                lMeasurement.LampOnShutterClosedSpectra[i] = BitConverter.ToSingle(lSpectraBytes, 0);
            }

            // The four raw blocks follow in a fixed order. ExportData skips them by counting
            // blocks, so reordering them would change which block an export ID selects.
            lMeasurement.LampOnShutterOpenSpectra = new float[SPECTROMETER_PIXEL_COUNT];
            lSpectraBytes = new byte[sizeof(float)];
            for (int i = 0; i < SPECTROMETER_PIXEL_COUNT; i++)
            {
                fs.Read(lSpectraBytes, 0, sizeof(float));
                lMeasurement.LampOnShutterOpenSpectra[i] = BitConverter.ToSingle(lSpectraBytes, 0);
            }

            lMeasurement.LampOffShutterClosedSpectra = new float[SPECTROMETER_PIXEL_COUNT];
            lSpectraBytes = new byte[sizeof(float)];
            for (int i = 0; i < SPECTROMETER_PIXEL_COUNT; i++)
            {
                fs.Read(lSpectraBytes, 0, sizeof(float));
                lMeasurement.LampOffShutterClosedSpectra[i] = BitConverter.ToSingle(lSpectraBytes, 0);
            }

            lMeasurement.LampOffShutterOpenSpectra = new float[SPECTROMETER_PIXEL_COUNT];
            lSpectraBytes = new byte[sizeof(float)];
            for (int i = 0; i < SPECTROMETER_PIXEL_COUNT; i++)
            {
                fs.Read(lSpectraBytes, 0, sizeof(float));
                lMeasurement.LampOffShutterOpenSpectra[i] = BitConverter.ToSingle(lSpectraBytes, 0);
            }

            //Reflectance Spectra
            if (lMeasurement.FileVersion >= 9)
            {
                // From version 9 the fifth block is stored as reflectance and copied as it is.
                lMeasurement.ReflectanceSpectra = new float[SPECTROMETER_PIXEL_COUNT];
                lSpectraBytes = new byte[sizeof(float)];
                for (int i = 0; i < SPECTROMETER_PIXEL_COUNT; i++)
                {
                    fs.Read(lSpectraBytes, 0, sizeof(float));
                    lMeasurement.ReflectanceSpectra[i] = BitConverter.ToSingle(lSpectraBytes, 0);
                }
            }
            else
            {
                // Before version 9 each stored value x becomes 10^-x: 0 gives 1, 1 gives 0.1 and 2
                // gives 0.01. The block takes 1024 bytes in both branches, so later offsets do not
                // depend on this test.
                lMeasurement.ReflectanceSpectra = new float[SPECTROMETER_PIXEL_COUNT];
                lSpectraBytes = new byte[sizeof(float)];
                for (int i = 0; i < SPECTROMETER_PIXEL_COUNT; i++)
                {
                    fs.Read(lSpectraBytes, 0, sizeof(float));
                    lMeasurement.ReflectanceSpectra[i] = (float)(1 / Math.Pow(10, BitConverter.ToSingle(lSpectraBytes, 0)));
                }
            }

            // The absorbance values.  similar to the time of "visible.x".  The same 
            //  values in the same order.  Used for model calculation.
            lMeasurement.AbsorbanceSpectra = new float[lMeasurement.NumberOfWavelengths];
            lSpectraBytes = new byte[sizeof(float)];
            // The four interpolated arrays come in the order absorbance, second derivative, first
            // derivative, transform, each NumberOfWavelengths floats. ExportData relies on this
            // order when it skips one array for ID 9 and two for ID 8.
            for (int i = 0; i < lMeasurement.NumberOfWavelengths; i++)
            {
                fs.Read(lSpectraBytes, 0, sizeof(float));
                lMeasurement.AbsorbanceSpectra[i] = BitConverter.ToSingle(lSpectraBytes, 0);
            }

            //The secondDerivativeSpectra values parallel the other values in this structure
            //  and are calculated in the same way they were using the RTMS software.
            lMeasurement.SecondDerivativeSpectra = new float[lMeasurement.NumberOfWavelengths];
            lSpectraBytes = new byte[sizeof(float)];
            for (int i = 0; i < lMeasurement.NumberOfWavelengths; i++)
            {
                fs.Read(lSpectraBytes, 0, sizeof(float));
                lMeasurement.SecondDerivativeSpectra[i] = BitConverter.ToSingle(lSpectraBytes, 0);
            }

            //The firstDerivativeSpectra values parallel the other values in this structure
            //  and are calculated in the same way they were using the RTMS software.
            lMeasurement.FirstDerivativeSpectra = new float[lMeasurement.NumberOfWavelengths];
            lSpectraBytes = new byte[sizeof(float)];
            for (int i = 0; i < lMeasurement.NumberOfWavelengths; i++)
            {
                fs.Read(lSpectraBytes, 0, sizeof(float));
                lMeasurement.FirstDerivativeSpectra[i] = BitConverter.ToSingle(lSpectraBytes, 0);
            }

            //Transformation / Examination Spectra
            lMeasurement.TransformMacroSpectra = new float[lMeasurement.NumberOfWavelengths];
            lSpectraBytes = new byte[sizeof(float)];
            for (int i = 0; i < lMeasurement.NumberOfWavelengths; i++)
            {
                fs.Read(lSpectraBytes, 0, sizeof(float));
                lMeasurement.TransformMacroSpectra[i] = BitConverter.ToSingle(lSpectraBytes, 0);
            }


            //Shutter normalized data representing the LampOnShutterClosed and LampOnShutterOpen values.  
            //  The above arrays are raw pixel values, and this array has removed the typical peaks from the data. (i.e. lighthog)
            lMeasurement.NormalizedShutterClosedSpectra = new float[SPECTROMETER_PIXEL_COUNT];
            lMeasurement.NormalizedShutterOpenSpectra = new float[SPECTROMETER_PIXEL_COUNT];

            //Researchers need some RFCAL linear hunt parameters saved for further diagnostics testing.
            lMeasurement.LinearHuntShutterClosedPixelSlopes = new float[SPECTROMETER_PIXEL_COUNT];
            lMeasurement.LinearHuntShutterClosedPixelIntercepts = new float[SPECTROMETER_PIXEL_COUNT];
            lMeasurement.LinearHuntShutterClosedPixelR2s = new float[SPECTROMETER_PIXEL_COUNT];
            lMeasurement.LinearHuntShutterOpenPixelSlopes = new float[SPECTROMETER_PIXEL_COUNT];
            lMeasurement.LinearHuntShutterOpenPixelIntercepts = new float[SPECTROMETER_PIXEL_COUNT];
            lMeasurement.LinearHuntShutterOpenPixelR2s = new float[SPECTROMETER_PIXEL_COUNT];

            // The normalized and linear-hunt arrays are always allocated above, so files before
            // version 7 yield 256 zeros in each instead of null. From version 7 the file holds
            // eight 256-float blocks, 8192 bytes, in the same order as the allocations.
            if (lMeasurement.FileVersion >= 7)
            {
                lSpectraBytes = new byte[sizeof(float)];
                for (int i = 0; i < SPECTROMETER_PIXEL_COUNT; i++)
                {
                    fs.Read(lSpectraBytes, 0, sizeof(float));
                    lMeasurement.NormalizedShutterClosedSpectra[i] = BitConverter.ToSingle(lSpectraBytes, 0);
                }

                lSpectraBytes = new byte[sizeof(float)];
                for (int i = 0; i < SPECTROMETER_PIXEL_COUNT; i++)
                {
                    fs.Read(lSpectraBytes, 0, sizeof(float));
                    lMeasurement.NormalizedShutterOpenSpectra[i] = BitConverter.ToSingle(lSpectraBytes, 0);
                }

                lSpectraBytes = new byte[sizeof(float)];
                for (int i = 0; i < SPECTROMETER_PIXEL_COUNT; i++)
                {
                    fs.Read(lSpectraBytes, 0, sizeof(float));
                    lMeasurement.LinearHuntShutterClosedPixelSlopes[i] = BitConverter.ToSingle(lSpectraBytes, 0);
                }

                lSpectraBytes = new byte[sizeof(float)];
                for (int i = 0; i < SPECTROMETER_PIXEL_COUNT; i++)
                {
                    fs.Read(lSpectraBytes, 0, sizeof(float));
                    lMeasurement.LinearHuntShutterClosedPixelIntercepts[i] = BitConverter.ToSingle(lSpectraBytes, 0);
                }

                lSpectraBytes = new byte[sizeof(float)];
                for (int i = 0; i < SPECTROMETER_PIXEL_COUNT; i++)
                {
                    fs.Read(lSpectraBytes, 0, sizeof(float));
                    lMeasurement.LinearHuntShutterClosedPixelR2s[i] = BitConverter.ToSingle(lSpectraBytes, 0);
                }

                lSpectraBytes = new byte[sizeof(float)];
                for (int i = 0; i < SPECTROMETER_PIXEL_COUNT; i++)
                {
                    fs.Read(lSpectraBytes, 0, sizeof(float));
                    lMeasurement.LinearHuntShutterOpenPixelSlopes[i] = BitConverter.ToSingle(lSpectraBytes, 0);
                }

                lSpectraBytes = new byte[sizeof(float)];
                for (int i = 0; i < SPECTROMETER_PIXEL_COUNT; i++)
                {
                    fs.Read(lSpectraBytes, 0, sizeof(float));
                    lMeasurement.LinearHuntShutterOpenPixelIntercepts[i] = BitConverter.ToSingle(lSpectraBytes, 0);
                }

                lSpectraBytes = new byte[sizeof(float)];
                for (int i = 0; i < SPECTROMETER_PIXEL_COUNT; i++)
                {
                    fs.Read(lSpectraBytes, 0, sizeof(float));
                    lMeasurement.LinearHuntShutterOpenPixelR2s[i] = BitConverter.ToSingle(lSpectraBytes, 0);
                }
            }


            //Prediction Values.  Models have names.  The number of models can be found after finding the actual model
            //  on the master model file.  The name of the model is returned after this call and must be accounted for.
            lMeasurement.ModelPredictionCount = fs.ReadByte();
            // ReadByte returns -1 at end of stream, which this test treats like zero models. In
            // that case every prediction array stays null.
            if (lMeasurement.ModelPredictionCount > 0)
            {
                lMeasurement.ModelPredictionValues = new float[lMeasurement.ModelPredictionCount];
                lMeasurement.ModelPredictionFits = new float[lMeasurement.ModelPredictionCount];
                lMeasurement.ModelPredictionNames = new string[lMeasurement.ModelPredictionCount];
                lMeasurement.ModelRegressionCoefficients = new float[lMeasurement.ModelPredictionCount][];
                lMeasurement.ModelIntercepts = new float[lMeasurement.ModelPredictionCount];
                lMeasurement.SpectraCorrectionScalars = new float[lMeasurement.ModelPredictionCount];
                lMeasurement.SpectraModelFits = new float[lMeasurement.ModelPredictionCount];
                lMeasurement.SpectraPredictionFits = new float[lMeasurement.ModelPredictionCount];
                lMeasurement.PCScores = new float[lMeasurement.ModelPredictionCount];
                lMeasurement.PCBasedEstimatedErrors = new float[lMeasurement.ModelPredictionCount];
                lMeasurement.PredictionValueScores = new float[lMeasurement.ModelPredictionCount];
                if (lMeasurement.FileVersion >= 8)
                {
                    // The correction arrays exist only from version 8. For older files they stay
                    // null, and the per-model read fills them only under the same test.
                    lMeasurement.PredictionCorrectionIntercepts = new float[lMeasurement.ModelPredictionCount];
                    lMeasurement.PredictionCorrectionCoefficients = new float[lMeasurement.ModelPredictionCount];
                }

                lMeasurement.ModelWavelengths = new float[lMeasurement.ModelPredictionCount][];
                lMeasurement.ModelRegressionCoefficients = new float[lMeasurement.ModelPredictionCount][];

                // From version 5, each model entry has its name and seven floats. Unless the
                // Training Set rule below skips it, a per-model block follows with wavelength and
                // coefficient pairs and the correction values. Older files hold only the name, the
                // value and the fit.
                if (lMeasurement.FileVersion >= 5)
                {
                    for (int i = 0; i < lMeasurement.ModelPredictionCount; i++)
                    {
                        //Model Name
                        int lPredictionNameLength = fs.ReadByte();
                        byte[] lPredictionName = new byte[lPredictionNameLength];
                        fs.Read(lPredictionName, 0, lPredictionNameLength);
                        // The name bytes are decoded as ASCII, so any byte above 127 becomes a '?'
                        // character.
                        lMeasurement.ModelPredictionNames[i] = new string(Encoding.ASCII.GetChars(lPredictionName));

                        // One buffer serves all seven floats, which are read in a fixed order:
                        // value, fit, spectra model fit, spectra prediction fit, PC score,
                        // PC-based error, value score.
                        byte[] lPredictionData = new byte[sizeof(float)];
                        fs.Read(lPredictionData, 0, sizeof(float));
                        lMeasurement.ModelPredictionValues[i] = BitConverter.ToSingle(lPredictionData, 0);
                        fs.Read(lPredictionData, 0, sizeof(float));
                        lMeasurement.ModelPredictionFits[i] = BitConverter.ToSingle(lPredictionData, 0);
                        fs.Read(lPredictionData, 0, sizeof(float));
                        lMeasurement.SpectraModelFits[i] = BitConverter.ToSingle(lPredictionData, 0);
                        fs.Read(lPredictionData, 0, sizeof(float));
                        lMeasurement.SpectraPredictionFits[i] = BitConverter.ToSingle(lPredictionData, 0);
                        fs.Read(lPredictionData, 0, sizeof(float));
                        lMeasurement.PCScores[i] = BitConverter.ToSingle(lPredictionData, 0);
                        fs.Read(lPredictionData, 0, sizeof(float));
                        lMeasurement.PCBasedEstimatedErrors[i] = BitConverter.ToSingle(lPredictionData, 0);
                        fs.Read(lPredictionData, 0, sizeof(float));
                        lMeasurement.PredictionValueScores[i] = BitConverter.ToSingle(lPredictionData, 0);

                        //This is here on just to avoid duplicated or missing data info in 
                        //existing files where we accidentally saved the training set model  
                        //when we shouldn't have.
                        //When creating new files, you should always model name since we need it
                        //to load and create the proper view (and we also dont save it under the 
                        //new version anyway due to its size... which is the result of another bug..)
                        if ((lMeasurement.ModelName.Equals("Training Set") == false) || (lMeasurement.FileVersion >= 9))
                        {
                            // The pair count is a single byte, so at most 255 pairs. Each pair is
                            // a wavelength float followed by its coefficient float; a count of 2
                            // consumes 16 bytes. When this block is skipped, ModelWavelengths[i]
                            // and ModelRegressionCoefficients[i] stay null, and that model's
                            // intercept and correction values stay zero.
                            int lNumWavelengths = fs.ReadByte();
                            lMeasurement.ModelWavelengths[i] = new float[lNumWavelengths];
                            lMeasurement.ModelRegressionCoefficients[i] = new float[lNumWavelengths];

                            for (int j = 0; j < lNumWavelengths; j++)
                            {
                                byte[] lSubtractSpectra = new byte[sizeof(float)];
                                fs.Read(lSubtractSpectra, 0, sizeof(float));
                                lMeasurement.ModelWavelengths[i][j] = BitConverter.ToSingle(lSubtractSpectra, 0);

                                byte[] lScaleSpectra = new byte[sizeof(float)];
                                fs.Read(lScaleSpectra, 0, sizeof(float));
                                lMeasurement.ModelRegressionCoefficients[i][j] = BitConverter.ToSingle(lScaleSpectra, 0);
                            }

                            byte[] lModelIntercept = new byte[sizeof(float)];
                            fs.Read(lModelIntercept, 0, sizeof(float));
                            lMeasurement.ModelIntercepts[i] = BitConverter.ToSingle(lModelIntercept, 0);

                            byte[] lCorrectionTransform = new byte[sizeof(float)];
                            fs.Read(lCorrectionTransform, 0, sizeof(float));
                            lMeasurement.SpectraCorrectionScalars[i] = BitConverter.ToSingle(lCorrectionTransform, 0);

                            // Version 8 adds two more floats for each model, after the correction
                            // scalar.
                            if (lMeasurement.FileVersion >= 8)
                            {
                                byte[] lModelCorrectionIntercept = new byte[sizeof(float)];
                                fs.Read(lModelCorrectionIntercept, 0, sizeof(float));
                                lMeasurement.PredictionCorrectionIntercepts[i] = BitConverter.ToSingle(lModelCorrectionIntercept, 0);

                                byte[] lModelCorrectionSlope = new byte[sizeof(float)];
                                fs.Read(lModelCorrectionSlope, 0, sizeof(float));
                                lMeasurement.PredictionCorrectionCoefficients[i] = BitConverter.ToSingle(lModelCorrectionSlope, 0);
                            }
                        }
                    }
                }
                else
                {
                    // Before version 5 each model entry is only a name, a prediction value and a
                    // fit. ExportData reads the same three fields from version 3 files.
                    for (int i = 0; i < lMeasurement.ModelPredictionCount; i++)
                    {
                        //Model Name
                        int lPredictionNameLength = fs.ReadByte();
                        byte[] lPredictionName = new byte[lPredictionNameLength];
                        fs.Read(lPredictionName, 0, lPredictionNameLength);
                        lMeasurement.ModelPredictionNames[i] = new string(Encoding.ASCII.GetChars(lPredictionName));

                        byte[] lPredictionData = new byte[sizeof(float)];
                        fs.Read(lPredictionData, 0, sizeof(float));
                        lMeasurement.ModelPredictionValues[i] = BitConverter.ToSingle(lPredictionData, 0);
                        fs.Read(lPredictionData, 0, sizeof(float));
                        lMeasurement.ModelPredictionFits[i] = BitConverter.ToSingle(lPredictionData, 0);
                    }
                }
            }

            //Lot Number
            byte[] lLotNumber = new byte[sizeof(UInt16)];
            fs.Read(lLotNumber, 0, sizeof(UInt16));
            lMeasurement.LotNumber = BitConverter.ToUInt16(lLotNumber, 0);
            //Sample Number
            byte[] lSampleNumber = new byte[sizeof(UInt16)];
            fs.Read(lSampleNumber, 0, sizeof(UInt16));
            lMeasurement.SampleNumber = BitConverter.ToUInt16(lSampleNumber, 0);


            //GPS Latitude
            byte[] lGPSLatitude = new byte[sizeof(float)];
            fs.Read(lGPSLatitude, 0, sizeof(float));
            // Stored as a float, widened to double and always formatted with seven decimals, so a
            // stored 51.5 becomes "51.5000000". Digits beyond float precision reflect the float's
            // binary value, and the decimal separator follows the current culture.
            lMeasurement.GPSLatitude = ((double)BitConverter.ToSingle(lGPSLatitude, 0)).ToString("0.0000000");

            //GPS Longitude
            byte[] lGPSLongitude = new byte[sizeof(float)];
            fs.Read(lGPSLongitude, 0, sizeof(float));
            lMeasurement.GPSLongitude = ((double)BitConverter.ToSingle(lGPSLongitude, 0)).ToString("0.0000000");

            //GPS Fix Quality
            byte[] lGPSFixQuality = new byte[sizeof(float)];
            fs.Read(lGPSFixQuality, 0, sizeof(float));
            lMeasurement.GPSFixQuality = ((double)BitConverter.ToSingle(lGPSFixQuality, 0)).ToString("0.0000000");

            //Lamp Age
            byte[] lLampAge = new byte[sizeof(int)];
            fs.Read(lLampAge, 0, sizeof(int));
            lMeasurement.LampAge = BitConverter.ToInt32(lLampAge, 0);

            //Battery Level
            byte[] lBatteryLevel = new byte[sizeof(float)];
            fs.Read(lBatteryLevel, 0, sizeof(float));
            lMeasurement.BatteryLevelCalculated = BitConverter.ToSingle(lBatteryLevel, 0);

            // The raw battery value exists only from version 5 and directly follows the calculated
            // level.
            if (lMeasurement.FileVersion >= 5)
            {
                lBatteryLevel = new byte[sizeof(float)];
                fs.Read(lBatteryLevel, 0, sizeof(float));
                lMeasurement.BatteryLevelRaw = BitConverter.ToSingle(lBatteryLevel, 0);
            }

            //Temperature
            if (lMeasurement.FileVersion < 5)
            {
                // Only files before version 5 store this raw temperature, between the battery
                // level and the lamp voltages. Newer files keep their temperatures in the block
                // further down.
                byte[] lTemperatureRaw = new byte[sizeof(float)];
                fs.Read(lTemperatureRaw, 0, sizeof(float));
                lMeasurement.TemperatureRaw = BitConverter.ToSingle(lTemperatureRaw, 0);
            }

            //Voltages Before/After Lamp Changes
            byte[] lVoltage = new byte[sizeof(float)];
            fs.Read(lVoltage, 0, sizeof(float));
            lMeasurement.VoltageAfterTurningLampOn = BitConverter.ToSingle(lVoltage, 0);

            lVoltage = new byte[sizeof(float)];
            fs.Read(lVoltage, 0, sizeof(float));
            lMeasurement.VoltageBeforeTurningLampOff = BitConverter.ToSingle(lVoltage, 0);

            // The calculated temperature also exists only before version 5, and it follows the two
            // voltages.
            if (lMeasurement.FileVersion < 5)
            {
                //Native Temperature and Temperature calc
                byte[] lTemperatureCalculated = new byte[sizeof(float)];
                fs.Read(lTemperatureCalculated, 0, sizeof(float));
                lMeasurement.TemperatureCalculated = BitConverter.ToSingle(lTemperatureCalculated, 0);
            }

            //Scans To Average
            byte[] lAverageScans = new byte[sizeof(UInt16)];
            fs.Read(lAverageScans, 0, sizeof(UInt16));
            lMeasurement.ScansToAverage = BitConverter.ToUInt16(lAverageScans, 0);




            //Lamp Changes & Saturation Level
            if (lMeasurement.FileVersion < 5)
            {
                // Before version 5 this block is four lamp voltages and a saturation level, five
                // floats. From version 5 the temperature block takes its place.
                byte[] lLampChangeVoltage = new byte[sizeof(float)];
                fs.Read(lLampChangeVoltage, 0, sizeof(float));
                lMeasurement.LampOnShutterOpenLampVoltage = BitConverter.ToSingle(lLampChangeVoltage, 0);

                lLampChangeVoltage = new byte[sizeof(float)];
                fs.Read(lLampChangeVoltage, 0, sizeof(float));
                lMeasurement.LampOnShutterClosedLampVoltage = BitConverter.ToSingle(lLampChangeVoltage, 0);

                lLampChangeVoltage = new byte[sizeof(float)];
                fs.Read(lLampChangeVoltage, 0, sizeof(float));
                lMeasurement.LampOffShutterOpenLampVoltage = BitConverter.ToSingle(lLampChangeVoltage, 0);

                lLampChangeVoltage = new byte[sizeof(float)];
                fs.Read(lLampChangeVoltage, 0, sizeof(float));
                lMeasurement.LampOffShutterClosedLampVoltage = BitConverter.ToSingle(lLampChangeVoltage, 0);

                byte[] lSaturationLevel = new byte[sizeof(float)];
                fs.Read(lSaturationLevel, 0, sizeof(float));
                lMeasurement.SaturationLevel = BitConverter.ToSingle(lSaturationLevel, 0);
            }
            else
            {
                // From version 5 this block holds sixteen board and spectrometer temperatures plus
                // one skipped float, 68 bytes in all. One last float follows, and its meaning
                // depends on the version.
                byte[] lBoardTemperature = new byte[sizeof(float)];
                fs.Read(lBoardTemperature, 0, sizeof(float));
                lMeasurement.BeforeLampOnShutterOpenBoardTemperature = BitConverter.ToSingle(lBoardTemperature, 0);

                //get rid of spectrometer temperatures which we dont use
                fs.Seek(sizeof(float), SeekOrigin.Current);

                // The skipped float lies between the first board value and the first spectrometer
                // value. From here on the reads alternate between board and spectrometer values.
                lBoardTemperature = new byte[sizeof(float)];
                fs.Read(lBoardTemperature, 0, sizeof(float));
                lMeasurement.BeforeLampOnShutterOpenSpectrometerTemperature = BitConverter.ToSingle(lBoardTemperature, 0);

                lBoardTemperature = new byte[sizeof(float)];
                fs.Read(lBoardTemperature, 0, sizeof(float));
                lMeasurement.BeforeLampOnShutterClosedBoardTemperature = BitConverter.ToSingle(lBoardTemperature, 0);

                lBoardTemperature = new byte[sizeof(float)];
                fs.Read(lBoardTemperature, 0, sizeof(float));
                lMeasurement.BeforeLampOnShutterClosedSpectrometerTemperature = BitConverter.ToSingle(lBoardTemperature, 0);

                lBoardTemperature = new byte[sizeof(float)];
                fs.Read(lBoardTemperature, 0, sizeof(float));
                lMeasurement.BeforeLampOffShutterOpenBoardTemperature = BitConverter.ToSingle(lBoardTemperature, 0);

                lBoardTemperature = new byte[sizeof(float)];
                fs.Read(lBoardTemperature, 0, sizeof(float));
                lMeasurement.BeforeLampOffShutterOpenSpectrometerTemperature = BitConverter.ToSingle(lBoardTemperature, 0);

                lBoardTemperature = new byte[sizeof(float)];
                fs.Read(lBoardTemperature, 0, sizeof(float));
                lMeasurement.BeforeLampOffShutterClosedBoardTemperature = BitConverter.ToSingle(lBoardTemperature, 0);

                lBoardTemperature = new byte[sizeof(float)];
                fs.Read(lBoardTemperature, 0, sizeof(float));
                lMeasurement.BeforeLampOffShutterClosedSpectrometerTemperature = BitConverter.ToSingle(lBoardTemperature, 0);

                lBoardTemperature = new byte[sizeof(float)];
                fs.Read(lBoardTemperature, 0, sizeof(float));
                lMeasurement.AfterLampOnShutterOpenBoardTemperature = BitConverter.ToSingle(lBoardTemperature, 0);

                lBoardTemperature = new byte[sizeof(float)];
                fs.Read(lBoardTemperature, 0, sizeof(float));
                lMeasurement.AfterLampOnShutterOpenSpectrometerTemperature = BitConverter.ToSingle(lBoardTemperature, 0);

                lBoardTemperature = new byte[sizeof(float)];
                fs.Read(lBoardTemperature, 0, sizeof(float));
                lMeasurement.AfterLampOnShutterClosedBoardTemperature = BitConverter.ToSingle(lBoardTemperature, 0);

                lBoardTemperature = new byte[sizeof(float)];
                fs.Read(lBoardTemperature, 0, sizeof(float));
                lMeasurement.AfterLampOnShutterClosedSpectrometerTemperature = BitConverter.ToSingle(lBoardTemperature, 0);

                lBoardTemperature = new byte[sizeof(float)];
                fs.Read(lBoardTemperature, 0, sizeof(float));
                lMeasurement.AfterLampOffShutterOpenBoardTemperature = BitConverter.ToSingle(lBoardTemperature, 0);

                lBoardTemperature = new byte[sizeof(float)];
                fs.Read(lBoardTemperature, 0, sizeof(float));
                lMeasurement.AfterLampOffShutterOpenSpectrometerTemperature = BitConverter.ToSingle(lBoardTemperature, 0);

                lBoardTemperature = new byte[sizeof(float)];
                fs.Read(lBoardTemperature, 0, sizeof(float));
                lMeasurement.AfterLampOffShutterClosedBoardTemperature = BitConverter.ToSingle(lBoardTemperature, 0);

                lBoardTemperature = new byte[sizeof(float)];
                fs.Read(lBoardTemperature, 0, sizeof(float));
                lMeasurement.AfterLampOffShutterClosedSpectrometerTemperature = BitConverter.ToSingle(lBoardTemperature, 0);

                // The same 4-byte slot is a saturation level in version 5 and a lamp voltage SNR
                // from version 6.
                if (lMeasurement.FileVersion < 6)
                {
                    byte[] lSaturationLevel = new byte[sizeof(float)];
                    fs.Read(lSaturationLevel, 0, sizeof(float));
                    lMeasurement.SaturationLevel = BitConverter.ToSingle(lSaturationLevel, 0);
                } else {
                    byte[] lSNR = new byte[sizeof(float)];
                    fs.Read(lSNR, 0, sizeof(float));
                    lMeasurement.LampVoltageSNR = BitConverter.ToSingle(lSNR, 0);
                }
            }

            //Good source data?
            lMeasurement.LampStability = (byte)fs.ReadByte();
  
            //RTMSStudio Version
            int lVersionLength = fs.ReadByte();
            // A zero length, or -1 at end of stream, skips the read and leaves SoftwareVersion
            // unset.
            if (lVersionLength > 0)
            {
                byte[] lVersion = new byte[lVersionLength];
                fs.Read(lVersion, 0, lVersionLength);
                lMeasurement.SoftwareVersion = Encoding.UTF8.GetString(lVersion);
            }

            //Hardware Version
            lMeasurement.HardwareVersion = (byte)fs.ReadByte();
            
            // Version 6 adds a zero level, then two groups, shutter open first and shutter closed
            // second. Each group has a slope, its R², and a byte-counted list of automatic hunt
            // pairs.
            if (lMeasurement.FileVersion >= 6)
            {
                byte[] lZeroLevel = new byte[sizeof(float)];
                fs.Read(lZeroLevel, 0, sizeof(float));
                lMeasurement.ZeroLevel = BitConverter.ToSingle(lZeroLevel, 0);
                
                // These two buffers are reused for every pair in both the open and the closed
                // list.
                byte[] lAutoHuntIntMaxCounts = new byte[sizeof(float)];
                byte[] lAutoHuntIntTimes = new byte[sizeof(float)];

                //Shutter Open variables
                byte[] lShutterOpenSlope = new byte[sizeof(float)];
                fs.Read(lShutterOpenSlope, 0, sizeof(float));
                lMeasurement.ShutterOpenSlope = BitConverter.ToSingle(lShutterOpenSlope, 0);
                
                byte[] lShutterOpenSlopeR2 = new byte[sizeof(float)];
                fs.Read(lShutterOpenSlopeR2, 0, sizeof(float));
                lMeasurement.ShutterOpenSlopeR2 = BitConverter.ToSingle(lShutterOpenSlopeR2, 0);
                
                // Each pair is read max count first, then integration time. Both strings grow by a
                // value and a trailing comma, and max counts are divided by 10 first, so counts of
                // 40000 and 50000 give "4000,5000,". The counts are formatted with the current
                // culture.
                int lOpenVectorLength = (byte)fs.ReadByte();
                for (int i = 0; i < lOpenVectorLength; i++)
                {
                    fs.Read(lAutoHuntIntMaxCounts, 0, sizeof(float));
                    fs.Read(lAutoHuntIntTimes, 0, sizeof(float));
                    lMeasurement.ShutterOpenAutomaticIntegrationHuntIntTimes += 
                        BitConverter.ToSingle(lAutoHuntIntTimes, 0).ToString() + ",";
                    lMeasurement.ShutterOpenAutomaticIntegrationHuntMaxCounts +=
                        (BitConverter.ToSingle(lAutoHuntIntMaxCounts, 0) / 10).ToString() + ",";
                }

                //Shutter Closed variables
                byte[] lShutterClosedSlope = new byte[sizeof(float)];
                fs.Read(lShutterClosedSlope, 0, sizeof(float));
                lMeasurement.ShutterClosedSlope = BitConverter.ToSingle(lShutterClosedSlope, 0);
                
                byte[] lShutterClosedSlopeR2 = new byte[sizeof(float)];
                fs.Read(lShutterClosedSlopeR2, 0, sizeof(float));
                lMeasurement.ShutterClosedSlopeR2 = BitConverter.ToSingle(lShutterClosedSlopeR2, 0);
                
                // Same layout and formatting as the shutter-open list above.
                int lClosedVectorLength = (byte)fs.ReadByte();
                for (int i = 0; i < lClosedVectorLength; i++)
                {
                    fs.Read(lAutoHuntIntMaxCounts, 0, sizeof(float));
                    fs.Read(lAutoHuntIntTimes, 0, sizeof(float));
                    lMeasurement.ShutterClosedAutomaticIntegrationHuntIntTimes +=
                        BitConverter.ToSingle(lAutoHuntIntTimes, 0).ToString() + ",";
                    lMeasurement.ShutterClosedAutomaticIntegrationHuntMaxCounts +=
                        (BitConverter.ToSingle(lAutoHuntIntMaxCounts, 0) / 10).ToString() + ",";
                }
            }  



            //Model Macros - Better saved at the end of the file with variable length
            //  strings and no length limits.  The original model tokens are limited 
            //  to 64 characters each.  There are old data files from the first 
            //  version of the hardware that do not have this data, so checking 
            //  for no remaining bytes.
            // The macros have to use double quotes (")
            List<string> lModelMacroNames = new List<string>();
            List<string> lModelMacroValues = new List<string>();

            // One two-byte buffer is reused for every name and value length prefix.
            byte[] lStringLength = new byte[sizeof(UInt16)];
            // The macro section is a count byte, then for each macro a UInt16 length and UTF-8
            // name, then a UInt16 length and UTF-8 value. Names and values stay paired by index.
            // A file that ends before this section reads -1, which adds no macros.
            int lNumMacros = fs.ReadByte();
          
            for (int i = 0; i < lNumMacros; i++)
            {
                fs.Read(lStringLength, 0,lStringLength.Length);
                UInt16 lMacroStringLength = BitConverter.ToUInt16(lStringLength, 0);
                byte[] lToken = new byte[lMacroStringLength];
                fs.Read(lToken, 0, lToken.Length);
                lModelMacroNames.Add(Encoding.UTF8.GetString(lToken));

                fs.Read(lStringLength, 0, lStringLength.Length);
                UInt16 lValueStringLength = BitConverter.ToUInt16(lStringLength, 0);
                byte[] lValue = new byte[lValueStringLength];
                fs.Read(lValue, 0, lValue.Length);
                lModelMacroValues.Add(Encoding.UTF8.GetString(lValue));
            }

            // A file without a macro section gives empty arrays here, not null.
            lMeasurement.ModelMacroNames = lModelMacroNames.ToArray();
            lMeasurement.ModelMacroValues = lModelMacroValues.ToArray();

            //Save the native display wavelength values
            lMeasurement.NativeWavelengths = new float[SPECTROMETER_PIXEL_COUNT];
            // These come from this record's own coefficients through the float overload, not from
            // the static fields, so they stay tied to this record after later loads change the
            // statics.
            for (int i = 0; i < SPECTROMETER_PIXEL_COUNT; i++)
            {
                lMeasurement.NativeWavelengths[i] = pixelWavelength((float)i, lMeasurement);
            }

            return lMeasurement;
        }

        /// <summary>
        /// Same polynomial as pixelWavelength(int), but it uses the measurement's own coefficients:
        /// a cubic in aPixel when C4 + C5 is zero, otherwise a fifth-degree polynomial in aPixel +
        /// 1. With C0 = 500, C1 = 1.5, C2 = 0.001 and the rest zero, pixel 100 gives 500 + 150 + 10
        /// = 660.
        /// </summary>
        private static float pixelWavelength(float aPixel, Measurement aMeasurement)
        {
            if (aMeasurement.C4 + aMeasurement.C5 == 0)
            {
                return (float)(aMeasurement.C0 + (aMeasurement.C1 * aPixel) + (aMeasurement.C2 * Math.Pow(aPixel, 2)) + (aMeasurement.C3 * Math.Pow(aPixel, 3)));
            }
            else
            {
                return (float)(aMeasurement.C0 + (aMeasurement.C1 * (aPixel + 1)) + (aMeasurement.C2 * Math.Pow((aPixel + 1), 2)) + (aMeasurement.C3 * Math.Pow((aPixel + 1), 3)) +
                                    (aMeasurement.C4 * Math.Pow((aPixel + 1), 4)) + (aMeasurement.C5 * Math.Pow((aPixel + 1), 5)));
            }
        }

        /// <summary>
        /// Writes one CSV. The header comes from the first file's version and calibration, then
        /// there is one row per file. aSpectraID 0 and up selects a spectrum, -1 gives the full
        /// detail row, and -2 gives the prediction summary. An exception is written to the console,
        /// the output file is closed and the exception is passed on; a partial file can remain.
        /// </summary>
        public static void Export(string aOutputFileName, int aSpectraID, string[] aFiles)
        {
            FileStream lOutputStream = null;
            try
            {
                // An empty aFiles throws here, before any output file is created. Only the first
                // file's version is checked, and it decides which temperature columns the -1
                // header includes.
                int lVersion = DetectVersion(aFiles[0]);

                lOutputStream = File.Create(aOutputFileName);
                // Stored in the static field so that ExportData can write rows without receiving
                // the writer.
                streamWriter = new StreamWriter(lOutputStream);

                // Loads the coefficients and both wavelength tables from the first file only.
                // ExportData reuses them for every file, both to skip interpolated arrays and to
                // write C0–C5 on each interpolated-spectrum row.
                LoadLinearInterpolationData(aFiles[0]);

                if (aSpectraID >= 0)
                {
                    // The first header cell names the spectrum, while each data row puts the file
                    // path there. The next four cells match the timestamp, model and two
                    // integration times that ExportData writes for IDs 0 and up.
                    streamWriter.Write(getSpectraName(aSpectraID) + ",");
                    streamWriter.Write("Timestamp,");
                    streamWriter.Write("Model,");
                    streamWriter.Write("Shutter Open Integration Time,");
                    streamWriter.Write("Shutter Closed Integration Time,");
                  
                    //Exporting Raw data
                    if (aSpectraID < 5)
                    {
                        // IDs below 5 take this branch and are labelled with the 256 pixel
                        // wavelengths. This header ends after the last label, with no trailing
                        // comma.
                        for (int i = 0; i < spectrometerWavelengths.Length; i++)
                        {
                            streamWriter.Write(spectrometerWavelengths[i].ToString());
                            if (i != spectrometerWavelengths.Length - 1)
                            {
                                streamWriter.Write(",");
                            }
                            else
                            {
                                streamWriter.Write("\r\n");
                            }
                        }
                    }
                    else
                    {
                        // IDs 5 and up are labelled as interpolated data: six coefficient columns,
                        // then wavelength labels padded out to a fixed span that starts at 285 and
                        // rises in steps of 3.
                        streamWriter.Write("C0,");
                        streamWriter.Write("C1,");
                        streamWriter.Write("C2,");
                        streamWriter.Write("C3,");
                        streamWriter.Write("C4,");
                        streamWriter.Write("C5,");

                        // Example: for a grid from 400 to 1000, the lower length is 115 / 3 = 38,
                        // giving labels 285 to 396. The upper length is 200 / 3 = 66, and the loop
                        // below writes 65 labels, 1003 to 1195. A grid that starts below 285 gives
                        // a negative length and no lower labels.
                        int lLowerLength = (interpolatedWavelengths[0] - 285) / 3;
                        int lUpperLength = (1200 - interpolatedWavelengths[interpolatedWavelengths.Length - 1]) / 3;

                        for (int j = 0; j < lLowerLength; j++)
                        {
                            streamWriter.Write((285 + 3 * j).ToString() + ",");
                        }

                        for (int i = 0; i < interpolatedWavelengths.Length; i++)
                        {
                            streamWriter.Write(interpolatedWavelengths[i].ToString() + ",");
                        }

                        // Starting at k = 1 and stopping at lUpperLength - 1 writes one label
                        // fewer than the upper length. ExportData pads its rows with the same
                        // bounds, so the counts of values and labels match.
                        for (int k = 1; k <= lUpperLength - 1; k++)
                        {
                            streamWriter.Write((interpolatedWavelengths[interpolatedWavelengths.Length - 1] + 3 * k).ToString() + ",");
                        }

                        streamWriter.Write("\r\n");
                    }


                }
                else if (aSpectraID == -2)
                {
                    // -2 is the prediction summary: two model slots of name, value and fit, then
                    // lot, sample and position. ExportData fills missing model slots with N/A so
                    // rows keep this width.
                    streamWriter.Write("Filename,");
                    streamWriter.Write("Timestamp,");
                    streamWriter.Write("Model,");
                    streamWriter.Write("Name 1,");
                    streamWriter.Write("Value 1,");
                    streamWriter.Write("Model Fit 1,");
                    streamWriter.Write("Name 2,");
                    streamWriter.Write("Value 2,");
                    streamWriter.Write("Model Fit 2,");
                    streamWriter.Write("Lot,");
                    streamWriter.Write("Sample,");
                    streamWriter.Write("Latitude,");
                    streamWriter.Write("Longitude");
                    streamWriter.Write("\r\n");
                }
                else if (aSpectraID == -1)
                {
                    // -1 is the full detail layout. The columns after the two lamp voltages depend
                    // on the first file's version, as tested below.
                    streamWriter.Write("Filename,");
                    streamWriter.Write("Timestamp,");
                    streamWriter.Write("Model,");
                    streamWriter.Write("Shutter Open Integration Time,");
                    streamWriter.Write("Shutter Closed Integration Time,");
                    streamWriter.Write("Name 1,");
                    streamWriter.Write("Value 1,");
                    streamWriter.Write("Model Fit 1,");
                    streamWriter.Write("Name 2,");
                    streamWriter.Write("Value 2,");
                    streamWriter.Write("Model Fit 2,");
                    streamWriter.Write("Lot,");
                    streamWriter.Write("Sample,");
                    streamWriter.Write("Latitude,");
                    streamWriter.Write("Longitude,");
                    streamWriter.Write("HDOP,");
                    streamWriter.Write("Lamp Age (seconds),");
                    streamWriter.Write("Battery Level Calculated,");
                    streamWriter.Write("Battery Level Raw,");
                    streamWriter.Write("Lamp Voltage After Turning On,");
                    streamWriter.Write("Lamp Voltage Before Turning Off,");
                    if (lVersion < 5)
                    {
                        streamWriter.Write("Raw Board Temperature,");
                        streamWriter.Write("Calculated Board Temperature,");
                    }
                    
                    streamWriter.Write("Scans To Average,");
                    streamWriter.Write("Spectrometer Saturation Level,");

                    if (lVersion >= 5)
                    {
                        streamWriter.Write("Before Lamp On Shutter Open Board Temperature,");
                        streamWriter.Write("Before Lamp On Shutter Open Spectrometer Temperature,");
                        streamWriter.Write("Before Lamp On Shutter Closed Board Temperature,");
                        streamWriter.Write("Before Lamp On Shutter Closed Spectrometer Temperature,");
                        streamWriter.Write("Before Lamp Off Shutter Open Board Temperature,");
                        streamWriter.Write("Before Lamp Off Shutter Open Spectrometer Temperature,");
                        streamWriter.Write("Before Lamp Off Shutter Closed Board Temperature,");
                        streamWriter.Write("Before Lamp Off Shutter Closed Spectrometer Temperature,");
                        streamWriter.Write("After Lamp On Shutter Open Board Temperature,");
                        streamWriter.Write("After Lamp On Shutter Open Spectrometer Temperature,");
                        streamWriter.Write("After Lamp On Shutter Closed Board Temperature,");
                        streamWriter.Write("After Lamp On Shutter Closed Spectrometer Temperature,");
                        streamWriter.Write("After Lamp Off Shutter Open Board Temperature,");
                        streamWriter.Write("After Lamp Off Shutter Open Spectrometer Temperature,");
                        streamWriter.Write("After Lamp Off Shutter Closed Board Temperature,");
                        streamWriter.Write("After Lamp Off Shutter Closed Spectrometer Temperature,");
                    }
                    
                    streamWriter.Write("Lamp Stability");
                    streamWriter.Write("\r\n");
                }


                // Every file, the first one included, is reopened and parsed by ExportData, and
                // rows are appended in the order of aFiles.
                foreach (string lFileName in aFiles)
                {
                    ExportData(lFileName, aSpectraID);
                }

                // The writer is flushed before the stream is closed, so its buffered text reaches
                // the file.
                streamWriter.Flush();
                lOutputStream.Flush();
                lOutputStream.Close();
            }
            catch (Exception lEx)
            {
                Console.WriteLine("Exception encountered: " + lEx.ToString());
                if (lOutputStream != null)
                {
                    lOutputStream.Close();
                }
                throw;
            }
        }

        /// <summary>
        /// Appends one CSV row for one file, using the static writer, grid and coefficients that
        /// Export set up. It reads the version 3 layout: four coefficients, five raw blocks, four
        /// interpolated arrays, then short prediction entries and the older metadata fields. For
        /// any other first byte the file is opened and closed and nothing is written.
        /// </summary>
        private static void ExportData(string aFilename, int aSpectraToSave)
        {
            FileStream fs = File.Open(aFilename, FileMode.Open, FileAccess.Read, FileShare.Read);

            int lFileVersion = fs.ReadByte();

            // Every read below follows the version 3 layout. Other versions go straight to closing
            // the file.
            if (lFileVersion == 3)
            {
                int lByteCount = 8;
                byte[] lTimestamp = new byte[lByteCount];
                fs.Read(lTimestamp, 0, 8);

                // Same one-byte length prefix as in LoadMeasurement. The name is written
                // unchanged, so a comma inside it would shift the later columns.
                int lModelNameLength = fs.ReadByte();
                byte[] lModelName = new byte[lModelNameLength];
                fs.Read(lModelName, 0, lModelNameLength);
                string lModelNameString = Encoding.UTF8.GetString(lModelName);

                // The path is written exactly as passed in, directory included, whereas
                // LoadMeasurement keeps only the file name.
                streamWriter.Write(aFilename + ",");

                Int64 lExcelTime = 0;
                DateTime lStartDateTime = new DateTime();
                try
                {
                    // Same conversion and window check as LoadMeasurement, except that a value
                    // outside the window, or one that cannot be converted, makes the file's last
                    // write time appear instead. The column is therefore never empty. Both dates
                    // are formatted with the current culture.
                    lExcelTime = BitConverter.ToInt64(lTimestamp, 0);
                    lExcelTime += DateTime.Parse("01/01/1601 00:00:00").Ticks;
                    lStartDateTime = new DateTime(lExcelTime);
                    if ((lStartDateTime.Ticks < (new DateTime(2012, 1, 1).Ticks)) || (lStartDateTime.Ticks > (new DateTime(2100, 1, 1)).Ticks)) { throw new Exception("Error!"); }
                    streamWriter.Write(lStartDateTime.ToString() + ",");
                }
                catch {
                    var lInfo = new FileInfo(aFilename);
                    streamWriter.Write(lInfo.LastWriteTime.ToString() + ",");
                }
                streamWriter.Write(lModelNameString + ",");

                byte[] lIntegrationTime = new byte[sizeof(UInt16)];
                fs.Read(lIntegrationTime, 0, sizeof(UInt16));
                UInt16 lShutterOpenIntegrationTime = BitConverter.ToUInt16(lIntegrationTime, 0);
                // The integration times are written for spectrum exports and for -1, and left out
                // for -2 and lower, which matches the headers that list them.
                if (aSpectraToSave >= -1)
                {
                    streamWriter.Write(lShutterOpenIntegrationTime + ",");
                }

                lIntegrationTime = new byte[sizeof(UInt16)];
                fs.Read(lIntegrationTime, 0, sizeof(UInt16));
                UInt16 lShutterClosedIntegrationTime = BitConverter.ToUInt16(lIntegrationTime, 0);
                if (aSpectraToSave >= -1)
                {
                    streamWriter.Write(lShutterClosedIntegrationTime + ",");
                }


                //Skip the linear interpolation values
                fs.Seek(4, SeekOrigin.Current);
                // The 4-byte seek above steps past the first-wavelength and count UInt16s, and
                // this one past C0 to C3. Version 3 has no C4 or C5, so 16 bytes are enough.
                fs.Seek(sizeof(float) * 4, SeekOrigin.Current);



                // Negative IDs export a metadata row; any other ID copies one spectrum.
                if (aSpectraToSave < 0)
                {
                    //skip the spectra
                    fs.Seek(SPECTROMETER_PIXEL_COUNT * sizeof(float) * 5, SeekOrigin.Current);

                    //skip the four interpolated spectra, as LoadMeasurement reads them
                    fs.Seek(4 * interpolatedWavelengths.Length * sizeof(float), SeekOrigin.Current);

                    //Prediction Types
                    int lModelCount = fs.ReadByte();
                    // Each version 3 model entry is a one-byte name length, the ASCII name, a
                    // value and a fit. A count of -1 at end of stream gives no iterations.
                    for (int i = 0; i < lModelCount; i++)
                    {
                        try
                        {
                            int lPredictionNameLength = fs.ReadByte();
                            byte[] lPredictionName = new byte[lPredictionNameLength];
                            fs.Read(lPredictionName, 0, lPredictionNameLength);
                            streamWriter.Write(Encoding.ASCII.GetChars(lPredictionName));
                            streamWriter.Write(",");

                            byte[] lPredictions = new byte[sizeof(float)];
                            fs.Read(lPredictions, 0, sizeof(float));
                            // Prediction floats are written with the writer's default float
                            // formatting, unlike the fixed-decimal columns further on.
                            streamWriter.Write(BitConverter.ToSingle(lPredictions, 0));
                            streamWriter.Write(",");
                            fs.Read(lPredictions, 0, sizeof(float));
                            streamWriter.Write(BitConverter.ToSingle(lPredictions, 0));
                            streamWriter.Write(",");
                        }
                        catch (Exception) { }
                    }
                    
                    //For the sake of lining up the spreadsheet columns between runs with and without models
                    if (lModelCount == 0) { streamWriter.Write("N/A,N/A,N/A,N/A,N/A,N/A,"); }
                    // Each missing model slot becomes three N/A cells: zero models give six and
                    // one model gives three. Two or more models add no padding, so a third model
                    // pushes the later columns right.
                    if (lModelCount == 1) { streamWriter.Write("N/A,N/A,N/A,");  }

                    //Lot + Sample
                    byte[] lLotNumber = new byte[sizeof(UInt16)];
                    fs.Read(lLotNumber, 0, sizeof(UInt16));
                    streamWriter.Write((int)BitConverter.ToUInt16(lLotNumber, 0));
                    streamWriter.Write(",");
                    byte[] lSampleNumber = new byte[sizeof(UInt16)];
                    fs.Read(lSampleNumber, 0, sizeof(UInt16));
                    streamWriter.Write((int)BitConverter.ToUInt16(lSampleNumber, 0));
                    streamWriter.Write(",");

                    //Latitude
                    byte[] lGPSLatitude = new byte[sizeof(float)];
                    fs.Read(lGPSLatitude, 0, sizeof(float));
                    // Same seven-decimal formatting as LoadMeasurement's GPS fields.
                    streamWriter.Write(((double)BitConverter.ToSingle(lGPSLatitude, 0)).ToString("0.0000000"));
                    streamWriter.Write(",");

                    //Longitude
                    byte[] lGPSLongitude = new byte[sizeof(float)];
                    fs.Read(lGPSLongitude, 0, sizeof(float));
                    streamWriter.Write(((double)BitConverter.ToSingle(lGPSLongitude, 0)).ToString("0.0000000"));
                    streamWriter.Write(",");

                    //GPS Fix
                    byte[] lGPSFixQuality = new byte[sizeof(float)];
                    fs.Read(lGPSFixQuality, 0, sizeof(float));
                    // The fix quality is always read so that the stream stays in position, but it
                    // is written only for -1 and spectrum IDs.
                    if (aSpectraToSave >= -1)
                    {
                        streamWriter.Write(((double)BitConverter.ToSingle(lGPSFixQuality, 0)).ToString("0.0000000"));
                        streamWriter.Write(",");  
                    }

                    // The rest of the row is written only for -1; a -2 row ends after the
                    // longitude cell.
                    if (aSpectraToSave >= -1)
                    {                              
                        //Lamp Age
                        try 
                        {
                            // Each field below sits in its own try. If one fails, "NaN," takes its
                            // place and the row keeps its number of cells.
                            byte[] lLampAge = new byte[sizeof(int)];
                            fs.Read(lLampAge, 0, sizeof(int));
                            streamWriter.Write((int)(BitConverter.ToInt32(lLampAge, 0)));
                            streamWriter.Write(",");
                        }
                        catch (Exception) { streamWriter.Write("NaN,"); }

                        //Battery Level
                        try 
                        {
                            byte[] lBatteryLevel = new byte[sizeof(float)];
                            fs.Read(lBatteryLevel, 0, sizeof(float));
                            streamWriter.Write(BitConverter.ToSingle(lBatteryLevel, 0).ToString("0.00000"));
                            streamWriter.Write(",");
                        }
                        catch (Exception) { streamWriter.Write("NaN,"); }

                        // These four bytes are read now but written only after the next two
                        // values, so in the row they appear after the two values read next.
                        byte[] lVersionBytes = new byte[sizeof(float)];
                        try { fs.Read(lVersionBytes, 0, sizeof(float)); } //consume raw battery voltage 
                        catch (Exception) { streamWriter.Write("NaN,"); }
                        float lMimefenStudioMajorVersion = 0;
                        float lMimefenStudioMinorVersion = 0;
                        
                        //RTMS Studio Software Version
                        try
                        { 
                            byte[] lStudioMinorVersion = new byte[sizeof(float)];
                            fs.Read(lStudioMinorVersion, 0, sizeof(float));
                            lMimefenStudioMinorVersion = BitConverter.ToSingle(lStudioMinorVersion, 0);
                            streamWriter.Write(lMimefenStudioMinorVersion.ToString("0.00000"));
                            streamWriter.Write(",");
                        } catch (Exception) { streamWriter.Write("NaN,"); }

                        try
                        {
                            byte[] lStudioMajorVersion = new byte[sizeof(float)];
                            fs.Read(lStudioMajorVersion, 0, sizeof(float));
                            lMimefenStudioMajorVersion = BitConverter.ToSingle(lStudioMajorVersion, 0);
                            streamWriter.Write(lMimefenStudioMajorVersion.ToString("0.00000"));
                            streamWriter.Write(",");
                        } catch (Exception) { streamWriter.Write("NaN,"); }

                        try
                        {
                            streamWriter.Write(BitConverter.ToSingle(lVersionBytes, 0).ToString("0.00000"));
                            streamWriter.Write(",");
                        } catch (Exception) { streamWriter.Write("NaN,"); }

                        try
                        {
                            byte[] lStudioRevision = new byte[sizeof(float)];
                            fs.Read(lStudioRevision, 0, sizeof(float));
                            float lMimefenStudioRevision = BitConverter.ToSingle(lStudioRevision, 0);
                            streamWriter.Write(lMimefenStudioRevision.ToString("0.00000"));
                            streamWriter.Write(",");
                        } catch (Exception) { streamWriter.Write("NaN,"); }

                        //Saturation Level
                        try
                        {
                            byte[] lSatLevelBytes = new byte[sizeof(UInt16)];
                            fs.Read(lSatLevelBytes, 0, sizeof(UInt16));
                            UInt16 lSaturationLevel = BitConverter.ToUInt16(lSatLevelBytes, 0);
                            // A stored zero is written as 1; any other value is written unchanged
                            // as an integer.
                            if (lSaturationLevel == 0) { lSaturationLevel = 1; }
                            streamWriter.Write(lSaturationLevel.ToString("0"));
                            streamWriter.Write(",");
                        } catch (Exception) { streamWriter.Write("NaN,"); }

                        // This buffer is reused for the six floats that follow, each written with
                        // five decimals in the current culture.
                        byte[] lBoardTemperature = new byte[sizeof(float)];
                        float lTemperatureNative = 0;
                        try
                        {
                            fs.Read(lBoardTemperature, 0, sizeof(float));
                            lTemperatureNative = BitConverter.ToSingle(lBoardTemperature, 0);
                            streamWriter.Write(lTemperatureNative.ToString("0.00000"));
                            streamWriter.Write(",");
                        } catch (Exception) { streamWriter.Write("NaN,"); }

                        try //Raw board temperature
                        {
                            fs.Read(lBoardTemperature, 0, sizeof(float));
                            lTemperatureNative = BitConverter.ToSingle(lBoardTemperature, 0);
                            streamWriter.Write(lTemperatureNative.ToString("0.00000"));
                            streamWriter.Write(",");
                        } catch (Exception) { streamWriter.Write("NaN,"); }
                    
                        try //Lamp on shutter open voltage
                        {
                            fs.Read(lBoardTemperature, 0, sizeof(float));
                            lTemperatureNative = BitConverter.ToSingle(lBoardTemperature, 0);
                            streamWriter.Write(lTemperatureNative.ToString("0.00000"));
                            streamWriter.Write(",");
                        } catch (Exception)  { streamWriter.Write("NaN,"); }

                        try //Lamp on shutter closed voltage
                        {
                            fs.Read(lBoardTemperature, 0, sizeof(float));
                            lTemperatureNative = BitConverter.ToSingle(lBoardTemperature, 0);
                            streamWriter.Write(lTemperatureNative.ToString("0.00000"));
                            streamWriter.Write(",");
                        } catch (Exception) { streamWriter.Write("NaN,"); }

                        try //Lamp off shutter open voltage
                        {
                            fs.Read(lBoardTemperature, 0, sizeof(float));
                            lTemperatureNative = BitConverter.ToSingle(lBoardTemperature, 0);
                            streamWriter.Write(lTemperatureNative.ToString("0.00000"));
                            streamWriter.Write(",");
                        } catch (Exception) { streamWriter.Write("NaN,"); }

                        try //Lamp off shutter closed voltage
                        {
                            fs.Read(lBoardTemperature, 0, sizeof(float));
                            lTemperatureNative = BitConverter.ToSingle(lBoardTemperature, 0);
                            streamWriter.Write(lTemperatureNative.ToString("0.00000"));
                            streamWriter.Write(",");
                        } catch (Exception) { streamWriter.Write("NaN,"); }
                    
                        try //Spectrometer saturation level
                        {
                            byte[] lSpectrometerSaturationBytes = new byte[sizeof(float)];
                            fs.Read(lSpectrometerSaturationBytes, 0, sizeof(float));
                            float lSpectrometerSaturation = BitConverter.ToSingle(lSpectrometerSaturationBytes, 0);
                            streamWriter.Write(lSpectrometerSaturation.ToString("0.00000"));
                            streamWriter.Write(",");
                        } catch (Exception) { streamWriter.Write("NaN,"); }

                        //Lamp Stability Byte
                        try
                        {
                            // A zero byte writes "Error"; any other result, including -1 at end of
                            // stream, writes "OK".
                            int lStable = fs.ReadByte();
                            streamWriter.Write(lStable == 0 ? "Error" : "OK");

                            streamWriter.Write(",");
                        }
                        catch (Exception) { streamWriter.Write("NaN,"); }
                    }
                    // Ends the metadata row. For -1 it comes after the trailing comma of the
                    // stability cell.
                    streamWriter.Write("\r\n");
                }
                else
                {
                    //Read through the raw and prediction data types, then read the desired spectra
                    byte[] lSpectra = new byte[sizeof(float)];

                    // ID 9 skips the five raw blocks and one interpolated array, and ID 8 skips
                    // two. These offsets follow LoadMeasurement's order: absorbance, second
                    // derivative, first derivative.
                    if (aSpectraToSave == (int)ScanTypes.Interpolated2ndDerivativeAbsorbanceSpectra)
                    {
                        //Skip through the raw data
                        fs.Seek(SPECTROMETER_PIXEL_COUNT * sizeof(float) * 5, SeekOrigin.Current);
                        //Skip the interpolated spectra
                        fs.Seek(sizeof(float) * interpolatedWavelengths.Length, SeekOrigin.Current);
                    }
                    else if (aSpectraToSave == (int)ScanTypes.Interpolated1stDerivativeAbsorbanceSpectra)
                    {
                        //Skip through the raw data
                        fs.Seek(SPECTROMETER_PIXEL_COUNT * sizeof(float) * 5, SeekOrigin.Current);
                        //Skip the interpolated spectra
                        fs.Seek(sizeof(float) * interpolatedWavelengths.Length * 2, SeekOrigin.Current);
                    }
                    else
                    {
                        //Move the file offset past all of the scans
                        fs.Seek(sizeof(float) * SPECTROMETER_PIXEL_COUNT * aSpectraToSave, SeekOrigin.Current);
                    }

                    // Any other ID skips that many 1024-byte blocks, so ID 3 skips 3072 bytes and
                    // reads the fourth block. IDs 5 and up read as many floats as the static grid
                    // holds instead of 256.
                    int lElements = SPECTROMETER_PIXEL_COUNT;
                    if (aSpectraToSave >= 5)
                    {
                        lElements = interpolatedWavelengths.Length;
                    }

                    float[] lSpectraData = new float[lElements];
                    for (int i = 0; i < lElements; i++)
                    {
                        fs.Read(lSpectra, 0, sizeof(float));
                        lSpectraData[i] = BitConverter.ToSingle(lSpectra, 0);
                    }

                    if (aSpectraToSave >= 5)
                    {
                        // These are the statics loaded from the first exported file, so every row
                        // of one export repeats the same six coefficients.
                        streamWriter.Write(C0.ToString("F8") + ",");
                        streamWriter.Write(C1.ToString("F8") + ",");
                        streamWriter.Write(C2.ToString("F8") + ",");
                        streamWriter.Write(C3.ToString("F8") + ",");
                        streamWriter.Write(C4.ToString("F8") + ",");
                        streamWriter.Write(C5.ToString("F8") + ",");

                        // Same padding counts as the header. A grid from 400 to 1000 gives 38
                        // zeros before the values and 65 after, matching the labels written by
                        // Export.
                        int lLowerLength = (interpolatedWavelengths[0] - 285) / 3;
                        int lUpperLength = (1200 - interpolatedWavelengths[interpolatedWavelengths.Length - 1]) / 3;

                        for (int i = 0; i < lLowerLength; i++)
                        {
                            streamWriter.Write("0,");
                        }

                        for (int i = 0; i < lSpectraData.Length; i++)
                        {
                            streamWriter.Write(lSpectraData[i].ToString());
                            streamWriter.Write(",");
                        }

                        for (int i = 1; i <= lUpperLength - 1; i++)
                        {
                            streamWriter.Write("0,");
                        }

                        streamWriter.Write("\r\n");
                    }
                    else
                    {
                        // Raw rows end without a trailing comma, matching the raw header built
                        // from the pixel wavelength table.
                        for (int i = 0; i < lSpectraData.Length; i++)
                        {
                            streamWriter.Write(lSpectraData[i].ToString());
                            if (i != lSpectraData.Length - 1)
                            {
                                streamWriter.Write(",");
                            }
                            else
                            {
                                streamWriter.Write("\r\n");
                            }
                        }
                    }

                }
            }

            fs.Flush();
            fs.Close();
        }
    }
}
