using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Xml.Serialization;
using ModelBuilder.DeviceView;
using static ModelBuilder.Utils.SearchSpectra;
using Statistics;
using DeviceDataLibrary;

namespace ModelBuilder.Data
{
    [Serializable]
    [XmlRoot("SpectraRangeXML")]
    public class F750ModelFileData
    {
        [XmlElement("TransformMacroEnabled")]
        public bool TransformMacroEnabled;

        [XmlElement("TrainingSetRows")]
        public List<TrainingSetRow> TrainingSetRows;

        [XmlElement("KnownValueRows")]
        public List<KnownValueRow> KnownValueRows;

        [XmlElement("KnownValueColumns")]
        public List<KnownValueColumn> KnownValueColumns;

        [XmlElement("SpectraRangeRows")]
        public List<SpectraRangeRow> SpectraRangeRows;

        [XmlElement("DefaultSuggestSpectraR2s")]
        public List<double> DefaultSuggestSpectraR2s;

        [XmlElement("SelectedSuggestSpectraR2s")]
        public List<double> SelectedSuggestSpectraR2s;

        /// <summary>
        /// Not written to the model file, so these are lost on save and load.
        /// </summary>
        [XmlIgnore]
        public List<WavelengthHuntResults>[] huntingResults;


        [XmlIgnore]
        public List<ScreenElement> ScreenElements = new List<ScreenElement>();

        [XmlElement("ScreenRule")]
        public List<ScreenRule> ScreenRules = new List<ScreenRule>();

        [XmlElement("ProgramVariableLabel")]
        public List<ProgramVariableLabel> ProgramVariableLabels = new List<ProgramVariableLabel>();

        [XmlElement("StaticTextLabel")]
        public List<StaticTextLabel> StaticTextLabels = new List<StaticTextLabel>();

        [XmlElement("SimulatedEnvironment")]
        public SimulatedEnvironment SimulatedEnvironment = new SimulatedEnvironment();

        [XmlElement("RatioIndices")]
        public List<RatioIndexLabel> RatioIndices = new List<RatioIndexLabel>();

        [XmlElement("Macros")]
        public List<Macro> Macros = new List<Macro>();

        [XmlElement("TransformMacro")]
        public string TransformMacro = "(empty)";


