/*
 * Builds one CSV file from the files listed in a WinForms ListView, in a layout chosen by
 * ExportType. ExportData forwards to ExportDataEx, which picks the output path and writes a
 * header. It then passes over the items twice: first to find the largest prediction count, which
 * sizes the prediction columns, then to load each file again and write its rows. Files whose
 * extension contains "raw" are read as plain float pixel values and are exported only for
 * RawDiagnosticData. Other files are loaded through getMeasurements, which returns either one
 * measurement or a numbered training set read from fixed-size blocks. Within one export, the
 * wavelength caption row is written once and shared by all later rows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;


namespace DeviceDataLibrary
{
    /// <summary>
    /// Holds only static members and no state, so each export call is independent of earlier ones.
    /// </summary>
    public class ExportDataUtils
    {
        /// <summary>
        /// Selects the export layout. The first two values give one row per measurement with
        /// prediction columns, and the detailed one adds instrument columns. The next seven give
        /// wavelength-indexed spectra rows. The three absorbance values give binned absorbance or
        /// its derivatives. RawDiagnosticData writes only the files whose extension contains "raw",
        /// and measurements from other files produce no row for it.
        /// </summary>
        public enum ExportType
        {
            Measurements,
            MeasurementsAndDetails,
            LampOnShutterClosedSpectra,
            LampOnShutterOpenSpectra,
            LampOffShutterClosedSpectra,
            LampOffShutterOpenSpectra,
            NormalizedShutterClosedSpectra,
            NormalizedShutterOpenSpectra,
            ReflectanceSpectra,
            AbsorbanceSpectra,
            FirstDerivativeAbsorbanceSpectra,
            SecondDerivativeAbsorbanceSpectra,
            RawDiagnosticData
        }

        /// <summary>
        /// Exports only the selected list items, with no custom bin size. Its result is that of
        /// ExportDataEx, so it is false only when the save dialog is cancelled.
        /// </summary>
        public static bool ExportData(ExportType aType, bool aSuppressUI, string aOutputFilename, string aDefaultOutputFolder, SaveFileDialog aDialog, ListView aFilesListView, bool aInterpolateRaw)
        {
            return ExportDataEx(aType, aSuppressUI, aOutputFilename, aDefaultOutputFolder, aDialog, aFilesListView, false, false, 0, aInterpolateRaw);
        }

        /// <summary>
        /// Writes one CSV for the list items. With aSuppressUI set, no dialog or message box is
        /// shown for choosing the file or offering to open it, but per-file load errors still raise
        /// a message box. Returns false only when the user cancels the save dialog.
        /// </summary>
        public static bool ExportDataEx(ExportType aType, bool aSuppressUI, string aOutputFilename, string aDefaultOutputFolder, SaveFileDialog aDialog, ListView aFilesListView, bool aIncludeAllItems, bool aUseCustomBinSize, int aCustomBinSize, bool aInterpolateRaw)
        {
            // Only the dialog branch below can set this flag, so the outer check always passes on
            // entry.
            bool cancelled = false;
            if (!cancelled)
            {
                //Get the output filename if needed
                string outputFilename = "";
                // Without UI the path comes straight from the arguments, and a null folder leaves
                // aOutputFilename to be used as given, relative or absolute.
                if (aSuppressUI)
                {
                    if (aDefaultOutputFolder == null)
                    {
                        outputFilename = aOutputFilename;
                    }
                    else
                    {
                        outputFilename = Path.Combine(aDefaultOutputFolder, aOutputFilename);
                    }
                }
                else
                {
                    // Sets the folder the dialog opens in, which is the same folder the suppressed
                    // path would use.
                    aDialog.InitialDirectory = aDefaultOutputFolder;
                    // The suggested name is the current time to the millisecond, then the type
                    // name, for example ending in "_AbsorbanceSpectra.csv", so repeated exports of
                    // one type do not suggest the same name.
                    aDialog.FileName = DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss_fff") + "_" + aType.ToString() + ".csv";
                    // Any result but OK counts as a cancel: no file is created and the method
                    // returns false.
                    if (aDialog.ShowDialog() != DialogResult.OK)
                    {
                        cancelled = true;
                    }
                    else
                    {
                        outputFilename = aDialog.FileName;
                    }
                }

                if (!cancelled)
                {
                    //Open the output file
                    FileStream outputStream = File.Create(outputFilename);
                    // The output file is created, or truncated if it exists, before any input is
                    // read. This writer is the only one used for it and is closed at the end or
                    // just before the version exception.
                    StreamWriter outputCSV = new StreamWriter(outputStream);

                    //write the header column names
                    if (aType == ExportType.RawDiagnosticData)
                    {
                        // The raw header is "Filename, " plus one "Pixel n, " column per
                        // spectrometer pixel, so header and rows both end with a trailing comma.
                        outputCSV.Write("Filename, ");
                        for (int i = 0; i < MeasurementDataUtils.SPECTROMETER_PIXEL_COUNT; i++)
                        {
                            outputCSV.Write("Pixel " + i.ToString() + ", ");
                        }
                        // Lines end in "\r\n" explicitly throughout the file, whatever the
                        // platform.
                        outputCSV.Write("\r\n");
                    }

                    //get the list of files to be processed
                    List<ListViewItem> selectedItems = new List<ListViewItem>();
                    // aIncludeAllItems exports every item in the list. Otherwise only the selected
                    // ones are exported, and with none selected only the headers are written.
                    if (aIncludeAllItems)
                    {
                        foreach (ListViewItem item in aFilesListView.Items)
                        {
                            selectedItems.Add(item);
                        }
                    }
                    else
                    {
                        foreach (ListViewItem item in aFilesListView.SelectedItems)
                        {
                            selectedItems.Add(item);
                        }
                    }

                    //get the maximum # of predictions
                    int maxPredictions = 0;
                    // This first pass loads every non-raw file only to find the largest
                    // ModelPredictionCount. The files are loaded again in the write pass, so each
                    // is read twice.
                    foreach (ListViewItem item in selectedItems)
                    {
                        // The path is built from the item's Text and its first subitem's Text, and
                        // the write pass builds it the same way.
                        string filename = Path.Combine(item.Text, item.SubItems[0].Text);

                        // The extension is lowercased and tested with Contains, so ".RAW", ".raw"
                        // and any other extension containing those letters all count as raw files.
                        string extension = Path.GetExtension(filename).ToLower();
                        if (!extension.Contains("raw"))
                        {
                            // A third column reading exactly "Measurement" loads the file as one
                            // measurement. Any other text reads it as a multi-scan training set.
                            List<Measurement> measurements = getMeasurements(filename, item.SubItems[2].Text.Equals("Measurement"));
                            foreach (Measurement measurement in measurements)
                            {
                                // Null results are skipped here, and the write pass reports them
                                // with a message box.
                                if (measurement != null)
                                {
                                    if (measurement.ModelPredictionCount > maxPredictions)
                                        maxPredictions = measurement.ModelPredictionCount;
                                }
                            }
                        }
                    }

                    // Only the two per-measurement layouts get this header. The spectra and
                    // absorbance layouts write their own caption row later, from the first
                    // measurement.
                    if (aType == ExportType.Measurements || aType == ExportType.MeasurementsAndDetails)
                    {
                        String predictionsHeaderLine = "";
                        if (aType == ExportType.Measurements)
                        {
                            // Two columns per prediction, with a comma between groups. For
                            // example, maxPredictions 2 gives "Prediction 0 Name, Prediction 0
                            // Value,Prediction 1 Name, Prediction 1 Value". With 0 the string
                            // stays empty.
                            for (int i = 0; i < maxPredictions; i++)
                            {
                                predictionsHeaderLine += ("Prediction " + i + " Name, Prediction " + i + " Value");
                                if (i != maxPredictions - 1)
                                    predictionsHeaderLine += ",";
                            }
                        }
                        else if (aType == ExportType.MeasurementsAndDetails)
                        {
                            // Eight columns per prediction here, the same count the N/A filler in
                            // the row code uses for this type.
                            for (int i = 0; i < maxPredictions; i++)
                            {
                                predictionsHeaderLine += ("Prediction " + i + " Name, Prediction " + i + "Value, " +
                                    "Prediction " + i + " ModelFits, Prediction " + i + " SpectraModelFits, Prediction " + i + " SpectraPredictionFits, Prediction " + i + " PCScores, " + "Prediction " + i + " PCBasedEstimatedErrors, Prediction " + i + " PredictionValueScores");
                                if (i != maxPredictions - 1)
                                    predictionsHeaderLine += ",";
                            }
                        }

                        String sampleAndLotNumbersForOldFiles = "";
                        // The version of the first listed file alone chooses the column layout for
                        // the whole export. Mixing files whose versions fall on different sides of
                        // 5 or 9 gives rows that do not line up with the header.
                        // With no files the header alone is written, in the layout of version 0.
                        int fileVersion = selectedItems.Count == 0 ? 0 : MeasurementDataUtils.DetectVersion(Path.Combine(selectedItems[0].Text, selectedItems[0].SubItems[0].Text));
                        // Versions 10 to 127 are rejected, and the output file has already been
                        // created by this point, so it is closed first. Versions of 128 and above
                        // pass this check.
                        if (fileVersion>9 && fileVersion<128)
                        {
                            outputCSV.Close();
                            throw new Exception("Invalid file version!  Upgrade required.");
                        }
                        // Below version 9 the rows carry sample and lot numbers, so two header
                        // columns are added for them between the predictions and the GPS columns.
                        if (fileVersion<9)
                        {
                            sampleAndLotNumbersForOldFiles = "Sample, Lot, ";
                        }

                        // The ", " after the prediction part is written even when that part is
                        // empty, which gives the header one blank column when no file has
                        // predictions.
                        outputCSV.Write("Filename, Created Date & Time, Model, " + predictionsHeaderLine + ", " + sampleAndLotNumbersForOldFiles + "GPS Fix Quality, Latitude, Longitude");
                        if (aType == ExportType.MeasurementsAndDetails)
                        {
                            // The detailed header has two forms. Versions 0 to 4 have one
                            // temperature pair and a saturation level. Later versions have sixteen
                            // board and spectrometer temperatures and a saturation count. Both
                            // forms end with lamp stability, lamp age and C0 to C5.
                            if (fileVersion <= 4)
                            {
                                outputCSV.Write(", Hardware Version, Software Version, File Version, Scans To Average, Shutter Open Integration Time, Shutter Closed Integration Time, Battery Level Raw (volts), " +
                                 "Battery Level Calculated %, Temperature Raw, Temperature Calculated, Voltage Before Turning Lamp On, Voltage After Turning Lamp Off, Saturation Level, " +
                                 "Lamp Stability, Lamp Age, C0, C1, C2, C3, C4, C5");
                            }
                            else
                            {
                                outputCSV.Write
                                (", Hardware Version, Software Version, File Version, Scans To Average, Shutter Open Integration Time, Shutter Closed Integration Time, Battery Level Raw (volts), Battery Level Calculated %, " +
                                "Lamp Voltage Raw After Turning On, Lamp Voltage Raw Before Turning Off, Before Lamp On Shutter Open Board Temperature, " +
                                "After Lamp On Shutter Open Board Temperature, Before Lamp On Shutter Closed Board Temperature, After Lamp On Shutter Closed Board Temperature, " +
                                "Before Lamp Off Shutter Open Board Temperature, After Lamp Off Shutter Open Board Temperature, Before Lamp Off Shutter Closed Board Temperature, " +
                                "After Lamp Off Shutter Closed Board Temperature, Before Lamp On Shutter Open Spectrometer Temperature, After Lamp On Shutter Open Spectrometer Temperature, " +
                                "Before Lamp On Shutter Closed Spectrometer Temperature, After Lamp On Shutter Closed Spectrometer Temperature, (darkScanZeroAt300MS) Before Lamp Off Shutter Open Spectrometer Temperature, " +
                                "(darkScanZeroAt200MicroSecondsAtBeginning) After Lamp Off Shutter Open Spectrometer Temperature, (darkScanZeroAt200MS) Before Lamp Off Shutter Closed Spectrometer Temperature, (darkScanZeroAt200MicroSecondsAtEnd) After Lamp Off Shutter Closed Spectrometer Temperature, " +
                                "Spectrometer Saturation Counts, Lamp Stability, Lamp Age, C0, C1, C2, C3, C4, C5");
                            }
                        }
                        // The header row ends here. The detail rows also append each
                        // ModelMacroValues entry after C5, and those values have no header
                        // columns.
                        outputCSV.Write("\r\n");
                    }

                    // Shared by all items and measurements: the first measurement to reach a
                    // spectra or absorbance branch writes the caption row, so its wavelengths set
                    // the columns for the whole file.
                    bool wroteSpectraCaptionLine = false;
                    foreach (ListViewItem item in selectedItems)
                    {
                        string filename = Path.Combine(item.Text, item.SubItems[0].Text);

                        string extension = Path.GetExtension(filename).ToLower();
                        // Raw files produce output only for RawDiagnosticData and are skipped
                        // without notice for every other type.
                        if (extension.Contains("raw"))
                        {
                            if (aType == ExportType.RawDiagnosticData)
                            {
                                // Reads SPECTROMETER_PIXEL_COUNT values from the start of the
                                // file, four bytes each, decoded by BitConverter.ToSingle in the
                                // machine's byte order. The row starts with the combined path.
                                FileStream input = File.OpenRead(filename);
                                outputCSV.Write(filename + ", ");
                                for (int i = 0; i < MeasurementDataUtils.SPECTROMETER_PIXEL_COUNT; i++)
                                {
                                    byte[] buffer = new byte[sizeof(float)];
                                    input.Read(buffer, 0, buffer.Length);
                                    float val = BitConverter.ToSingle(buffer, 0);
                                    outputCSV.Write(val + ", ");
                                }
                                input.Close();
                                outputCSV.Write("\r\n");
                            }
                        }
                        else
                        {
                            // This is the second load of the same file. For a training-set file
                            // every block becomes its own row.
                            List<Measurement> measurements = getMeasurements(filename, item.SubItems[2].Text.Equals("Measurement"));
                            foreach (Measurement measurement in measurements)
                            {
                                // The message box appears even when aSuppressUI is set. No row is
                                // written for the null entry, and the export goes on with the next
                                // one.
                                if (measurement == null)
                                {
                                    MessageBox.Show("Error exporting file: " + filename, "Data Viewer", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                                }
                                else
                                {
                                    if (aType == ExportType.Measurements || aType == ExportType.MeasurementsAndDetails)
                                    {
                                        if (aType == ExportType.Measurements || aType == ExportType.MeasurementsAndDetails)
                                        {
                                            //Filename,
                                            outputCSV.Write(measurement.Filename.ToString() + ",");

                                            //Created Date & Time,
                                            outputCSV.Write(measurement.CreatedDateTime.ToString() + ",");

                                            //Model,
                                            if (measurement.TrainingSetSpecimenNumber > 0)
                                            {
                                                // A specimen number above zero is set only by
                                                // getMeasurements for training-set files. Such rows
                                                // show, for example, "Specimen #2 Temp: 1" in the
                                                // Model column in place of the model name.
                                                outputCSV.Write("Specimen #" + measurement.TrainingSetSpecimenNumber + " Temp: " + measurement.TrainingSetTemp + ", ");
                                            }
                                            else
                                            {
                                                outputCSV.Write(measurement.ModelName.ToString() + ", ");
                                            }

                                            //Predictions
                                            // A measurement without predictions fills every
                                            // prediction column of the header with N/A: two per
                                            // prediction, eight with details, or the one blank
                                            // column that the header has when no file has any.
                                            if (measurement.ModelPredictionValues.Count() == 0)
                                            {
                                                for (int j = 0; j < Math.Max(1, maxPredictions * (aType == ExportType.MeasurementsAndDetails ? 8 : 2)); j++)
                                                {
                                                    outputCSV.Write("N/A,");
                                                }
                                            }
                                            // Each prediction writes its name and value, and in
                                            // the detailed layout six more values, which matches
                                            // the eight header columns per prediction. The six
                                            // arrays are indexed by the same j as the values, so
                                            // they must be at least as long as
                                            // ModelPredictionValues.
                                            for (int j = 0; j < measurement.ModelPredictionValues.Count(); j++)
                                            {
                                                outputCSV.Write(measurement.ModelPredictionNames[j].ToString() + ",");
                                                outputCSV.Write(measurement.ModelPredictionValues[j].ToString() + ",");

                                                if (aType == ExportType.MeasurementsAndDetails)
                                                {
                                                    outputCSV.Write(measurement.ModelPredictionFits[j].ToString() + ",");
                                                    outputCSV.Write(measurement.SpectraModelFits[j].ToString() + ",");
                                                    outputCSV.Write(measurement.SpectraPredictionFits[j].ToString() + ",");
                                                    outputCSV.Write(measurement.PCScores[j].ToString() + ",");
                                                    outputCSV.Write(measurement.PCBasedEstimatedErrors[j].ToString() + ",");
                                                    outputCSV.Write(measurement.PredictionValueScores[j].ToString() + ",");
                                                }
                                            }

                                            // This test uses the measurement's own file version,
                                            // while the header used the first file's version.
                                            if (measurement.FileVersion < 9)
                                            {
                                                outputCSV.Write(measurement.SampleNumber + ", ");
                                                outputCSV.Write(measurement.LotNumber + ", ");
                                            }

                                            // The GPS columns end every row of the short layout.
                                            // In the detailed layout the instrument columns follow
                                            // them.
                                            outputCSV.Write(measurement.GPSFixQuality + ", ");
                                            outputCSV.Write(measurement.GPSLatitude + ", ");
                                            outputCSV.Write(measurement.GPSLongitude + ", ");
                                        }

                                        if (aType == ExportType.MeasurementsAndDetails)
                                        {
                                            //Hardware Version,  Software Version,  File Version, Scans To Average, Shutter Open Integration Time, Shutter Closed Integration Time, 
                                            //Battery Level Raw (volts), Battery Level Calculated %...
                                            outputCSV.Write(measurement.HardwareVersion.ToString() + ", ");
                                            outputCSV.Write(measurement.SoftwareVersion.ToString() + ", ");
                                            outputCSV.Write(measurement.FileVersion.ToString() + ", ");
                                            outputCSV.Write(measurement.ScansToAverage.ToString() + ", ");
                                            outputCSV.Write(measurement.ShutterOpenIntegrationTime.ToString() + ", ");
                                            outputCSV.Write(measurement.ShutterClosedIntegrationTime.ToString() + ", ");

                                            outputCSV.Write(measurement.BatteryLevelRaw.ToString() + ", ");
                                            outputCSV.Write(measurement.BatteryLevelCalculated.ToString() + "%, ");

                                            // Only files before version 5 have the single raw and
                                            // calculated temperature pair.
                                            if (measurement.FileVersion < 5)
                                            {
                                                outputCSV.Write(measurement.TemperatureRaw.ToString() + ", ");
                                                outputCSV.Write(measurement.TemperatureCalculated.ToString() + ", ");
                                            }
                                            outputCSV.Write(measurement.VoltageAfterTurningLampOn.ToString() + ", ");
                                            outputCSV.Write(measurement.VoltageBeforeTurningLampOff.ToString() + ", ");

                                            // Version 5 and later write sixteen temperatures,
                                            // board then spectrometer, in before/after order for
                                            // lamp on and off and shutter open and closed, then
                                            // the saturation level.
                                            if (measurement.FileVersion < 5)
                                            {
                                                outputCSV.Write(measurement.SaturationLevel.ToString() + ", ");
                                            }
                                            else
                                            {
                                                outputCSV.Write(measurement.BeforeLampOnShutterOpenBoardTemperature + ", ");
                                                outputCSV.Write(measurement.AfterLampOnShutterOpenBoardTemperature + ", ");
                                                outputCSV.Write(measurement.BeforeLampOnShutterClosedBoardTemperature + ", ");
                                                outputCSV.Write(measurement.AfterLampOnShutterClosedBoardTemperature + ", ");
                                                outputCSV.Write(measurement.BeforeLampOffShutterOpenBoardTemperature + ", ");
                                                outputCSV.Write(measurement.AfterLampOffShutterOpenBoardTemperature + ", ");
                                                outputCSV.Write(measurement.BeforeLampOffShutterClosedBoardTemperature + ", ");
                                                outputCSV.Write(measurement.AfterLampOffShutterClosedBoardTemperature + ", ");
                                                outputCSV.Write(measurement.BeforeLampOnShutterOpenSpectrometerTemperature + ", ");
                                                outputCSV.Write(measurement.AfterLampOnShutterOpenSpectrometerTemperature + ", ");
                                                outputCSV.Write(measurement.BeforeLampOnShutterClosedSpectrometerTemperature + ", ");
                                                outputCSV.Write(measurement.AfterLampOnShutterClosedSpectrometerTemperature + ", ");
                                                outputCSV.Write(measurement.BeforeLampOffShutterOpenSpectrometerTemperature + ", ");
                                                outputCSV.Write(measurement.AfterLampOffShutterOpenSpectrometerTemperature + ", ");
                                                outputCSV.Write(measurement.BeforeLampOffShutterClosedSpectrometerTemperature + ", ");
                                                outputCSV.Write(measurement.AfterLampOffShutterClosedSpectrometerTemperature + ", ");
                                                outputCSV.Write(measurement.SaturationLevel + ", ");
                                            }

                                            // Only the exact value 255 is reported as "Passed".
                                            // Every other stability value, including 0, is
                                            // reported as "Failed".
                                            if (measurement.LampStability == 255)
                                            {
                                                outputCSV.Write("Passed, ");
                                            }
                                            else
                                            {
                                                outputCSV.Write("Failed, ");
                                            }

                                            outputCSV.Write(measurement.LampAge.ToString() + ", ");

                                            outputCSV.Write(measurement.C0.ToString() + ", ");
                                            outputCSV.Write(measurement.C1.ToString() + ", ");
                                            outputCSV.Write(measurement.C2.ToString() + ", ");
                                            outputCSV.Write(measurement.C3.ToString() + ", ");
                                            // Files before version 5 have no C4 or C5, so "0"
                                            // fills both header columns and keeps the macro values
                                            // after them in place.
                                            if (measurement.FileVersion >= 5)
                                            {
                                                outputCSV.Write(measurement.C4.ToString() + ", ");
                                                outputCSV.Write(measurement.C5.ToString() + ", ");
                                            }
                                            else
                                            {
                                                outputCSV.Write("0, ");
                                                outputCSV.Write("0, ");
                                            }
                                            // Macro values are written after C5 with no header
                                            // columns, so their count can vary from row to row.
                                            foreach (string str in measurement.ModelMacroValues)
                                            {
                                                outputCSV.Write(str + ", ");
                                            }
                                        }
                                        // Ends the measurement row. The spectra and absorbance
                                        // checks below match none of the measurement types, so
                                        // nothing else is written for this measurement.
                                        outputCSV.Write("\r\n");
                                    }

                                    // The seven spectra types share one layout: a caption of
                                    // wavelengths, then one row of values per measurement.
                                    if (aType == ExportType.LampOffShutterClosedSpectra || aType == ExportType.LampOffShutterOpenSpectra || aType == ExportType.LampOnShutterClosedSpectra || aType == ExportType.LampOnShutterOpenSpectra
                                        || aType == ExportType.ReflectanceSpectra || aType == ExportType.NormalizedShutterClosedSpectra || aType == ExportType.NormalizedShutterOpenSpectra)
                                    {
                                        // The interpolated form puts an "Integration Time" column
                                        // first, in both caption and rows. The native form below
                                        // has only wavelength columns, with no filename or time.
                                        if (aInterpolateRaw)
                                        {
                                            if (!wroteSpectraCaptionLine)
                                            {
                                                outputCSV.Write("Integration Time,");
                                                for (int i = 0; i < measurement.InterpolatedWavelengths.Length; i++)
                                                {
                                                    outputCSV.Write(measurement.InterpolatedWavelengths[i].ToString() + ", ");
                                                }
                                                outputCSV.Write("\r\n");
                                                wroteSpectraCaptionLine = true;
                                            }

                                            //write the spectra values
                                            float[] spectra = null;
                                            // Each type writes the integration time for its own
                                            // shutter state: open-shutter spectra use the open
                                            // time and closed-shutter spectra the closed time.
                                            if (aType == ExportType.LampOffShutterClosedSpectra)
                                            {
                                                spectra = measurement.LampOffShutterClosedSpectra;
                                                outputCSV.Write(measurement.ShutterClosedIntegrationTime + ", ");
                                            }
                                            else if (aType == ExportType.LampOffShutterOpenSpectra)
                                            {
                                                spectra = measurement.LampOffShutterOpenSpectra;
                                                outputCSV.Write(measurement.ShutterOpenIntegrationTime + ", ");
                                            }
                                            else if (aType == ExportType.LampOnShutterClosedSpectra)
                                            {
                                                spectra = measurement.LampOnShutterClosedSpectra;
                                                outputCSV.Write(measurement.ShutterClosedIntegrationTime + ", ");
                                            }
                                            else if (aType == ExportType.LampOnShutterOpenSpectra)
                                            {
                                                spectra = measurement.LampOnShutterOpenSpectra;
                                                outputCSV.Write(measurement.ShutterOpenIntegrationTime + ", ");
                                            }
                                            else if (aType == ExportType.ReflectanceSpectra)
                                            {
                                                spectra = measurement.ReflectanceSpectra;
                                                // Reflectance uses both integration times, written
                                                // as open/closed in one cell.
                                                outputCSV.Write(measurement.ShutterOpenIntegrationTime + "/" + measurement.ShutterClosedIntegrationTime + ", ");
                                            }
                                            else if (aType == ExportType.NormalizedShutterClosedSpectra)
                                            {
                                                spectra = measurement.NormalizedShutterClosedSpectra;
                                                outputCSV.Write(measurement.ShutterClosedIntegrationTime + ", ");
                                            }
                                            else if (aType == ExportType.NormalizedShutterOpenSpectra)
                                            {
                                                spectra = measurement.NormalizedShutterOpenSpectra;
                                                outputCSV.Write(measurement.ShutterOpenIntegrationTime + ", ");
                                            }

                                            // The output length comes from
                                            // InterpolatedWavelengths.
                                            // CalculateLinearlyInterpolatedSpectra fills it by ref
                                            // from the chosen spectrum, the calibration
                                            // coefficients C0 to C5 and the native wavelengths.
                                            // The 3 sits in the position where the absorbance
                                            // branch passes aCustomBinSize.
                                            float[] interpolatedSpectra = new float[measurement.InterpolatedWavelengths.Length];

                                            Utils.CalculateLinearlyInterpolatedSpectra(measurement.C0, measurement.C1, measurement.C2, measurement.C3,
                                                measurement.C4, measurement.C5, 3, measurement.NativeWavelengths, ref interpolatedSpectra, spectra);

                                            for (int i = 0; i < interpolatedSpectra.Length; i++)
                                            {
                                                outputCSV.Write(interpolatedSpectra[i].ToString() + ", ");
                                            }
                                        }
                                        else
                                        {
                                            //write the spectra values
                                            if (!wroteSpectraCaptionLine)
                                            {
                                                // The caption lists the first measurement's native
                                                // wavelengths, and every later row is written
                                                // against those columns.
                                                for (int i = 0; i < measurement.NativeWavelengths.Length; i++)
                                                {
                                                    outputCSV.Write(measurement.NativeWavelengths[i].ToString() + ", ");
                                                }
                                                outputCSV.Write("\r\n");
                                                wroteSpectraCaptionLine = true;
                                            }

                                            // The two if-chains test disjoint types, so exactly
                                            // one value is written per native wavelength index.
                                            // The chosen spectrum must have at least
                                            // NativeWavelengths.Length entries.
                                            for (int i = 0; i < measurement.NativeWavelengths.Length; i++)
                                            {
                                                if (aType == ExportType.NormalizedShutterClosedSpectra)
                                                {
                                                    outputCSV.Write(measurement.NormalizedShutterClosedSpectra[i].ToString() + ", ");
                                                }
                                                else if (aType == ExportType.NormalizedShutterOpenSpectra)
                                                {
                                                    outputCSV.Write(measurement.NormalizedShutterOpenSpectra[i].ToString() + ", ");
                                                }
                                                if (aType == ExportType.LampOffShutterClosedSpectra)
                                                {
                                                    outputCSV.Write(measurement.LampOffShutterClosedSpectra[i].ToString() + ", ");
                                                }
                                                else if (aType == ExportType.LampOffShutterOpenSpectra)
                                                {
                                                    outputCSV.Write(measurement.LampOffShutterOpenSpectra[i].ToString() + ", ");
                                                }
                                                else if (aType == ExportType.LampOnShutterClosedSpectra)
                                                {
                                                    outputCSV.Write(measurement.LampOnShutterClosedSpectra[i].ToString() + ", ");
                                                }
                                                else if (aType == ExportType.LampOnShutterOpenSpectra)
                                                {
                                                    outputCSV.Write(measurement.LampOnShutterOpenSpectra[i].ToString() + ", ");
                                                }
                                                else if (aType == ExportType.ReflectanceSpectra)
                                                {
                                                    outputCSV.Write(measurement.ReflectanceSpectra[i].ToString() + ", ");
                                                }
                                            }
                                        }
                                        // Closes the spectra row for both the interpolated and the
                                        // native forms.
                                        outputCSV.Write("\r\n");
                                    }
                                    // The absorbance caption has four named columns, the last name
                                    // joining "Shutter Open Integration Time" and "Scans To
                                    // Average" with no comma, then one column per bin wavelength.
                                    if (aType == ExportType.AbsorbanceSpectra || aType == ExportType.FirstDerivativeAbsorbanceSpectra || aType == ExportType.SecondDerivativeAbsorbanceSpectra)
                                    {
                                        if (!wroteSpectraCaptionLine)
                                        {
                                            outputCSV.Write("Filename, Created Date & Time, Shutter Closed Integration Time, " +
                                                "Shutter Open Integration Time Scans To Average," +
                                                "");

                                            if (aUseCustomBinSize)
                                            {
                                                // Bins start at 285 and stop below 1203. With the
                                                // default step of 3 this gives 285, 288, … 1200,
                                                // which is 306 columns. A custom size of 5 gives 285
                                                // … 1200, which is 184 columns. aCustomBinSize must
                                                // be positive, or this loop never ends.
                                                for (int i = 285; i < 1203; i += aCustomBinSize)
                                                {
                                                    outputCSV.Write(i + ", ");
                                                }
                                            }
                                            else
                                            {
                                                for (int i = 285; i < 1203; i += 3)
                                                {
                                                    outputCSV.Write(i + ", ");
                                                }
                                            }
                                            outputCSV.Write("\r\n");
                                            wroteSpectraCaptionLine = true;
                                        }

                                        //write the out to the output csv file
                                        outputCSV.Write(filename + ",");
                                        // These four values match the four named caption columns:
                                        // path, creation time, then the closed and open
                                        // integration times.
                                        outputCSV.Write(measurement.CreatedDateTime + ",");
                                        outputCSV.Write(measurement.ShutterClosedIntegrationTime + ",");
                                        outputCSV.Write(measurement.ShutterOpenIntegrationTime + ",");

                                        if (aUseCustomBinSize)
                                        {
                                            // Despite its name, this array receives interpolated
                                            // absorbance, not reflectance. It has a fixed length
                                            // of 400, so each custom-bin row writes 400 values
                                            // whatever the caption's bin count.
                                            float[] interpolatedReflectance = new float[400];
                                            float[] absorbance = new float[MeasurementDataUtils.SPECTROMETER_PIXEL_COUNT];
                                            // Absorbance is log10(1/R). For example, R 0.1 gives
                                            // 1.0 and R 0.5 gives about 0.301. Zero or negative
                                            // reflectance is written as 0 instead of taking the
                                            // log of infinity or of a negative number.
                                            // ReflectanceSpectra must be no longer than
                                            // SPECTROMETER_PIXEL_COUNT, or the absorbance index
                                            // overruns.
                                            for (int i = 0; i < measurement.ReflectanceSpectra.Length; i++)
                                            {
                                                if (measurement.ReflectanceSpectra[i] > 0)
                                                {
                                                    absorbance[i] = (float)Math.Log10(1.0f / measurement.ReflectanceSpectra[i]);
                                                }
                                                else
                                                {
                                                    absorbance[i] = 0;
                                                }
                                            }

                                            Utils.CalculateLinearlyInterpolatedSpectra(measurement.C0, measurement.C1, measurement.C2, measurement.C3,
                                                measurement.C4, measurement.C5, aCustomBinSize, measurement.NativeWavelengths, ref interpolatedReflectance, absorbance);

                                            // For plain absorbance this array is replaced by a
                                            // reference to the interpolated data, and the
                                            // derivative helpers fill it from that data.
                                            float[] derivatives = new float[interpolatedReflectance.Length];
                                            // With a custom bin size, the interpolated absorbance
                                            // or its smoothed first or second derivative is
                                            // written, as chosen.
                                            if (aType == ExportType.AbsorbanceSpectra)
                                                derivatives = interpolatedReflectance;
                                            else if (aType == ExportType.FirstDerivativeAbsorbanceSpectra)
                                                Utils.CalculateSmoothed1stDerivativeAbsorbanceSpectra(derivatives, interpolatedReflectance);
                                            else
                                                Utils.CalculateSmoothed2ndDerivativeAbsorbanceSpectra(derivatives, interpolatedReflectance);

                                            for (int i = 0; i < interpolatedReflectance.Length; i++)
                                            {
                                                outputCSV.Write(derivatives[i].ToString() + ", ");
                                            }
                                        }
                                        else
                                        {
                                            // The default path reuses the measurement's own
                                            // absorbance and derivative arrays, looking up each
                                            // bin wavelength by exact match in
                                            // InterpolatedWavelengths. A wavelength not found
                                            // there is written as 0, so the row keeps one value
                                            // per caption column.
                                            for (int i = 285; i < 1203; i += 3)
                                            {
                                                int index = Array.IndexOf(measurement.InterpolatedWavelengths, i);
                                                if (index == -1)
                                                {
                                                    outputCSV.Write("0, ");
                                                }
                                                else
                                                {
                                                    if (aType == ExportType.AbsorbanceSpectra)
                                                    {
                                                        outputCSV.Write(measurement.AbsorbanceSpectra[index] + ", ");
                                                    }
                                                    else if (aType == ExportType.FirstDerivativeAbsorbanceSpectra)
                                                    {
                                                        outputCSV.Write(measurement.FirstDerivativeSpectra[index] + ", ");
                                                    }
                                                    else if (aType == ExportType.SecondDerivativeAbsorbanceSpectra)
                                                    {
                                                        outputCSV.Write(measurement.SecondDerivativeSpectra[index] + ", ");
                                                    }
                                                }
                                            }
                                        }
                                        // Ends the absorbance row. A measurement reaches at most
                                        // one of the three type groups, so it produces at most one
                                        // row.
                                        outputCSV.Write("\r\n");
                                    }
                                }
                            }
                        }
                    }
                    // Closing the writer also closes the FileStream created for it, and the file
                    // is then complete before it is offered for opening.
                    outputCSV.Flush();
                    outputCSV.Close();

                    if (!aSuppressUI)
                    {
                        // This prompt is shown only with UI. A Yes hands the CSV path to
                        // Process.Start.
                        if (MessageBox.Show("Process complete.  Would you like to open the created files?", "F750 Data Viewer", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                        {
                            System.Diagnostics.Process.Start(outputFilename);
                        }
                    }
                }
            }
            // True whenever the file was written. False only when the save dialog was cancelled.
            return !cancelled;
        }

        /// <summary>
        /// Returns one LoadMeasurement result for a measurement file. Any other file is read as a
        /// training set: a version byte, then a scan count, then numScans × 3 fixed-length blocks,
        /// one per specimen and temperature. Each block becomes a Measurement tagged with its
        /// specimen number and temperature index.
        /// </summary>
        public static List<Measurement> getMeasurements(String aFilename, bool aMeasurement)
        {
            List<Measurement> items = new List<Measurement>();

            if (aMeasurement)
            {
                items.Add(MeasurementDataUtils.LoadMeasurement(aFilename));
            }
            else
            {
                // The file must already exist. This stream is shared by every LoadMeasurement call
                // below and closed after the last block.
                FileStream input = new FileStream(aFilename, FileMode.Open);

                // Versions above 10 store the scan count in one byte (0 to 255). Lower versions
                // store it as two bytes read as a UInt16 in machine byte order, so the header is
                // two or three bytes long.
                int version = input.ReadByte();
                int numScans = 0;
                if (version > 10)
                {
                    numScans = input.ReadByte();
                }
                else
                {
                    byte[] buf = new byte[2];
                    input.Read(buf, 0, 2);
                    numScans = BitConverter.ToUInt16(buf, 0);
                }

                // Every block has the same length: 16383 bytes before version 4 and 20000 from
                // version 4 on.
                int scanLength = 16383;
                if (version>=4)
                {
                    scanLength = 20000;
                }

                // The first block starts right after the header. For example, version 12 starts at
                // offset 2 and version 5 at offset 3.
                int currentPosition = (int)input.Position;
                int trainingSetTemp = 0;
                int specimenTempIndex = 0;
                // Three blocks per scan. With numScans 2 this reads six blocks, with specimen
                // numbers 1,1,1,2,2,2 and temperatures 1,2,0,1,2,0, since the counter is
                // incremented before it is assigned.
                for (int i=0;i<numScans*3;i++)
                {
                    Measurement measurement = new Measurement();
                    try
                    {
                        // A block that fails to load leaves a blank Measurement in its place, so
                        // later blocks keep their specimen and temperature numbers.
                        measurement = MeasurementDataUtils.LoadMeasurement(Path.GetFileName(aFilename), input, currentPosition);
                    }
                    catch (Exception)
                    {
                    }

                    trainingSetTemp++;
                    if(trainingSetTemp==3)
                    {
                        trainingSetTemp = 0;
                    }

                    // Integer division groups each three consecutive blocks under one specimen
                    // number, starting at 1.
                    measurement.TrainingSetSpecimenNumber = 1 + (specimenTempIndex / 3);
                    measurement.TrainingSetTemp = trainingSetTemp;

                    items.Add(measurement);

                    // The position advances by the fixed block length, whatever LoadMeasurement
                    // actually read, so block n starts at the header length plus n × scanLength.
                    currentPosition += scanLength;
                    specimenTempIndex++;
                }

                input.Close();
            }

            // A training-set result always has numScans × 3 entries, one per block, whether or not
            // each block loaded.
            return items;
        }
    }
}
