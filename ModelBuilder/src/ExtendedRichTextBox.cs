/*
 * Rich text box whose window is created with the RICHEDIT50W class whenever msftedit.dll loads,
 * and with the base class otherwise.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ModelBuilder
{
	public class ExtendedRichTextBox : RichTextBox
	{
		protected override CreateParams CreateParams
		{
			get
			{                
				CreateParams cp = base.CreateParams;
                // A zero handle means the library failed to load, so the default class name stays.
                if (LoadLibrary("msftedit.dll") != IntPtr.Zero)
                {
                    cp.ClassName = "RICHEDIT50W";
                }
				return cp;
			}
		}

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
	    private static extern IntPtr LoadLibrary(string lpFileName);

	}
}
