using System.Drawing;
using System.Windows.Forms;
using FastColoredTextBoxNS;

namespace ModelBuilder
{
    /// <summary>
    /// The code editor window for the transform macro and the screen macros.
    /// </summary>
    public class Dialog : Form
    {
        public FastColoredTextBox fctb;
        /// <summary>
        /// True when the user closed the editor with Save.
        /// </summary>
        public bool saveChanges = false;

        public Dialog(string aTitle, string aText, bool aEditable)
        {
            Text = aTitle;
            Size = new Size(800, 600);
            fctb = new FastColoredTextBox { Dock = DockStyle.Fill, Text = aText, ReadOnly = !aEditable };

            Button save = new Button { Text = "Save", Dock = DockStyle.Right, Enabled = aEditable };
            save.Click += (sender, e) => { saveChanges = true; Close(); };
            Button cancel = new Button { Text = "Cancel", Dock = DockStyle.Right };
            cancel.Click += (sender, e) => Close();
            Panel buttons = new Panel { Dock = DockStyle.Bottom, Height = 32, Padding = new Padding(4) };
            buttons.Controls.Add(save);
            buttons.Controls.Add(cancel);

            Controls.Add(fctb);
            Controls.Add(buttons);
            CancelButton = cancel;
        }
    }
}