        /// <summary>
        /// Fixed grid from 285 to 1200 in steps of 3, giving 306 points; imported spectra are
        /// placed by index into this grid.
        /// </summary>
        [XmlIgnore]
        public float[] ModelWavelengths = new float[] { 285.000f, 288.000f, 291.000f, 294.000f, 297.000f, 300.000f, 303.000f, 306.000f, 309.000f, 312.000f, 315.000f, 318.000f, 321.000f, 324.000f, 327.000f, 330.000f, 333.000f, 336.000f, 339.000f, 342.000f, 345.000f, 348.000f, 351.000f, 354.000f, 357.000f, 360.000f, 363.000f, 366.000f, 369.000f, 372.000f, 375.000f, 378.000f, 381.000f, 384.000f, 387.000f, 390.000f, 393.000f, 396.000f, 399.000f, 402.000f, 405.000f, 408.000f, 411.000f, 414.000f, 417.000f, 420.000f, 423.000f, 426.000f, 429.000f, 432.000f, 435.000f, 438.000f, 441.000f, 444.000f, 447.000f, 450.000f, 453.000f, 456.000f, 459.000f, 462.000f, 465.000f, 468.000f, 471.000f, 474.000f, 477.000f, 480.000f, 483.000f, 486.000f, 489.000f, 492.000f, 495.000f, 498.000f, 501.000f, 504.000f, 507.000f, 510.000f, 513.000f, 516.000f, 519.000f, 522.000f, 525.000f, 528.000f, 531.000f, 534.000f, 537.000f, 540.000f, 543.000f, 546.000f, 549.000f, 552.000f, 555.000f, 558.000f, 561.000f, 564.000f, 567.000f, 570.000f, 573.000f, 576.000f, 579.000f, 582.000f, 585.000f, 588.000f, 591.000f, 594.000f, 597.000f, 600.000f, 603.000f, 606.000f, 609.000f, 612.000f, 615.000f, 618.000f, 621.000f, 624.000f, 627.000f, 630.000f, 633.000f, 636.000f, 639.000f, 642.000f, 645.000f, 648.000f, 651.000f, 654.000f, 657.000f, 660.000f, 663.000f, 666.000f, 669.000f, 672.000f, 675.000f, 678.000f, 681.000f, 684.000f, 687.000f, 690.000f, 693.000f, 696.000f, 699.000f, 702.000f, 705.000f, 708.000f, 711.000f, 714.000f, 717.000f, 720.000f, 723.000f, 726.000f, 729.000f, 732.000f, 735.000f, 738.000f, 741.000f, 744.000f, 747.000f, 750.000f, 753.000f, 756.000f, 759.000f, 762.000f, 765.000f, 768.000f, 771.000f, 774.000f, 777.000f, 780.000f, 783.000f, 786.000f, 789.000f, 792.000f, 795.000f, 798.000f, 801.000f, 804.000f, 807.000f, 810.000f, 813.000f, 816.000f, 819.000f, 822.000f, 825.000f, 828.000f, 831.000f, 834.000f, 837.000f, 840.000f, 843.000f, 846.000f, 849.000f, 852.000f, 855.000f, 858.000f, 861.000f, 864.000f, 867.000f, 870.000f, 873.000f, 876.000f, 879.000f, 882.000f, 885.000f, 888.000f, 891.000f, 894.000f, 897.000f, 900.000f, 903.000f, 906.000f, 909.000f, 912.000f, 915.000f, 918.000f, 921.000f, 924.000f, 927.000f, 930.000f, 933.000f, 936.000f, 939.000f, 942.000f, 945.000f, 948.000f, 951.000f, 954.000f, 957.000f, 960.000f, 963.000f, 966.000f, 969.000f, 972.000f, 975.000f, 978.000f, 981.000f, 984.000f, 987.000f, 990.000f, 993.000f, 996.000f, 999.000f, 1002.000f, 1005.000f, 1008.000f, 1011.000f, 1014.000f, 1017.000f, 1020.000f, 1023.000f, 1026.000f, 1029.000f, 1032.000f, 1035.000f, 1038.000f, 1041.000f, 1044.000f, 1047.000f, 1050.000f, 1053.000f, 1056.000f, 1059.000f, 1062.000f, 1065.000f, 1068.000f, 1071.000f, 1074.000f, 1077.000f, 1080.000f, 1083.000f, 1086.000f, 1089.000f, 1092.000f, 1095.000f, 1098.000f, 1101.000f, 1104.000f, 1107.000f, 1110.000f, 1113.000f, 1116.000f, 1119.000f, 1122.000f, 1125.000f, 1128.000f, 1131.000f, 1134.000f, 1137.000f, 1140.000f, 1143.000f, 1146.000f, 1149.000f, 1152.000f, 1155.000f, 1158.000f, 1161.000f, 1164.000f, 1167.000f, 1170.000f, 1173.000f, 1176.000f, 1179.000f, 1182.000f, 1185.000f, 1188.000f, 1191.000f, 1194.000f, 1197.000f, 1200.000f };

        [XmlElement("CurrentSpectraTransform")]
        public string CurrentSpectraType = SpectraTransform.SecondDerivative.ToString();

        public enum SpectraTransform { Absorbance, FirstDerivative, SecondDerivative, Custom };

        /// <summary>
        /// Every spectrum record in a training set export occupies this many bytes, laid end to end
        /// after the count header.
        /// </summary>
        private int lengthOfTrainingSetRecord = 16383;

        public F750ModelFileData()
        {
            TrainingSetRows = new List<TrainingSetRow>();
            KnownValueRows = new List<KnownValueRow>();
            SpectraRangeRows = new List<SpectraRangeRow>();
            KnownValueColumns = new List<KnownValueColumn>();
            DefaultSuggestSpectraR2s = new List<double>();
            SelectedSuggestSpectraR2s = new List<double>();
        }

        #region TrainingSet functions

