/*
 * Builds synthetic measurement files for the tests. ToBytes writes the public fields, which a test
 * overrides through an object initializer, into one record in BinaryWriter's little-endian layout.
 * Version decides which sections appear in that record. Write saves one record to a path.
 * WriteTrainingSet puts one record per slot, taken from a callback, into fixed-size slots behind a
 * short header. TempFolder gives each caller a new folder to write into.
 */
using System;
using System.IO;
using System.Text;

namespace Tests
{
    /// <summary>
    /// Writes measurement records byte by byte in the layout that MeasurementDataUtils.LoadMeasurement
    /// reads, and training-set files of fixed-size records as ExportDataUtils.getMeasurements reads them.
    /// </summary>
    public class MeasurementFile
    {
        public byte Version = 9;
        public string ModelName = "Apple";
        /// <summary>
        /// ToBytes stores Created as ticks counted from the Windows file-time epoch.
        /// </summary>
        public DateTime Created = new DateTime(2020, 5, 6, 7, 8, 9);
        public ushort FirstWavelength = 285;
        public short NumberOfWavelengths = 306;
        // 300 nm + 3.5 nm per pixel.
        public float C0 = 300, C1 = 3.5f, C2 = 0, C3 = 0;
        /// <summary>
        /// Absorbance, RawPixel and Reflectance each map a pixel index to the float written for it,
        /// so a test can reshape one spectrum without touching the layout.
        /// </summary>
        public Func<int, float> Absorbance = i => 0.5f + 0.001f * i;
        public Func<int, float> RawPixel = i => 1000 + i;
        public Func<int, float> Reflectance = i => 0.25f;
        /// <summary>
        /// PredictionNames and PredictionValues are read pairwise by index, so PredictionValues
        /// needs at least as many entries as PredictionNames.
        /// </summary>
        public string[] PredictionNames = { "Brix" };
        public float[] PredictionValues = { 12.5f };
        public ushort Lot = 7, Sample = 3;
        public string SoftwareVersion = "1.2.3";

