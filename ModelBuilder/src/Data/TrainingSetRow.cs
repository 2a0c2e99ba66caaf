/*
 * Describes one training specimen for XML storage: its number, name, exclusion flags and four
 * spectra arrays, with a runtime-only link back to the owning model file. A new ID is generated
 * for every instance, and rows can be ordered by specimen number.
 */
using System;
using System.Xml.Serialization;

namespace ModelBuilder.Data
{
    [XmlRoot("TrainingSetRowXML")]
    [System.Serializable()]
    public class TrainingSetRow
    {
        /// <summary>
        /// Matches the Comparison delegate shape, so List.Sort can take it directly; rows sort by
        /// ascending specimen number, and equal numbers compare as 0.
        /// </summary>
        public static int Sort(TrainingSetRow RowA, TrainingSetRow RowB)
        {
            return RowA.SpecimenNumber.CompareTo(RowB.SpecimenNumber);
        }

        /// <summary>
        /// Excluded from XML, so it is null after deserialization until reassigned.
        /// </summary>
        [XmlIgnore]
        public F750ModelFileData ModelFile;
        [XmlElement("Exclude")]
        public bool Exclude = false;
        [XmlElement("ExcludeFromValidation")]
        public bool ExcludeFromValidation = false;
        [XmlElement("ID")]
        public Guid ID = Guid.NewGuid();
        [XmlElement("SpecimenNumber")]
        public int SpecimenNumber = 1;
        [XmlElement("Name")]
        public string Name = "";
        /// <summary>
        /// The spectra arrays start empty rather than null, so any row can be read before spectra
        /// are stored.
        /// </summary>
        [XmlElement("Spectra")]
        public float[] Spectra = new float[] { };
        [XmlElement("AbsorbanceSpectra")]
        public float[] AbsorbanceSpectra = new float[] { };
        [XmlElement("FirstDerivativeSpectra")]
        public float[] FirstDerivativeSpectra = new float[] { };
        [XmlElement("SecondDerivativeSpectra")]
        public float[] SecondDerivativeSpectra = new float[] { };

        public TrainingSetRow() { }
        public TrainingSetRow(F750ModelFileData aModelFile)
        {
            ModelFile = aModelFile;
        }
    }
}