        /// <summary>
        /// Counts records whose timestamp falls outside 2010 to 2050; records past the end of the
        /// file stop the count quietly.
        /// </summary>
        public int GetEmptyTrainingSetRowCount(String aPath)
        {
            int lVal = 0;

            //The specimen count is stored in the 3rd byte in the file.  There are 3 spectra per specimen so:
            //specimen count * 3 = number of spectra in the file

            //Read in the bytes of the file
            byte[] bytes = System.IO.File.ReadAllBytes(aPath);

            //Check bytes to see if it's an export from Device Control App or the Transfer Proto file saved from
            //Winform app originally
            int offset = 0;
            int spectraCount = 0;
            // Device control exports start with a small value and hold a 16-bit specimen count at
            // byte 1; otherwise byte 0 is the specimen count itself, e.g. 10 specimens give 30
            // spectra.
            if (bytes[0] < 9) //If the first byte is less than 9 then we know it's an export from device control that has all 0s as the first 7 bytes
            {
                offset++; //This skips the 'count' part of the initial structure of the file.
                spectraCount = BitConverter.ToUInt16(bytes, offset) * 3;
            }
            else
            {
                spectraCount = bytes[0] * 3; //0 index is the spectra count
            }


            System.Collections.ArrayList bytesList = new System.Collections.ArrayList();

            //Copy each spectra to its own byte array and add to arraylist
            try
            {
                // Array.Copy throws once a record would run past the end of the file; the records
                // copied so far are still counted.
                for (int x = 0; x < spectraCount; x++)
                {
                    byte[] spectraBytes = new byte[lengthOfTrainingSetRecord];
                    Array.Copy(bytes, (offset) + (x * (lengthOfTrainingSetRecord)), spectraBytes, 0, spectraBytes.Length);
                    bytesList.Add(spectraBytes);
                }
            }
            catch (Exception)
            {

            }

            foreach (byte[] spectraBytes in bytesList)
            {
                // The timestamp is read at offset 3 here but at offset 2 during import, because
                // records copied here start one byte earlier.
                if (IsTrainingSetSpectraEmpty(spectraBytes, 3))
                {
                    lVal++;
                }
            }

            return lVal;
        }

        /// <summary>
        /// Returns true if any of the spectra bytes indicate an unreadable spectra
        /// </summary>
        /// <returns>Empty spectra, true or false</returns>
        private bool IsTrainingSetSpectraEmpty(byte[] aSpectra, int offset)
        {

            //This is the 8 byte timestamp value - in .net ticks
            long spectraTicks = BitConverter.ToInt64(aSpectra, offset);


            //Ticks are from 01/01/0001 but these onboard files are from 01/01/1601
            //To get the DateTime from the tick value we add the 400 year difference value to the Ticks
            spectraTicks += DateTime.Parse("01/01/1601 00:00:00").Ticks;


            // Ticks outside the DateTime range make the constructor throw, and such a record is
            // treated as empty.
            try
            {
                DateTime spectraTime = new DateTime(spectraTicks);

                //It's considered empty if the date is before 2010 or after 2050
                if (spectraTime.Ticks > new DateTime(2010, 1, 1).Ticks && spectraTime.Ticks < new DateTime(2050, 1, 1).Ticks)
                {
                    return false; //This is not considered an empty spectra
                }
            }
            catch (Exception)
            {

            }


            return true;
        }


        /// <summary>
        /// Returns true if the passed in time is an empty time in the training set file
        /// </summary>
        /// <param name="aTime"></param>
        /// <returns></returns>
        private bool IsTrainingSetSpectraEmptyV2(DateTime aTime)
        {
            try
            {
                //It's considered empty if the date is before 2010 or after 2050
                if (aTime.Ticks > new DateTime(2010, 1, 1).Ticks && aTime.Ticks < new DateTime(2050, 1, 1).Ticks)
                {
                    return false; //This is not considered an empty spectra
                }
            }
            catch (Exception)
            {

            }


            return true;
        }