        public byte[] ToBytes()
        {
            MemoryStream stream = new MemoryStream();
            BinaryWriter w = new BinaryWriter(stream);
            w.Write(Version);
            // The timestamp is an eight-byte count of 100-nanosecond ticks from the file-time
            // epoch, not from DateTime's own zero.
            w.Write(Created.Ticks - new DateTime(1601, 1, 1).Ticks);
            byte[] name = Encoding.UTF8.GetBytes(ModelName);
            // The name is prefixed by a single length byte, so its UTF-8 form must stay under 256
            // bytes; the cast would wrap a longer one.
            w.Write((byte)name.Length);
            w.Write(name);
            w.Write((ushort)1234);
            w.Write((ushort)567);
            w.Write(FirstWavelength);
            w.Write(NumberOfWavelengths);
            w.Write(C0); w.Write(C1); w.Write(C2); w.Write(C3);
            // Version checks add or change sections. From 5 come these two floats and the
            // per-prediction details; from 6 the shutter data; from 7 the eight 256-float blocks;
            // from 8 two more prediction floats; from 9 raw reflectance.
            if (Version >= 5) { w.Write(0f); w.Write(0f); }
            // Four raw-pixel blocks of 256 floats, each offset by its block index: block 2, pixel
            // 10 writes 1000 + 10 + 2 = 1012.
            for (int block = 0; block < 4; block++)
                for (int i = 0; i < 256; i++) w.Write(RawPixel(i) + block);
            // Below version 9, reflectance is stored as -log10(R): the default 0.25 becomes about
            // 0.602.
            for (int i = 0; i < 256; i++) w.Write(Version >= 9 ? Reflectance(i) : (float)-Math.Log10(Reflectance(i)));
            for (int block = 0; block < 4; block++)
                for (int i = 0; i < NumberOfWavelengths; i++) w.Write(Absorbance(i) * (block + 1));
            if (Version >= 7)
                for (int block = 0; block < 8; block++)
                    for (int i = 0; i < 256; i++) w.Write((float)block);
            // A count byte comes first. Each prediction then writes a length byte, its ASCII name,
            // its value and constant floats that no test varies.
            w.Write((byte)PredictionNames.Length);
            for (int p = 0; p < PredictionNames.Length; p++)
            {
                w.Write((byte)PredictionNames[p].Length);
                w.Write(Encoding.ASCII.GetBytes(PredictionNames[p]));
                w.Write(PredictionValues[p]);
                w.Write(0.9f);
                if (Version >= 5)
                {
                    for (int k = 0; k < 5; k++) w.Write(0.1f * k);
                    w.Write((byte)2);
                    w.Write(900f); w.Write(1.5f);
                    w.Write(903f); w.Write(-2.5f);
                    w.Write(4.25f);
                    w.Write(1f);
                    if (Version >= 8) { w.Write(0f); w.Write(1f); }
                }
            }
            w.Write(Lot);
            w.Write(Sample);
            w.Write(45.5f); w.Write(-122.25f); w.Write(1f);
            w.Write(3600);
            w.Write(88.5f);
            w.Write(Version >= 5 ? 3.9f : 21.5f);
            w.Write(5.1f); w.Write(5.0f);
            if (Version < 5) w.Write(22.5f);
            w.Write((ushort)8);
            // Five floats are written before version 5 and eighteen from it on.
            for (int k = 0; k < (Version < 5 ? 5 : 18); k++) w.Write(30f + k);
            w.Write((byte)255);
            w.Write((byte)SoftwareVersion.Length);
            w.Write(Encoding.UTF8.GetBytes(SoftwareVersion));
            w.Write((byte)2);
            if (Version >= 6)
            {
                w.Write(10f);
                for (int shutter = 0; shutter < 2; shutter++)
                {
                    w.Write(1.5f); w.Write(0.99f);
                    w.Write((byte)1);
                    w.Write(40000f); w.Write(25f);
                }
            }
            w.Write((byte)1);
            byte[] macroName = Encoding.UTF8.GetBytes("Ratio");
            byte[] macroValue = Encoding.UTF8.GetBytes("0.75");
            w.Write((ushort)macroName.Length); w.Write(macroName);
            w.Write((ushort)macroValue.Length); w.Write(macroValue);
            // Flush pushes any bytes BinaryWriter still holds into the stream before ToArray
            // copies it.
            w.Flush();
            return stream.ToArray();
        }

        public string Write(string aPath)
        {
            File.WriteAllBytes(aPath, ToBytes());
            return aPath;
        }

        /// <summary>
        /// A training set: version byte, UInt16 specimen count, then three 20000-byte records per
        /// specimen. aRecord(i) gives record i.
        /// </summary>
        public static string WriteTrainingSet(string aPath, int aSpecimens, Func<int, MeasurementFile> aRecord)
        {
            using (BinaryWriter w = new BinaryWriter(File.Create(aPath)))
            {
                // The specimen count is cast to UInt16, so a count above 65535 would wrap.
                w.Write((byte)5);
                w.Write((ushort)aSpecimens);
                // aRecord receives slot indexes 0 to 3·aSpecimens − 1, three per specimen. Each
                // record is copied into a zeroed 20000-byte slot so a reader can step by a fixed
                // size. Array.Copy throws if a ToBytes result is longer than the slot.
                for (int i = 0; i < aSpecimens * 3; i++)
                {
                    byte[] record = new byte[20000];
                    byte[] data = aRecord(i).ToBytes();
                    Array.Copy(data, record, data.Length);
                    w.Write(record);
                }
            }
            return aPath;
        }

        public static string TempFolder()
        {
            // A new GUID in N format names the folder, so separate runs and test instances do not
            // share files; nothing here deletes it.
            string folder = Path.Combine(Path.GetTempPath(), "mbtests_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
