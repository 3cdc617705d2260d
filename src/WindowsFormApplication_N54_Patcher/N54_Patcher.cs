/*
 * Blank Windows Forms window: the designer part only sizes it and hooks Load to an empty handler.
 */
using System;
using System.Windows.Forms;


namespace WindowsFormApplication_N54_Patcher
{
    public partial class N54_Patcher : Form
    {
        public N54_Patcher()
        {
            InitializeComponent();
        }

        private void N54_Patcher_Load(object sender, EventArgs e)
        {
        }
        
    }
}
