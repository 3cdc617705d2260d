/*
 * Declares a Windows Forms form whose constructor adds nothing, so it opens blank.
 */
using System.Windows.Forms;

class N54_Patcher : Form
{
    public N54_Patcher()
    {
    }
}
