/*
 * Lets the user drag label controls with the mouse and saves the dropped position to the selected
 * screen element. MouseDown claims a control into actcontrol only if its Name matches an entry in
 * lstScreenElements, selects that entry and stores the grab point in preloc. MouseMove shifts the
 * control by the pointer's offset from preloc. MouseUp computes the stored location, writes it to
 * both the grid's selected object and currentModel, then clears actcontrol.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Linq;
using Microsoft.Win32;
using System.Xml.Serialization;
using ModelBuilder.Data;
using ModelBuilder.Controls;

namespace ModelBuilder
{
    public partial class MainForm : Form
    {
        private void newLabel_MouseUp(object sender, MouseEventArgs e)
        {
           
            if (actcontrol == null ) return;

            Point toLoc;

            toLoc = actcontrol.Location;

            // Large-font labels store an X 15 pixels right of the control, so a control at
            // (100,40) stores (115,40).
            if (((DeviceView.Label)pgScreenElements.SelectedObject).FontSize == DeviceView.FontType.Large)
            {
                toLoc = new Point(toLoc.X + 15, toLoc.Y);
            }
            else
            {
                toLoc = new Point(toLoc.X, toLoc.Y);
            }

            // Right-aligned labels store the right edge, so X 100 with Width 60 stores 160, or 175
            // if also Large.
            if (((DeviceView.Label)pgScreenElements.SelectedObject).Alignment == ModelBuilder.DeviceView.AlignmentType.Right)
            {
                toLoc.X += ((TransparentLabel)actcontrol).Width;
            }
            ((TransparentLabel)actcontrol).BorderStyle = BorderStyle.None;
            ((DeviceView.Label)pgScreenElements.SelectedObject).Location = toLoc;
            ((DeviceView.Label)currentModel.ScreenElements[lstScreenElements.SelectedIndex]).Location =toLoc;
            ((TransparentLabel)actcontrol).IsMoving = false;

            if (((DeviceView.Label)pgScreenElements.SelectedObject).FontSize == DeviceView.FontType.Large)
            {
                ((TransparentLabel)actcontrol).SendToBack();
            }
            else
            {
                ((TransparentLabel)actcontrol).BringToFront();
            }
            
            ((TransparentLabel)actcontrol).Invalidate();
            ((TransparentLabel)actcontrol).Refresh();
            pgScreenElements.Refresh();
            // Clearing actcontrol ends the drag so the next MouseDown can claim a control.
            actcontrol = null; 
            this.Cursor = Cursors.Default;
           
        }



        private void newLabel_MouseDown(object sender, MouseEventArgs e)
        {
            // While a drag is in progress, no other control can be claimed.
            if (actcontrol == null)
            {
                actcontrol = sender as Control;

                bool found = false; 

                for ( int i = 0 ; i < this.lstScreenElements.Items.Count ; i ++  )
                {
                    // A control named "RecordNumberVariable" is never claimed. Selecting the entry
                    // sets the index MouseUp uses into currentModel.ScreenElements.
                    if((string) lstScreenElements.Items[i] == actcontrol.Name && actcontrol.Name != "RecordNumberVariable")
                    {
                        lstScreenElements.SelectedIndex = i;
                        found = true;
                        break;
                    }
                }

                if (!found)
                    actcontrol = null;
                else
                {  
                    preloc = e.Location;
                    ((TransparentLabel)actcontrol).BringToFront();
                    ((TransparentLabel)actcontrol).IsMoving = true;
                    this.Cursor = Cursors.Default;
                }
                

            }
       
        }

        private void newLabel_MouseMove(object sender, MouseEventArgs e)
        {
            if (actcontrol == null) return;

            // Only the claimed control is moved.
            if (actcontrol != sender) return;

            Point from = actcontrol.Location;
            // e.Location is relative to the moving control, so grabbed at (5,5) with a move event
            // at (8,4), the control shifts by (3,-1).
            Point offLoc = new Point(e.Location.X - preloc.X, e.Location.Y - preloc.Y);
            from.Offset(offLoc);

            {
                actcontrol.Location = from;
                actcontrol.Cursor = Cursors.SizeAll;
            }
        }
    }
}
