/*
 * Abstract base whose subclasses must supply a Filename, shown under a File category.
 */
using System.ComponentModel;
using System.Security.Permissions;

namespace DeviceDataLibrary
{
    public abstract class Common
    {
        //Filename property
        [Category("File")]
        [DisplayName("Name")]
        [Description("Name of input file")]
        public abstract string Filename { get; set; }
    }
}