        /// <summary>
        /// Each spectrum is copied out as a fixed-size record, written to a temp file and then
        /// parsed into a row; spectra come in min, mid, max temperature order per specimen.
        /// </summary>
        public void ImportTrainingSet(string aPath, bool aClearTrainingSet, bool aExcludeEmptyRows, int aSpectraNumber, int specimenNumberToStartFrom)
        {
            if (aClearTrainingSet)
            {
                TrainingSetRows.Clear();
            }

            //The specimen count is stored in the 3rd byte in the file.  There are 3 spectra per specimen so:
            //specimen count * 3 = number of spectra in the file

            //Read in the bytes of the file
            byte[] bytes = System.IO.File.ReadAllBytes(aPath);

            //Check bytes to see if it's an export from Device Control App or the Transfer Proto file saved from
            //Winform app originally
            int offset = 0;
            int spectraCount = 0;
            if (bytes[0] < 9) //If the first byte is less than 9 then we know it's an export from device control that has all 0s as the first 7 bytes
            {
                offset++; //This skips the 'count' part of the initial structure of the file.
                spectraCount = BitConverter.ToUInt16(bytes, offset) * 3;
            }
            else
            {
                spectraCount = bytes[offset] * 3; //0 index is the spectra count
            }
            // Skips the last count byte so each record starts one byte into the file data.
            offset++;


            System.Collections.ArrayList bytesList = new System.Collections.ArrayList();

            // Temeprature
            int temp = 1;
            int tempIndex = 1;
            String name = "";

            //Copy each spectra to its own byte array and add to arraylist
            try
            {
                for (int x = 0; x < spectraCount; x++)
                {
                    byte[] spectraBytes = new byte[lengthOfTrainingSetRecord];
                    Array.Copy(bytes, (offset) + (x * (lengthOfTrainingSetRecord)), spectraBytes, 0, spectraBytes.Length);
                    bytesList.Add(spectraBytes);

                    // Determine file name based off temperature
                    if (temp == 1)
                    {
                        // Specimen numbers start at specimenNumberToStartFrom + 1 and advance
                        // after every third spectrum.
                        name = "MinTemp_" + (specimenNumberToStartFrom + tempIndex);
                        temp = 2;
                    }
                    else if (temp == 2)
                    {
                        name = "MidTemp_" + (specimenNumberToStartFrom + tempIndex);
                        temp = 3;
                    }
                    else
                    {
                        name = "MaxTemp_" + (specimenNumberToStartFrom + tempIndex);
                        tempIndex++;
                        temp = 1;
                    }

                    // The saved temp file drops the first byte of the record.
                    if (!aExcludeEmptyRows || !IsTrainingSetSpectraEmpty(spectraBytes, 2))
                    {
                        // Write to temp file
                        // Delete first index which is the count placeholder
                        byte[] processedBytearray = new byte[spectraBytes.Length - 1];
                        Array.Copy(spectraBytes, 1, processedBytearray, 0, spectraBytes.Length - 1);
                        string filename = Path.GetFileNameWithoutExtension(aPath);
                        File.WriteAllBytes(Path.Combine(Path.GetTempPath(), filename + "_" + name + ".dat"), processedBytearray);
                    }
                }
            }
            catch (Exception)
            {

            }

            // The temperature cycle is restarted so row names match the temp file names written
            // above.
            temp = 1;
            tempIndex = 1;
            int recordOffset = offset;
            foreach (byte[] bytesArray in bytesList)
            {

                TrainingSetRow tempRow = new TrainingSetRow();

                // Temeprature
                if (temp == 1)
                {
                    tempRow.Name = "Min Temp";
                    tempRow.SpecimenNumber = specimenNumberToStartFrom + tempIndex;
                    temp = 2;
                }
                else if (temp == 2)
                {
                    tempRow.Name = "Mid Temp";
                    tempRow.SpecimenNumber = specimenNumberToStartFrom + tempIndex;
                    temp = 3;
                }
                else
                {
                    tempRow.Name = "Max Temp";
                    tempRow.SpecimenNumber = specimenNumberToStartFrom + tempIndex;
                    tempIndex++;
                    temp = 1;
                }

                if (!aExcludeEmptyRows || !IsTrainingSetSpectraEmpty(bytesArray, 2))
                {

                    // Picks the header start inside the record; when neither test holds, offset
                    // stays at the records' offset in the file.
                    if (bytesArray[0] == 0)
                    {
                        offset = 1;
                    }
                    else if (bytesArray[2] > 5)
                    {
                        offset = 1;
                    }
                    byte aLensMode = bytesArray[offset];
                    offset++;

                    long aTimestampTicks = BitConverter.ToInt64(bytesArray, offset);
                    offset += 8;

                    int folderNameLength = bytesArray[offset];
                    offset++;

                    byte[] folderByteArray = new byte[folderNameLength];
                    Array.Copy(bytesArray, offset, folderByteArray, 0, folderNameLength);
                    string folder = new string(System.Text.Encoding.UTF8.GetChars(folderByteArray));
                    offset += folderNameLength;

                    UInt16 spectraNumber = BitConverter.ToUInt16(bytesArray, offset);
                    offset += 2;

                    UInt16 replicateNumber = BitConverter.ToUInt16(bytesArray, offset);
                    offset += 2;

                    int wavelength = BitConverter.ToUInt16(bytesArray, offset);
                    offset += 2;
                    int points = BitConverter.ToUInt16(bytesArray, offset);
                    offset += 2;

                    float calTemp = BitConverter.ToSingle(bytesArray, offset);
                    offset += 4;

                    float calSlope = BitConverter.ToSingle(bytesArray, offset);
                    offset += 4;

                    float calIntercept = BitConverter.ToSingle(bytesArray, offset);
                    offset += 4;


                    float transformCalIntercept = BitConverter.ToSingle(bytesArray, offset);
                    offset += 4;


                    // The transformed spectrum table starts after 10 KB of raw spectra plus 4
                    // bytes per point, e.g. 306 points put it at 10240 + 1224 = 11464 past the
                    // header.
                    int headerLength = 1024;

                    int spectraRecordLength = headerLength * 10;
                    int transformedSpectraRecordLength = 4 * points;
                    int transformTableRecordStart = spectraRecordLength + transformedSpectraRecordLength;


                    tempRow.Spectra = new float[ModelWavelengths.Length];
                    // Returns -1 if the start wavelength is not on the model grid, which then
                    // indexes before the array.
                    int wavelengthIndex = Array.IndexOf(ModelWavelengths, (float)wavelength);
                    for (int j = 0; j < points; j++)
                    {
                        // The first 20 grid points, 285 to 342, are always stored as zero.
                        if ((wavelengthIndex + j) < 20)
                        {
                            tempRow.Spectra[(wavelengthIndex + j)] = 0;
                        }
                        else
                        {
                            tempRow.Spectra[(wavelengthIndex + j)] = BitConverter.ToSingle(bytesArray, (offset + transformTableRecordStart + (j * 4)));
                        }
                    }

                    // Each series gets its own copy so later changes to one do not alter the
                    // others.
                    tempRow.AbsorbanceSpectra = (float[])tempRow.Spectra.Clone();
                    tempRow.FirstDerivativeSpectra = (float[])tempRow.Spectra.Clone();
                    tempRow.SecondDerivativeSpectra = (float[])tempRow.Spectra.Clone();


                    TrainingSetRows.Add(tempRow);
                }
                // Every record is its own array, so the next one starts from the same offset.
                offset = recordOffset;
            }

        }

