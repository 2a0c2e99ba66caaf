using System;
using System.Xml.Serialization;

namespace ModelBuilder.Data
{
    [XmlRoot("SpectraRangeXML")]
    [Serializable]
    public class SpectraRange
    {
        /// <summary>
        /// Not saved to XML; Deserialize sets it back after loading.
        /// </summary>
        [XmlIgnore]
        public SpectraRangeRow SpectraRangeRow;
        /// <summary>
        /// Indexes into the model wavelengths; 0 to 0 is the placeholder for an empty range.
        /// </summary>
        [XmlElement("FirstPixel")]
        public int FirstPixel = 0;
        [XmlElement("LastPixel")]
        public int LastPixel = 0;

        public SpectraRange() { }
        public SpectraRange(SpectraRangeRow aSpectraRangeRow)
        {
            SpectraRangeRow = aSpectraRangeRow;
        }

        /// <summary>
        /// The range as the grid shows it, e.g. "729 - 975 nm"; "" for the placeholder. Setting it
        /// snaps each bound to the first model wavelength at or above it.
        /// </summary>
        [XmlIgnore]
        public string Range
        {
            get
            {
                if (FirstPixel == 0 && LastPixel == 0)
                    return "";
                float[] wavelengths = SpectraRangeRow.ModelFile.ModelWavelengths;
                return wavelengths[FirstPixel] + " - " + wavelengths[LastPixel] + " nm";
            }
            set
            {
                float start, end;
                string[] bounds = value.Replace("nm", "").Split('-');
                if (bounds.Length != 2 || !float.TryParse(bounds[0], out start) || !float.TryParse(bounds[1], out end))
                {
                    FirstPixel = 0;
                    LastPixel = 0;
                    return;
                }
                FirstPixel = PixelAtOrAbove(Math.Min(start, end));
                LastPixel = PixelAtOrAbove(Math.Max(start, end));
            }
        }

        private int PixelAtOrAbove(float aWavelength)
        {
            float[] wavelengths = SpectraRangeRow.ModelFile.ModelWavelengths;
            int index = Array.FindIndex(wavelengths, w => w >= aWavelength);
            return index == -1 ? wavelengths.Length - 1 : index;
        }
    }
}
