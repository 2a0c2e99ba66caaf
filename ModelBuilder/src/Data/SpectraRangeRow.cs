/*
 * Holds, for one known value, a list of spectra ranges, groups of excluded wavelengths and a float
 * threshold defaulting to 0.1, serialized to XML with a fresh ID per instance and linked to its
 * model file only at runtime.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace ModelBuilder.Data
{
    [XmlRoot("SpectraRangeRowXML")]
    [Serializable]
    public class SpectraRangeRow
    {
        /// <summary>
        /// Not written to XML, so a row created through the parameterless constructor during
        /// deserialization keeps this null until it is set again.
        /// </summary>
        [XmlIgnore]
        public F750ModelFileData ModelFile;
        [XmlElement("ID")]
        public Guid ID = Guid.NewGuid();
        [XmlElement("KnownValueID")]
        public Guid KnownValueID = Guid.Empty;
        [XmlElement("SpectraRanges")]
        public List<SpectraRange> SpectraRanges = new List<SpectraRange>();
        [XmlArray()]
        [XmlArrayItem("Wavelength", typeof(float[]), IsNullable = false)]
        public float[][] ExcludedWavelengths = new float[][] { };
        [XmlElement("WavelengthHuntMinimumR2")]
        public float WavelengthHuntMinimumR2 = .1f;

        public SpectraRangeRow() { }
        public SpectraRangeRow(F750ModelFileData aModelFile, Guid aKnownValueGuid)
        {
            ModelFile = aModelFile;
            KnownValueID = aKnownValueGuid;
        }
    }
}