        #endregion


        #region Import location for new files


        /// <summary>
        /// Imports a training set given an aType of the DeviceDataLibrary.ExportDataUtils.ExportType
        /// </summary>
        /// <param name="aType">DeviceDataLibrary.ExportDataUtils.ExportType</param>
        /// <param name="aMeasurement">
        /// A flag that when it's true names each row after the measurement's file, otherwise rows are named after
        /// the training set temperature and specimen number.
        /// </param>
        /// <param name="aFiles">The files to import</param>
        /// <param name="aClearTrainingSet">Flag to know if the previous training set is cleared when new one is imported</param>
        /// <param name="aExcludeEmptyRows">Flag to know if empty rows should be excluded from the current training set</param>
        /// <param name="aSpectraNumber"> The spectra type to import </param>
        /// <param name="specimenNumberToStartFrom">The specimen number to start at attached to the import</param>
        public void ImportTrainingSetV2(DeviceDataLibrary.ExportDataUtils.ExportType aType, 
            bool aMeasurement, String[] aFiles, bool aClearTrainingSet, bool aExcludeEmptyRows, int aSpectraNumber, int specimenNumberToStartFrom)
        {
            if (aClearTrainingSet)
            {
                TrainingSetRows.Clear();
            }


            for (int i = 0; i < aFiles.Length; i++)          
                foreach (Measurement lMeasurement in ExportDataUtils.getMeasurements(aFiles[i], aMeasurement))
                {
                    // A measurement file that could not be loaded comes back as null and is skipped.
                    if (lMeasurement == null)
                        continue;

                    TrainingSetRow aTSRow = new TrainingSetRow();

                    if (aMeasurement)
                    {
                        aTSRow.Name = lMeasurement.Filename;
                        aTSRow.SpecimenNumber = 0;
                    }
                    else
                    {
                        string aTemp = "";
                        // Temperature code 0 is max and 2 is mid; any other value is named min.
                        if (lMeasurement.TrainingSetTemp == 0)
                            aTemp = "Max Temp";
                        else if (lMeasurement.TrainingSetTemp == 2)
                            aTemp = "Mid Temp";
                        else
                            aTemp = "Min Temp";

                        aTSRow.Name = aTemp;
                        aTSRow.SpecimenNumber = specimenNumberToStartFrom + lMeasurement.TrainingSetSpecimenNumber;
                    }

                    if (!aExcludeEmptyRows || !IsTrainingSetSpectraEmptyV2(lMeasurement.CreatedDateTime))
                    {
                        // Arrays are sized 308, two more than the 306-point wavelength grid.
                        aTSRow.FirstDerivativeSpectra = new float[308];
                        aTSRow.SecondDerivativeSpectra = new float[308];
                        aTSRow.AbsorbanceSpectra = new float[308];
                        // Maps the first wavelength onto the grid, e.g. 300 gives (300 - 285) / 3
                        // = 5; points before the grid are skipped.
                        int iStart = (lMeasurement.FirstWavelength - 285) / 3;

                        for (int k = 0; k < lMeasurement.FirstDerivativeSpectra.Length; k++)
                        {
                            if (k + iStart >= 0)
                            {
                                aTSRow.FirstDerivativeSpectra[k + iStart] = lMeasurement.FirstDerivativeSpectra[k];
                                aTSRow.SecondDerivativeSpectra[k + iStart] = lMeasurement.SecondDerivativeSpectra[k];
                                aTSRow.AbsorbanceSpectra[k + iStart] = lMeasurement.AbsorbanceSpectra[k];
                            }
                        }

                        //To support future types, will need to add here for color imports
                        if (aType == DeviceDataLibrary.ExportDataUtils.ExportType.FirstDerivativeAbsorbanceSpectra)
                            aTSRow.Spectra = aTSRow.FirstDerivativeSpectra;
                        else if (aType == DeviceDataLibrary.ExportDataUtils.ExportType.SecondDerivativeAbsorbanceSpectra)
                            aTSRow.Spectra = aTSRow.SecondDerivativeSpectra;
                        else if (aType == DeviceDataLibrary.ExportDataUtils.ExportType.AbsorbanceSpectra)
                            aTSRow.Spectra = aTSRow.AbsorbanceSpectra;
                        TrainingSetRows.Add(aTSRow);

                    }
                }
        }

