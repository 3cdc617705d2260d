/*
 * Runs the N54_Patcher window as the Windows Forms application's main form.
 */
using System;
using System.Windows.Forms;

namespace WindowsFormApplication_N54_Patcher
{
    static class Program
    {
        /// <summary>
        /// Starts the patcher window.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            // This must come before any window is created; true selects GDI+ text rendering.
            Application.SetCompatibleTextRenderingDefault(true);
            Application.Run(new N54_Patcher());
        }
    }
}
