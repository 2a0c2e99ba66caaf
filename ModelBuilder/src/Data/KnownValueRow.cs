using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace ModelBuilder.Data
{
    [XmlRoot("KnownValueRowXML")]
    [Serializable]
    public class KnownValueRow
    {
        /// <summary>
        /// Not saved to XML; Deserialize sets it back after loading.
        /// </summary>
        [XmlIgnore]
        public F750ModelFileData ModelFile;
        [XmlElement("SpecimenNumber")]
        public int SpecimenNumber = 0;
        /// <summary>
        /// One value per reference value column; NaN marks a missing value.
        /// </summary>
        [XmlElement("Values")]
        public List<float> Values = new List<float>();

        public KnownValueRow() { }
        public KnownValueRow(F750ModelFileData aModelFile, float[] aValues, int aSpecimenNumber)
        {
            ModelFile = aModelFile;
            Values = new List<float>(aValues);
            SpecimenNumber = aSpecimenNumber;
        }
    }
}
