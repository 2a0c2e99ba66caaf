/*
 * A named reference value column of a model, saved to XML by ID and title only.
 */
using System;
using System.Xml.Serialization;

namespace ModelBuilder.Data
{
    [XmlRoot("KnownValueColumnXML")]
    [Serializable]
    public class KnownValueColumn
    {
        /// <summary>
        /// Set only by the two-argument constructor; the parameterless one leaves it null.
        /// </summary>
        [XmlIgnore]
        public F750ModelFileData ModelFile;
        /// <summary>
        /// SpectraRangeRow.KnownValueID points at this ID.
        /// </summary>
        [XmlElement("ID")]
        public Guid ID = Guid.NewGuid();
        [XmlElement("Title")]
        public string Title = "";

        public KnownValueColumn() { }
        public KnownValueColumn(F750ModelFileData aModelFile, string aTitle)
        {
            ModelFile = aModelFile;
            Title = aTitle;
        }
    }
}
