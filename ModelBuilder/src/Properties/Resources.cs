/*
 * Each property decodes a new Bitmap from a PNG embedded in the assembly under
 * ModelBuilder.Resources plus the file name, so every read makes a fresh copy.
 */
using System.Drawing;

namespace ModelBuilder.Properties
{
    /// <summary>
    /// The colour table bitmaps embedded in the assembly.
    /// </summary>
    internal static class Resources
    {
        internal static Bitmap blazeImage { get { return Load("blazeImage.png"); } }

        internal static Bitmap gradient1 { get { return Load("gradient1.png"); } }

        internal static Bitmap blaze_proportional { get { return Load("blaze_proportional.png"); } }

        private static Bitmap Load(string aName)
        {
            return new Bitmap(typeof(Resources).Assembly.GetManifestResourceStream("ModelBuilder.Resources." + aName));
        }
    }
}