        #endregion

        #region Reference Values


        public void ImportReferenceValues(string aPath, bool aClearReferenceValues, bool aFirstLineIsTitle)
        {

            if (aClearReferenceValues)
            {
                KnownValueColumns.Clear();
                KnownValueRows.Clear();
            }

            string[] fileLines = System.IO.File.ReadAllLines(aPath);

            //Build the columns
            if (aFirstLineIsTitle)
            {
                String[] headers = fileLines[0].Split(',');

                // The first column of each line is the row label, so headers start at index 1.
                for (int i = 1; i < headers.Length; i++)
                {
                    KnownValueColumns.Add(new KnownValueColumn(this, headers[i]));
                }
            }
            //Check to see if there are enough columns setup for the number of data columns, if there are too few add one.
            while (KnownValueColumns.Count() < fileLines[0].Split(',').Length - 1)
            {
                KnownValueColumns.Add(new KnownValueColumn(this, "Reference Value #" + (KnownValueColumns.Count() + 1)));
            }

            //Now constuct the rows including the data that will be in each column
            int counter = 0;
            for (int rowIndex = aFirstLineIsTitle ? 1 : 0; rowIndex < fileLines.Length; rowIndex++)
            {
                //create a new row
                counter++;
                string line = fileLines[rowIndex];
                string[] lineValues = line.Split(',');

                // Values that fail to parse stay 0 instead of raising.
                float[] rowValues = new float[lineValues.Count() - 1];
                for (int i = 0; i < rowValues.Length; i++)
                {
                    // Commas separate the fields, so decimals always use a point, whatever the
                    // machine's settings.
                    float.TryParse(lineValues[i + 1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out rowValues[i]);
                }

                KnownValueRows.Add(new KnownValueRow(this, rowValues, counter));
            }
        }
        #endregion

        #region Convert file data to byte array

        public static void Save(String aPath, F750ModelFileData aModel, String aModelDataPath, byte[] aPluginData)
        {
            try
            {
                // Deleting a missing file does not throw; a locked file shows the message, then
                // File.Create below still fails.
                System.IO.File.Delete(aPath);
            }
            catch (Exception)
            {
                MessageBox.Show("The specified file has been locked by another application and it cannot be overwritten.  Close any apps that might have this file open and try again.");
            }

            System.IO.FileStream model = System.IO.File.Create(aPath);
            System.IO.MemoryStream tempStream = new System.IO.MemoryStream();
            // XML is built first but written last, after the model and plugin blocks.
            Serialize(tempStream, aModel);

            //version number
            model.WriteByte(6); //6 is the latest version

            //Increment 4 version - include the model.dat data
            byte[] modelBytes = System.IO.File.ReadAllBytes(aModelDataPath);
            int numberOfBytes = modelBytes.Length;
            byte[] numberOfBytesArray = BitConverter.GetBytes(numberOfBytes);

            //Write the number of bytes followed by the modelBytes
            model.Write(numberOfBytesArray, 0, numberOfBytesArray.Length);
            model.Write(modelBytes, 0, modelBytes.Length);
            //Finished with version 4

            //Increment 'from 5 on' version - include the determination data in the  model
            byte[] numberOfPluginBytesArray = BitConverter.GetBytes(aPluginData.Length);
            model.Write(numberOfPluginBytesArray, 0, numberOfPluginBytesArray.Length);
            model.Write(aPluginData, 0, aPluginData.Length);

            byte[] bytes = tempStream.ToArray();
            model.Write(bytes, 0, bytes.Length);
            model.Flush();
            model.Close();
        }

        private static void Serialize(System.IO.Stream output, F750ModelFileData obj)
        {
            // Change from ArrayOfCatalogueRule to ModelXML for root element
            XmlRootAttribute root = new XmlRootAttribute();
            root.ElementName = "ModelXML";
            root.IsNullable = true;

            XmlSerializer srcSerialiser = new XmlSerializer(obj.GetType(), root);

            System.Xml.XmlWriterSettings settings = new System.Xml.XmlWriterSettings();
            settings.Encoding = Encoding.UTF8;
            settings.Indent = true;
            settings.NewLineChars = Environment.NewLine;
            settings.ConformanceLevel = System.Xml.ConformanceLevel.Document;

            // Disposing the writer flushes the XML into the memory stream before Save reads it
            // back.
            using (System.Xml.XmlWriter writer = System.Xml.XmlWriter.Create(output, settings))
            {
                srcSerialiser.Serialize(writer, obj);
            }
        }
        #endregion



        #region Convert byte array to file data
        public static F750ModelFileData Load(String aPath)
        {
            F750ModelFileData lModelData = null;

            byte[] fileData = System.IO.File.ReadAllBytes(aPath);

            int offset = 0;
            //number of bytes for the training set file to skip - at the end of the file contents
            //Added in 20110902 to keep from supporting older file formats.
            int numberOfTrainingSetBytes = 0;

            //number of bytes for the plugin determination to skip - at the end of the file contents
            //Inserted between the model data and the XML data.
            int numberOfPluginDeterminationBytes = 0;

            byte[] xmlBytes;
            //File Versions - Not sure why there are two type 2 and 3 - we took out code for file transfer so maybe that's why.
            //Ignore 2 full 128 bits - this is where the device control app writes the number of bytes to skip
            if (fileData[0] == 2)
            {

                //ignore the first 8 bytes.
                //The data that came from the device control MODEL file had 7 bytes of 0 and 1 byte of the amount of data to skip
                numberOfTrainingSetBytes = fileData[1];
                offset = 2;
                xmlBytes = new byte[numberOfTrainingSetBytes];
                Array.Copy(fileData, offset, xmlBytes, 0, numberOfTrainingSetBytes);
            }

            //Ignore 1 full 128 bits - this is where version 3 and 4 say how many bytes to skip
            else if (fileData[0] == 3 || fileData[0] == 4 || fileData[0] == 5 || fileData[0] == 6)
            {

                // Versions 3 to 6 hold a 4-byte length after the version byte, so the block starts
                // at offset 5.
                numberOfTrainingSetBytes = BitConverter.ToInt32(fileData, 1);
                offset = 5;

                xmlBytes = new byte[numberOfTrainingSetBytes];
                Array.Copy(fileData, offset, xmlBytes, 0, numberOfTrainingSetBytes);

                if (fileData[0] == 4 || fileData[0] == 5 || fileData[0] == 6)
                {
                    // The extra 4 covers the plugin length field itself, so the XML start lands
                    // after the plugin bytes.
                    numberOfPluginDeterminationBytes = 4 + BitConverter.ToInt32(fileData, offset + numberOfTrainingSetBytes);
                }


            }

            //Take the rest of the file_model data and deserialize it
            byte[] modelXmlBytes = new byte[fileData.Length - (offset + numberOfTrainingSetBytes + numberOfPluginDeterminationBytes)];
            Array.Copy(fileData, (offset + numberOfTrainingSetBytes + numberOfPluginDeterminationBytes), modelXmlBytes, 0, modelXmlBytes.Length);
            fileData = modelXmlBytes;

            System.IO.MemoryStream modelXmlStream = new System.IO.MemoryStream(fileData);
            lModelData = Deserialize(modelXmlStream);

            modelXmlStream.Flush();
            modelXmlStream.Close();



            //This for-each loop ensures compatability with beta cases, where a model downloaded from device
            //would only have one spectra array for an entire training set row. With the introduction of series,
            //this data needed to be broken into absorbance, first derivative and second derivative collections.
            foreach (TrainingSetRow aRow in lModelData.TrainingSetRows)
            {
                if (aRow.AbsorbanceSpectra == null)
                {
                    aRow.AbsorbanceSpectra = aRow.Spectra;
                }
                if (aRow.FirstDerivativeSpectra == null)
                {
                    aRow.FirstDerivativeSpectra = aRow.Spectra;
                }
                if (aRow.SecondDerivativeSpectra == null)
                {
                    aRow.SecondDerivativeSpectra = aRow.Spectra;
                }

                //Clean Test names, removing spurious carriage returns.
                aRow.Name = aRow.Name.Replace("\n", "").Replace("\r", "");
            }

            return lModelData;
        }

        private static F750ModelFileData Deserialize(System.IO.Stream aFile)
        {
            //Change from ArrayOfCatalogueRule to ModelXML for root element
            XmlRootAttribute root = new XmlRootAttribute();
            root.ElementName = "ModelXML";
            root.IsNullable = true;

            System.IO.StreamReader reader = new System.IO.StreamReader(aFile, Encoding.UTF8);
            XmlSerializer dstSerialiser = new XmlSerializer(typeof(F750ModelFileData), root);
            System.Xml.XmlReaderSettings readerSettings = new System.Xml.XmlReaderSettings();
            // DTDs are ignored and external resources are not resolved while reading the XML.
            readerSettings.DtdProcessing = System.Xml.DtdProcessing.Ignore;
            readerSettings.XmlResolver = null;
            System.Xml.XmlReader xmlReader = System.Xml.XmlReader.Create(reader, readerSettings);
            F750ModelFileData lFileLines = (F750ModelFileData)dstSerialiser.Deserialize(xmlReader);

            // Back-references are not stored in the XML and must be restored after deserializing.
            foreach (TrainingSetRow aRow in lFileLines.TrainingSetRows)
            {
                aRow.ModelFile = lFileLines;
            }

            foreach (SpectraRangeRow aRow in lFileLines.SpectraRangeRows)
            {
                aRow.ModelFile = lFileLines;
                foreach (SpectraRange aSpectraRange in aRow.SpectraRanges)
                {
                    aSpectraRange.SpectraRangeRow = aRow;
                }
            }

            foreach (KnownValueRow aRow in lFileLines.KnownValueRows)
            {
                aRow.ModelFile = lFileLines;
            }

            return lFileLines;
        }
        #endregion
    }
}
