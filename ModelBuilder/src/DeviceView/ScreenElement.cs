/*
 * Provides a named screen element whose setter validates names, and a type converter that shows
 * enum values by their Description text. Renaming checks for a duplicate among the current model's
 * elements only while the main form's screen-element grid has focus. After that, the name must
 * always pass a pattern check before it is stored. EnumTypeConverter maps enum values to their
 * description text and back, and falls back to the plain member name when a member has no
 * description.
 */
using System;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Xml.Serialization;
using System.ComponentModel;
using System.Drawing.Design;
using System.Resources;
using System.Reflection;
using System.Xml;

namespace ModelBuilder.DeviceView
{
    [Serializable()]
    public class ScreenElement
    {
        /// <summary>
        /// Only the Name setter writes this field, so any value assigned through Name has passed
        /// the pattern check.
        /// </summary>
        [XmlElement()]
        private string mName = "";
        /// <summary>
        /// Requires a leading letter followed by letters, digits, underscores or dots, with at most
        /// one trailing whitespace character; "Temp_1" matches, while "1Temp" and "" do not.
        /// </summary>
        public static bool isAlphaNumeric(string strToCheck)
        {
            System.Text.RegularExpressions.Regex objAlphaNumericPattern =
            new System.Text.RegularExpressions.Regex("^[a-zA-Z][a-zA-Z0-9_.]*\\s?$");
            return objAlphaNumericPattern.IsMatch(strToCheck);
        }
        [System.ComponentModel.Description("The name of this screen element.")]
        [Category("")]	
        public string Name
        {
            get
            {
                return mName;
            }
            set
            {
                // The duplicate check runs only while the screen-elements property grid has focus,
                // so names assigned while that grid lacks focus skip it.
                if ((Program.MainForm != null) && (Program.MainForm.currentModel != null) && Program.MainForm.pgScreenElements.Focused)
                {
                    bool exists = false;
                    foreach (ScreenElement feature in Program.MainForm.currentModel.ScreenElements)
                    {
                        // The comparison ignores case and skips this element itself, so its own
                        // name may be typed again or recased.
                        if (feature != this && feature.Name.ToLower() == value.ToLower())
                        {
                            exists = true;
                        }
                    }
                    if (exists)
                    {
                        throw new Exception("This name is already being used by another element.");
                    }
                }
                // Runs on every assignment after the duplicate check; either exception leaves
                // mName unchanged.
                if (!isAlphaNumeric(value))
                {
                    throw new Exception("Names can only contain alphanumeric values (A-Z and 0-9).  Underscores \"_\" are also allowed but only when used to concatenate.");
                }
                mName = value;
            }
        }

        public ScreenElement() { }

    }

    public class EnumTypeConverter : EnumConverter

    {
        private Type m_EnumType;

        public EnumTypeConverter(Type type)

        : base(type)
        {
            m_EnumType = type;

        }

        /// <summary>
        /// Only string is accepted as a target, so ConvertTo returns either a description or a
        /// member name.
        /// </summary>
        public override bool CanConvertTo(ITypeDescriptorContext context, Type destType)
        {
            return (destType == typeof(string));
        }

        public override object ConvertTo(
        ITypeDescriptorContext context,
        System.Globalization.CultureInfo culture,
        object value,
        Type destType)
        {
            // Finds the enum member's field by name so its Description attribute can be read; a
            // member marked Description("Red Light") is shown as "Red Light".
            FieldInfo fi = m_EnumType.GetField(
            Enum.GetName(m_EnumType, value));
            System.ComponentModel.DescriptionAttribute dna =
            (System.ComponentModel.DescriptionAttribute)
            Attribute.GetCustomAttribute(
            fi,
            typeof(System.ComponentModel.DescriptionAttribute));

            if (dna != null)
            {
                return dna.Description;
            }
            else
            {
                return value.ToString();
            }
        }

        public override bool CanConvertFrom(ITypeDescriptorContext context, Type srcType)
        {
            return (srcType == typeof(string));
        }
        public override object ConvertFrom(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value)
        {
            // Each field's Description is compared with the text exactly and with case
            // sensitivity, and the first match is returned.
            foreach (FieldInfo fi in m_EnumType.GetFields())
            {
                System.ComponentModel.DescriptionAttribute dna =
                (System.ComponentModel.DescriptionAttribute)
                Attribute.GetCustomAttribute(
                fi,
                typeof(System.ComponentModel.DescriptionAttribute));

                if ((dna != null) && ((string)value == dna.Description))
                    return Enum.Parse(m_EnumType, fi.Name);
            }

            // When no description matches, the text is parsed as a member name, so both forms are
            // accepted; unknown text makes Enum.Parse throw.
            return Enum.Parse(m_EnumType, (string)value);
        }

    }
}
