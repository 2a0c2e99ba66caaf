/*
 * Checks the measurement-file loaders and the CSV exporters of the device data library against
 * files that the MeasurementFile helper writes into a temporary folder. Each test writes one or
 * more measurement or training-set files and passes their paths, or a ListView listing them, to a
 * loader or an export routine. It then reads the output back line by line and compares fields by
 * position. The expected numbers follow from the values the helper writes, so changing the
 * helper's defaults changes these asserts. The last test checks the array-to-text converter under
 * the current culture and under de-DE.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DeviceDataLibrary;
using Xunit;

namespace Tests
{
    public class DeviceDataLibraryTests
    {
        /// <summary>
        /// xUnit creates a new class instance for each test, so this is evaluated once per test,
        /// and every file that test writes and reads goes under the folder it returns.
        /// </summary>
        private readonly string folder = MeasurementFile.TempFolder();

        /// <summary>
        /// Returns the CSV one entry per line: lines[0] is the header row and each later entry is
        /// one data row.
        /// </summary>
        private string[] ReadCsv(string aPath)
        {
            return File.ReadAllLines(aPath);
        }

        /// <summary>
        /// Builds the file list that the export routines read. Each string array becomes one row
        /// whose first column is the path and third the file kind, and aSelect marks either every
        /// row selected or none.
        /// </summary>
        private ListView FilesList(bool aSelect, params string[][] aItems)
        {
            ListView list = new ListView();
            list.CreateControl();
            foreach (string[] item in aItems)
            {
                // Add returns the item it inserted, so Selected is set on the row just added.
                list.Items.Add(new ListViewItem(item)).Selected = aSelect;
            }
            return list;
        }

        [Fact]
        public void LoadMeasurement_ReadsEveryBlockOfAVersion9File()
        {
            // Write returns the path it wrote, and every later call in this test uses that path.
            string path = new MeasurementFile().Write(Path.Combine(folder, "a.f750dat"));

            // The helper's default file is detected as format version 9, the layout whose blocks
            // the asserts below read one by one.
            Assert.Equal(9, MeasurementDataUtils.DetectVersion(path));
            Measurement m = MeasurementDataUtils.LoadMeasurement(path);

            Assert.Equal("a.f750dat", m.Filename);
            Assert.Equal(new DateTime(2020, 5, 6, 7, 8, 9), m.CreatedDateTime);
            Assert.Equal("Apple", m.ModelName);
            // The third argument is the number of decimal places compared, so rounding in the
            // stored float values does not fail the check.
            Assert.Equal(123.4f, m.ShutterOpenIntegrationTime, 3);
            Assert.Equal(56.7f, m.ShutterClosedIntegrationTime, 3);
            Assert.Equal(285, m.FirstWavelength);
            Assert.Equal(1010f, m.LampOnShutterClosedSpectra[10]);
            Assert.Equal(1013f, m.LampOffShutterOpenSpectra[10]);
            Assert.Equal(0.25f, m.ReflectanceSpectra[0]);
            Assert.Equal(0.51f, m.AbsorbanceSpectra[10], 5);
            Assert.Equal(1.02f, m.SecondDerivativeSpectra[10], 5);
            Assert.Equal(1.53f, m.FirstDerivativeSpectra[10], 5);
            Assert.Equal(7f, m.LinearHuntShutterOpenPixelR2s[0]);
            Assert.Equal(new[] { "Brix" }, m.ModelPredictionNames);
            Assert.Equal(12.5f, m.ModelPredictionValues[0]);
            Assert.Equal(new[] { 900f, 903f }, m.ModelWavelengths[0]);
            Assert.Equal(new[] { 1.5f, -2.5f }, m.ModelRegressionCoefficients[0]);
            Assert.Equal(4.25f, m.ModelIntercepts[0]);
            Assert.Equal(7, m.LotNumber);
            Assert.Equal(3, m.SampleNumber);
            Assert.Equal("45.5000000", m.GPSLatitude);
            Assert.Equal(3600, m.LampAge);
            Assert.Equal(3.9f, m.BatteryLevelRaw);
            Assert.Equal(47f, m.LampVoltageSNR);
            Assert.Equal("1.2.3", m.SoftwareVersion);
            // Hunt times and max counts come back as text with a trailing comma after the single
            // entry.
            Assert.Equal("25,", m.ShutterOpenAutomaticIntegrationHuntIntTimes);
            Assert.Equal("4000,", m.ShutterClosedAutomaticIntegrationHuntMaxCounts);
            Assert.Equal(new[] { "Ratio" }, m.ModelMacroNames);
            Assert.Equal(new[] { "0.75" }, m.ModelMacroValues);
            Assert.Equal(335f, m.NativeWavelengths[10]);

            byte[] bytes = File.ReadAllBytes(path);
            // Dropping the last 14 bytes leaves the file without its macro names and values;
            // loading must still succeed and report no macro names.
            File.WriteAllBytes(path, bytes.Take(bytes.Length - 14).ToArray());
            Assert.Empty(MeasurementDataUtils.LoadMeasurement(path).ModelMacroNames);

            // LoadMeasurements keeps one slot per input path, in order, and puts null where a file
            // cannot be read, here the path that was never written.
            var all = MeasurementDataUtils.LoadMeasurements(new[] { path, Path.Combine(folder, "missing.f750dat") });
            Assert.Equal(2, all.Count);
            Assert.Null(all[1]);
        }

        [Fact]
        public void LoadMeasurement_Version3StoresAbsorbanceAndOldTemperatures()
        {
            // Version 3 is an older layout: the asserts show integration time, reflectance,
            // prediction fits, board temperatures and saturation read from it, while model
            // wavelengths and hunt R² values come back empty or zero.
            string path = new MeasurementFile { Version = 3 }.Write(Path.Combine(folder, "old.f750dat"));

            Measurement m = MeasurementDataUtils.LoadMeasurement(path);

            Assert.Equal(1234f, m.ShutterOpenIntegrationTime);
            Assert.Equal(0.25f, m.ReflectanceSpectra[5], 4);
            Assert.Equal(0.9f, m.ModelPredictionFits[0]);
            // For this version the model wavelengths may be null or empty, and the null-coalesce
            // accepts either.
            Assert.Empty(m.ModelWavelengths[0] ?? new float[0]);
            Assert.Equal(21.5f, m.TemperatureRaw);
            Assert.Equal(22.5f, m.TemperatureCalculated);
            Assert.Equal(34f, m.SaturationLevel);
            Assert.Equal(0f, m.LinearHuntShutterOpenPixelR2s[0]);
        }

        [Fact]
        public void Export_WritesSpectraDetailAndSummaryRowsForVersion3Files()
        {
            // Both files start at 291 nm with four wavelengths; the second has no predictions, so
            // the detail export must write N/A where its prediction fields would be.
            string a = new MeasurementFile { Version = 3, FirstWavelength = 291, NumberOfWavelengths = 4 }.Write(Path.Combine(folder, "a.f750dat"));
            string b = new MeasurementFile { Version = 3, FirstWavelength = 291, NumberOfWavelengths = 4, PredictionNames = new string[0], PredictionValues = new float[0] }.Write(Path.Combine(folder, "b.f750dat"));

            string spectra = Path.Combine(folder, "spectra.csv");
            MeasurementDataUtils.Export(spectra, (int)MeasurementDataUtils.ScanTypes.Interpolated2ndDerivativeAbsorbanceSpectra, new[] { a, b });
            string[] lines = ReadCsv(spectra);
            // One header line plus one row for each of the two input files.
            Assert.Equal(3, lines.Length);
            Assert.StartsWith("Interpolated1stDerivativeAbsorbanceSpectra,Timestamp,Model,Shutter Open Integration Time,Shutter Closed Integration Time,C0,C1,C2,C3,C4,C5,285,288,291,294,297,300,303,", lines[0]);
            string[] row = lines[1].Split(',');
            Assert.Equal(a, row[0]);
            Assert.Equal("Apple", row[2]);
            Assert.Equal("1234", row[3]);
            // Column 5 holds C0, written with eight decimals.
            Assert.Equal("300.00000000", row[5]);
            // From column 11 the values lie on a 3 nm grid starting at 285 nm. The grid points 285
            // and 288 fall below the files' first wavelength of 291 and are written as 0.
            Assert.Equal(new[] { "0", "0", "1", "1.002", "1.004", "1.006" }, row.Skip(11).Take(6).ToArray());

            string detail = Path.Combine(folder, "detail.csv");
            // A scan type of -1 selects the detail export, which adds prediction, lot, sample,
            // location and board temperature columns.
            MeasurementDataUtils.Export(detail, -1, new[] { a, b });
            lines = ReadCsv(detail);
            Assert.Contains("Raw Board Temperature,Calculated Board Temperature,", lines[0]);
            row = lines[1].Split(',');
            // Fields 5 to 13 are the first prediction's name, value and fit, then N/A for the
            // three fields of the absent second prediction, then lot, sample and latitude.
            Assert.Equal(new[] { "Brix", "12.5", "0.9", "N/A", "N/A", "N/A", "7", "3", "45.5000000" }, row.Skip(5).Take(9).ToArray());
            Assert.Equal("OK", row[row.Length - 2]);
            // The file without predictions gets N/A where a prediction name would be.
            Assert.Equal("N/A", lines[2].Split(',')[5]);

            string summary = Path.Combine(folder, "summary.csv");
            // The target is prefilled with 100 lines. The two-line result then shows that the
            // export replaces the file instead of appending to it or leaving old lines behind.
            File.WriteAllLines(summary, Enumerable.Repeat("stale", 100));
            // A scan type of -2 selects the summary export.
            MeasurementDataUtils.Export(summary, -2, new[] { a });
            lines = ReadCsv(summary);
            Assert.Equal(2, lines.Length);
            Assert.Equal("Filename,Timestamp,Model,Name 1,Value 1,Model Fit 1,Name 2,Value 2,Model Fit 2,Lot,Sample,Latitude,Longitude", lines[0]);
            // The empty last field comes from a comma written after the longitude.
            Assert.Equal(new[] { "Apple", "Brix", "12.5", "0.9", "N/A", "N/A", "N/A", "7", "3", "45.5000000", "-122.2500000", "" }, lines[1].Split(',').Skip(2).ToArray());

            // Unlike LoadMeasurements, which puts null for a missing file, the summary export
            // throws FileNotFoundException for a missing input path.
            Assert.Throws<FileNotFoundException>(() => MeasurementDataUtils.Export(summary, -2, new[] { a, Path.Combine(folder, "missing.f750dat") }));
        }

        [Fact]
        public void GetMeasurements_ReadsOneMeasurementOrEveryTrainingSetRecord()
        {
            string single = new MeasurementFile().Write(Path.Combine(folder, "m.f750dat"));
            // With true the path is read as one measurement and yields a single record.
            Assert.Single(ExportDataUtils.getMeasurements(single, true));

            // The factory is called with indices 0 to 5, three records for each of the two
            // specimens, as the lot numbers asserted below show.
            string set = MeasurementFile.WriteTrainingSet(Path.Combine(folder, "t.f750ts"), 2,
                i => new MeasurementFile { ModelName = "Training Set", Lot = (ushort)i });
            var records = ExportDataUtils.getMeasurements(set, false);

            // Within each specimen the three records carry temperatures 1, 2 and 0, in file order.
            Assert.Equal(new[] { 1, 1, 1, 2, 2, 2 }, records.Select(r => r.TrainingSetSpecimenNumber));
            Assert.Equal(new[] { 1, 2, 0, 1, 2, 0 }, records.Select(r => r.TrainingSetTemp));
            Assert.Equal(new[] { 0, 1, 2, 3, 4, 5 }, records.Select(r => r.LotNumber));
            // Records read from a training set carry the set's file name without its folder.
            Assert.Equal("t.f750ts", records[5].Filename);
        }

        [Fact]
        public void ExportData_WritesMeasurementsAndDetailsOfSelectedFiles()
        {
            string path = new MeasurementFile().Write(Path.Combine(folder, "m.f750dat"));
            string set = MeasurementFile.WriteTrainingSet(Path.Combine(folder, "t.f750ts"), 1, i => new MeasurementFile { ModelName = "Training Set" });
            string none = new MeasurementFile { PredictionNames = new string[0], PredictionValues = new float[0] }.Write(Path.Combine(folder, "n.f750dat"));
            // Every row is selected and the third column names the file kind; the middle column is
            // left empty.
            ListView list = FilesList(true, new[] { path, "", "Measurement" }, new[] { set, "", "Training Set" }, new[] { none, "", "Measurement" });

            Assert.True(ExportDataUtils.ExportData(ExportDataUtils.ExportType.Measurements, true, "m.csv", folder, null, list, false));
            string[] lines = ReadCsv(Path.Combine(folder, "m.csv"));
            Assert.Equal("Filename, Created Date & Time, Model, Prediction 0 Name, Prediction 0 Value, GPS Fix Quality, Latitude, Longitude", lines[0]);
            // Six lines: the header, one row for m.f750dat, three for the training set's single
            // specimen, and one for the file without predictions.
            Assert.Equal(6, lines.Length);
            // The timestamp is joined with + just as the export formats it, so the expected text
            // follows the current culture.
            Assert.StartsWith("m.f750dat," + new DateTime(2020, 5, 6, 7, 8, 9) + ",Apple, Brix,12.5,1.0000000, 45.5000000, -122.2500000,", lines[1]);
            // Training-set rows put the specimen and temperature before the prediction name;
            // lines[3] is specimen 1's second record, at temperature 2.
            Assert.Contains(",Specimen #1 Temp: 2, Brix,", lines[3]);
            // A file with no predictions gets N/A for the prediction name and value.
            Assert.Contains(",Apple, N/A,N/A,1.0000000, 45.5000000,", lines[5]);

            // With no row selected the export still succeeds and writes only the header line.
            Assert.True(ExportDataUtils.ExportData(ExportDataUtils.ExportType.Measurements, true, "empty.csv", folder, null, FilesList(false, new[] { path, "", "Measurement" }), false));
            Assert.Single(ReadCsv(Path.Combine(folder, "empty.csv")));

            string details = Path.Combine(folder, "d.csv");
            // ExportDataEx takes the full output path and a null folder, whereas ExportData takes
            // the file name and the folder separately.
            ExportDataUtils.ExportDataEx(ExportDataUtils.ExportType.MeasurementsAndDetails, true, details, null, null, list, true, false, 0, false);
            lines = ReadCsv(details);
            Assert.Contains("Prediction 0 PredictionValueScores, GPS Fix Quality", lines[0]);
            Assert.EndsWith("Spectrometer Saturation Counts, Lamp Stability, Lamp Age, C0, C1, C2, C3, C4, C5", lines[0]);
            Assert.Contains(", 2, 1.2.3, 9, 8, 123.4, 56.7, 3.9, 88.5%, 5.1, 5, ", lines[1]);
            Assert.EndsWith("Passed, 3600, 300, 3.5, 0, 0, 0, 0, 0.75, ", lines[1]);
            // The row of the file without predictions has N/A in eight fields before the GPS fix
            // quality, one for each per-prediction column of the detail layout.
            Assert.Contains(",Apple, " + string.Concat(Enumerable.Repeat("N/A,", 8)) + "1.0000000, ", lines[lines.Length - 1]);
        }

        [Fact]
        public void ExportDataEx_WritesAbsorbanceAndDerivativesOnTheThreeNanometreGrid()
        {
            string path = new MeasurementFile { FirstWavelength = 291, NumberOfWavelengths = 3 }.Write(Path.Combine(folder, "m.f750dat"));
            ListView list = FilesList(false, new[] { path, "", "Measurement" });

            foreach (var type in new[] { ExportDataUtils.ExportType.AbsorbanceSpectra, ExportDataUtils.ExportType.FirstDerivativeAbsorbanceSpectra, ExportDataUtils.ExportType.SecondDerivativeAbsorbanceSpectra })
            {
                string output = Path.Combine(folder, type + ".csv");
                ExportDataUtils.ExportDataEx(type, true, output, null, null, list, true, false, 0, false);
                string[] lines = ReadCsv(output);
                string[] caption = lines[0].Split(',');
                Assert.Equal("285", caption[4]);
                Assert.Equal(" 1200", caption[caption.Length - 2]);
                string[] row = lines[1].Split(',');
                // Four leading fields, then 306 grid values from 285 to 1200 nm in 3 nm steps
                // ((1200 − 285) / 3 + 1), then one empty field after the trailing comma.
                Assert.Equal(4 + 306 + 1, row.Length);
                // As in the version 9 read test, the first and second derivative values are three
                // and two times the absorbance, so 0.501 times this factor serves all three
                // exports.
                float factor = type == ExportDataUtils.ExportType.AbsorbanceSpectra ? 1 : type == ExportDataUtils.ExportType.SecondDerivativeAbsorbanceSpectra ? 2 : 3;
                // Index 4 is the 285 nm grid point and index 9 the 300 nm point, both outside the
                // file's data and written as 0; index 7, at 294 nm, lies inside the data.
                Assert.Equal("0", row[4].Trim());
                Assert.Equal(0.501f * factor, float.Parse(row[7]), 5);
                Assert.Equal("0", row[9].Trim());
            }
        }

        [Fact]
        public void ExportDataEx_CustomBinSizeWritesTheChosenSpectrumOfTheInterpolatedAbsorbance()
        {
            // Pixel i lies at 285 + 3.5 i nm and holds absorbance 0.0001 i², so a 7 nm bin k is
            // pixel 2k with absorbance 0.0004 k², whose derivatives per bin are 0.0008 k and 0.0008.
            string path = new MeasurementFile { C0 = 285, Reflectance = i => (float)Math.Pow(10, -0.0001 * i * i) }.Write(Path.Combine(folder, "m.f750dat"));
            string output = Path.Combine(folder, "bins.csv");

            foreach (var type in new[] { ExportDataUtils.ExportType.AbsorbanceSpectra, ExportDataUtils.ExportType.FirstDerivativeAbsorbanceSpectra, ExportDataUtils.ExportType.SecondDerivativeAbsorbanceSpectra })
            {
                // The true and 7 ask for custom 7 nm bins, which the header check below bears out
                // with 285, 292 and so on.
                ExportDataUtils.ExportDataEx(type, true, output, null, null, FilesList(false, new[] { path, "", "Measurement" }), true, true, 7, false);

                string[] lines = ReadCsv(output);
                // Column 5 is bin 1; bins start at the file's C0 of 285 and step 7 nm, so bin 1 is
                // 292.
                Assert.Equal(" 292", lines[0].Split(',')[5]);
                float[] values = lines[1].Split(',').Skip(4).Take(400).Select(float.Parse).ToArray();
                // At bin 1 only the absorbance export is nonzero (0.0004 · 1²); both derivative
                // exports hold 0 there, which is why the loop below starts at bin 2.
                Assert.Equal(type == ExportDataUtils.ExportType.AbsorbanceSpectra ? 0.0004f : 0f, values[1], 4);
                // For example, at k = 10 the bin is pixel 20, with absorbance 0.0001 · 400 = 0.04
                // = 0.0004 · 10², first derivative 0.008 and second 0.0008.
                for (int k = 2; k <= 125; k++)
                    Assert.Equal(type == ExportDataUtils.ExportType.AbsorbanceSpectra ? 0.0004 * k * k : type == ExportDataUtils.ExportType.FirstDerivativeAbsorbanceSpectra ? 0.0008 * k : 0.0008, values[k], 4);
                // Bin 399 lies at 285 + 7 · 399 = 3078 nm, far past the data, and is written as 0.
                Assert.Equal(0f, values[399]);
            }
        }

        [Fact]
        public void ExportDataEx_WritesRawSpectraNativeInterpolatedAndDiagnostic()
        {
            string path = new MeasurementFile().Write(Path.Combine(folder, "m.f750dat"));
            ListView list = FilesList(false, new[] { path, "", "Measurement" });

            string native = Path.Combine(folder, "native.csv");
            // With the final flag false, raw spectra are written at the native pixel wavelengths,
            // here 300 and 303.5 nm for the first two pixels.
            ExportDataUtils.ExportDataEx(ExportDataUtils.ExportType.LampOnShutterOpenSpectra, true, native, null, null, list, true, false, 0, false);
            string[] lines = ReadCsv(native);
            Assert.Equal(new[] { "300", " 303.5" }, lines[0].Split(',').Take(2).ToArray());
            Assert.Equal(new[] { "1001", " 1002" }, lines[1].Split(',').Take(2).ToArray());

            string interpolated = Path.Combine(folder, "interpolated.csv");
            // With the final flag true, the spectrum is interpolated onto the 3 nm grid from 285
            // nm, and the integration time comes first.
            ExportDataUtils.ExportDataEx(ExportDataUtils.ExportType.LampOnShutterClosedSpectra, true, interpolated, null, null, list, true, false, 0, true);
            lines = ReadCsv(interpolated);
            Assert.Equal(new[] { "Integration Time", "285", " 288" }, lines[0].Split(',').Take(3).ToArray());
            float[] row = lines[1].Split(',').Skip(1).Take(306).Select(float.Parse).ToArray();
            Assert.Equal(56.7f, float.Parse(lines[1].Split(',')[0]), 3);
            // Index 4 (297 nm) lies before the first pixel at 300 nm and is 0. The 300 nm point is
            // that pixel, 1000. At 303 nm the point is 3/3.5 of the way to the next pixel, giving
            // 1000 + 3/3.5. Index 302 (1191 nm) gives 1000 + 891/3.5, and 1194 nm lies past the
            // data.
            Assert.Equal(0f, row[4]);
            Assert.Equal(1000f, row[5], 3);
            Assert.Equal(1000f + 3f / 3.5f, row[6], 3);
            Assert.Equal(1000f + 891f / 3.5f, row[302], 3);
            Assert.Equal(0f, row[303]);

            ExportDataUtils.ExportDataEx(ExportDataUtils.ExportType.ReflectanceSpectra, true, interpolated, null, null, list, true, false, 0, true);
            // Reflectance writes both integration times, open over closed, in the first field; the
            // grid points 285 to 297 nm are 0, and 0.25 first appears at 300 nm.
            Assert.Equal(new[] { "123.4/56.7", " 0", " 0", " 0", " 0", " 0", " 0.25" }, ReadCsv(interpolated)[1].Split(',').Take(7).ToArray());
            ExportDataUtils.ExportDataEx(ExportDataUtils.ExportType.NormalizedShutterOpenSpectra, true, interpolated, null, null, list, true, false, 0, true);
            Assert.Equal(307, ReadCsv(interpolated)[1].Split(',').Length - 1);

            string raw = Path.Combine(folder, "scan.raw");
            // The raw diagnostic file is 256 floats in BitConverter's byte order, pixel i holding
            // i × 0.5, so its row reads 0, 0.5, 1 and so on.
            File.WriteAllBytes(raw, Enumerable.Range(0, 256).SelectMany(i => BitConverter.GetBytes(i * 0.5f)).ToArray());
            string diagnostic = Path.Combine(folder, "diagnostic.csv");
            // This export reads the raw file named by the list row's path, not a measurement file.
            ExportDataUtils.ExportDataEx(ExportDataUtils.ExportType.RawDiagnosticData, true, diagnostic, null, null, FilesList(false, new[] { raw, "", "Raw" }), true, false, 0, false);
            lines = ReadCsv(diagnostic);
            Assert.StartsWith("Filename, Pixel 0, Pixel 1,", lines[0]);
            Assert.StartsWith(raw + ", 0, 0.5, 1, ", lines[1]);
        }

        [Fact]
        public void CsvConverter_ShowsArraysAsCommaSeparatedText()
        {
            CsvConverter converter = new CsvConverter();

            // Integer, string and float arrays are each joined with commas.
            Assert.Equal("1,2,3", converter.ConvertTo(null, null, new[] { 1, 2, 3 }, typeof(string)));
            Assert.Equal("a,b", converter.ConvertTo(null, null, new[] { "a", "b" }, typeof(string)));
            Assert.Equal("1.5,2", converter.ConvertTo(null, null, new[] { 1.5f, 2f }, typeof(string)));
            // A jagged float array puts each inner array on its own line, separated by \n.
            Assert.Equal("1,2\n3", converter.ConvertTo(null, null, new[] { new[] { 1f, 2f }, new[] { 3f } }, typeof(string)));
            // A double array is not one of the handled types and gives null.
            Assert.Null(converter.ConvertTo(null, null, new[] { 1.0 }, typeof(string)));

            var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            // de-DE uses a comma as decimal separator; the converter still writes a point, so the
            // comma only ever separates values.
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            try
            {
                Assert.Equal("1.5,2\n0.25", converter.ConvertTo(null, null, new[] { new[] { 1.5f, 2f }, new[] { 0.25f } }, typeof(string)));
            }
            finally
            {
                // The culture is restored so later code on this thread formats and parses as
                // before.
                System.Threading.Thread.CurrentThread.CurrentCulture = culture;
            }
        }
    }
}
