/*
 * Shows the Windows Forms folder picker to a COM caller and returns the chosen folder through a
 * ref parameter.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace MainProxy
{

    [ComVisible(true)] // Visible to COM
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("89439AD1-756F-4f9c-BFB4-18236F63212A")] // GUID of the class
    public class winDialog
    {
        public bool selectFolder(string description, ref string path)
        {
            using (FolderBrowserDialog fbd = new FolderBrowserDialog())
            {
                fbd.Description = description;
                // path is the starting folder and is overwritten only when OK is chosen. On cancel
                // it keeps the caller's value and false is returned.
                fbd.SelectedPath = path;

                if(fbd.ShowDialog() == DialogResult.OK)
                {
                    path = fbd.SelectedPath;
                    return true;                
                }
                return false;
            }
            
        }
      
    }
}
