// Stand-in for the FastColoredTextBox control (FastColoredTextBoxNS), which no registry here serves:
// a plain multi-line, monospaced text box with only what ModelBuilder's code editor Dialog uses.
using System.Drawing;
using System.Windows.Forms;

namespace FastColoredTextBoxNS
{
    public class FastColoredTextBox : TextBox
    {
        public FastColoredTextBox()
        {
            Multiline = true;
            AcceptsTab = true;
            AcceptsReturn = true;
            WordWrap = false;
            ScrollBars = ScrollBars.Both;
            Font = new Font(FontFamily.GenericMonospace, 10f);
        }
    }
}
