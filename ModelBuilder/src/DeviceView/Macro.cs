using System;
using System.ComponentModel;
using System.Drawing.Design;
using System.Windows.Forms;

namespace ModelBuilder.DeviceView
{
    /// <summary>
    /// C# code run by the device after a measurement; its result is shown at the element's place.
    /// </summary>
    [Serializable()]
    public class Macro : Label
    {
        [Category("Data")]
        [Description("The macro's C# source: class %MacroName% in namespace Plugin, whose Execute method returns the text shown. %MacroName% stands for this element's name.")]
        [Editor(typeof(MacroEditor), typeof(UITypeEditor))]
        public string Value { get; set; }

        [Category("Data")]
        [Description("Saves the macro's result with each measurement.")]
        public bool Save { get; set; }
    }

    /// <summary>
    /// Edits a macro's source in the code editor dialog from the property grid.
    /// </summary>
    public class MacroEditor : UITypeEditor
    {
        public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
        {
            return UITypeEditorEditStyle.Modal;
        }

        public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
        {
            Dialog dialog = new Dialog("Macro", (string)value ?? "", true) { StartPosition = FormStartPosition.CenterParent };
            dialog.ShowDialog();
            return dialog.saveChanges ? dialog.fctb.Text : value;
        }
    }
}
